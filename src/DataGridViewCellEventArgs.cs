using System;

namespace ControlDataGrid
{
    /*
    * 设计意图： 为了能在表中的某单元格进行按钮单击等事件的时候能知道处于表中的哪一行哪一列（以此我知道要对哪个参数下手）
    *            继承EventArgs
    */
    public class DataGridViewCellEventArgs : EventArgs
    {
        /// <summary>
        /// Both indexes start at zero; the constructor always overwrites them.
        /// </summary>
        public int ColumnIndex { get; set; } = 0;
        public int RowIndex { get; set; } = 0;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="columnIndex">int：列号</param>
        /// <param name="rowIndex">int：行号</param>
        public DataGridViewCellEventArgs(int columnIndex, int rowIndex)
        {
            // No range check here, so a negative or out-of-bounds index is stored as given.
            this.ColumnIndex = columnIndex;
            this.RowIndex = rowIndex;
        }//! DataGridViewCellEventArgs 构造函数
    }//! DataGridViewCellEventArgs 类

    /*
    * 设计意图： 为了能在表中的某单元格进行按钮单击等事件的时候能知道处于表中的哪一行哪一列以及其那一列的名称（以此我知道要对哪个参数下手）
    *            继承DataGridViewCellEventArgs
    */
    public class NamedDataGridViewCellEventArgs: DataGridViewCellEventArgs
    {
        /// <summary>
        /// Defaults to an empty string rather than null; a null passed to the constructor still
        /// replaces it.
        /// </summary>
        public string ColumnName { get; set; } = "";

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="columnName">string: 列名</param>
        /// <param name="columnIndex">int：列号</param>
        /// <param name="rowIndex">int：行号</param>
        public NamedDataGridViewCellEventArgs(string columnName, int columnIndex, int rowIndex) :base(columnIndex, rowIndex)

        {
            // Index fields are already set by the base constructor before this runs.
            this.ColumnName = columnName;
        }//! NamedDataGridViewCellEventArgs 构造函数

    }//! NamedDataGridViewCellEventArgs 类
}
