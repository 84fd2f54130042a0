using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using GridControl = ControlDataGrid.ControlDataGrid;

namespace Example
{
    /// <summary>
    /// A window hosting one grid with an index, a text and a link column.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// WPF requires the thread that creates the Application and Window to be a single-threaded
        /// apartment.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            ScrollBar vScrollBar = new ScrollBar() { Orientation = Orientation.Vertical, SmallChange = 1 };
            GridControl grid = new GridControl() { vScrollBar = vScrollBar };
            grid.Initialize(false);
            grid.Columns.Add(new GridControl.DataColumn() { Name = "Index", HeaderText = "#", Type = GridControl.DataColumnType.DataColumnIndex });
            grid.Columns.Add(new GridControl.DataColumn() { Name = "Name", HeaderText = "Name" });
            grid.Columns.Add(new GridControl.DataColumn() { Name = "Site", HeaderText = "Site", Type = GridControl.DataColumnType.DataColumnLink });
            // There is one value per column, in column order, and the index column's slot gets
            // null.
            grid.RowsOriginal.Add(null, "Alpha", "https://example.com/alpha");
            grid.RowsOriginal.Add(null, "Beta", "https://example.com/beta");
            grid.RowsOriginal.Add(null, "Gamma", "https://example.com/gamma");
            grid.UpdateData();
            // The indexer takes the column before the row.
            grid.CellContentClick += (sender, e) => MessageBox.Show($"{e.ColumnName}: {grid[e.ColumnIndex, e.RowIndex].Value}");
            DockPanel panel = new DockPanel();
            DockPanel.SetDock(vScrollBar, Dock.Right);
            panel.Children.Add(vScrollBar);
            // The grid is added last so it fills the space left by the right-docked scroll bar,
            // because a DockPanel stretches its last child by default.
            panel.Children.Add(grid);
            new Application().Run(new Window() { Title = "ControlDataGrid example", Width = 480, Height = 320, Content = panel });
        }
    }
}
