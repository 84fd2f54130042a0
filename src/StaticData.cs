/*
 * Holds two static row collections, created once and shared by every caller of this class.
 */
using static ControlDataGrid.ControlDataGrid;

namespace ControlDataGrid
{
    public static class StaticData
    {
        public static DataRowCollection LogRows = new DataRowCollection();
        public static DataRowCollection VariableRows = new DataRowCollection();
    }
}
