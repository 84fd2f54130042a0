/*
 * Renders a scrollable, filterable table by drawing the header and the visible rows with GDI+ into
 * one bitmap, which OnRender then paints onto the WPF control. Callers set vScrollBar, and
 * optionally hScrollBar, then call Initialize, which builds the colour setting, the column and row
 * collections and the row height; the registered mouse and key handlers do nothing until that
 * succeeds. Data flows from RowsOriginal through the column filters into Rows. UpdateData
 * refreshes the vertical range, and UpdateOutImage measures column widths, fills ColumnsX with
 * column edges and draws rows from the scroll position down. Mouse and key handlers map points to
 * rows and columns through HeightItem and ColumnsX to select rows, resize columns, show tooltips
 * and raise click events, and visual changes end in UpdateOutImage, whose Refresh toggle forces a
 * new render.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using FontStyle = System.Drawing.FontStyle;
using Size = System.Drawing.Size;

namespace ControlDataGrid
{
    /// <summary>
    /// ControlDataGrid.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ControlDataGrid : UserControl
    {
        /// <summary>
        /// 바인딩 트리거: WPF 바인딩이 변경되면 외부에서 토글하여 다시 그리도록 유도
        /// </summary>
        public static readonly DependencyProperty RefreshTriggerProperty =
            DependencyProperty.Register(
                nameof(RefreshTrigger),
                typeof(bool),
                typeof(ControlDataGrid),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender
                ));

        public bool RefreshTrigger
        {
            get => (bool)GetValue(RefreshTriggerProperty);
            set => SetValue(RefreshTriggerProperty, value);
        }

        /// <summary>
        /// 강제로 OnRender 유도 (RefreshTrigger 토글로 무효화)
        /// </summary>
        public void Refresh()
        {
            // 같은 값 재설정은 무효화가 안 될 수 있으니 토글
            RefreshTrigger = !RefreshTrigger;
        }
        /// <summary>
        /// Static, so every grid instance and every DataColumn created without its own Font share
        /// this one 12-pixel font object; DefaultFont returns the same instance, and Initialize
        /// measures it to get the row height.
        /// </summary>
        public static Font _defaultFont = new Font("Segoe UI", 12, System.Drawing.FontStyle.Regular, GraphicsUnit.Pixel);
        public Font DefaultFont => _defaultFont;
        /// <summary>
        /// Raised from MouseUp when a single click lands on a body cell, carrying the column name,
        /// column index and filtered row index; header clicks and the MouseUp that ends a double
        /// click do not raise it.
        /// </summary>
        public new event EventHandler<NamedDataGridViewCellEventArgs> CellContentClick;
        /// <summary>
        /// Raised from MouseDoubleClick with the column and filtered row index when the double
        /// click hits a cell, or the header row as index -1 when it is not on a column border; a
        /// double click on a header border resets that column's width instead.
        /// </summary>
        public new event EventHandler<DataGridViewCellEventArgs> CellDoubleClick;
        #region Class
        /// <summary>Provides data for the definition of a column of a DataGridView component.</summary>
        /// <filterpriority>2</filterpriority>
        public class DataColumn
        {
            public string HeaderText { get; set; } = "";
            //
            // 요약:
            //     Gets or sets the width of the column.
            //
            // 반환 값:
            //     The width, in pixels, of the column.
            public int Width { get; set; } = 0;
            /// <summary>
            /// When above zero, CalculateWidth returns this width regardless of content or a user
            /// drag, and CorrectFitWidth leaves the column alone.
            /// </summary>
            public int FreezeWidth { get; set; } = 0;
            //
            // 요약:
            //     Gets or sets a value indicating whether the column is displayed in a System.Windows.Forms.DataGridView
            //     control.
            //
            // 반환 값:
            //     true if the column is displayed; otherwise, false.
            public bool Visible { get; set; } = true;
            /// <summary>
            /// A disabled column keeps its values, but DrawRow paints them with the disable brush,
            /// overriding row, cell and link colours.
            /// </summary>
            public bool Enabled { get; set; } = true;
            public DataColumnType Type { get; set; } = DataColumnType.DataColumnString;
            /// <summary>
            /// Only the header uses this: CalculateCoord turns MiddleCenter and MiddleRight into a
            /// header x offset, and every other value, including the other alignments, draws 2 px
            /// from the left edge. Cell text is always drawn 2 px in.
            /// </summary>
            public ContentAlignment Alignment { get; set; } = ContentAlignment.MiddleLeft;
            //
            // 요약:
            //     Gets or sets the name associated with the column.
            public string Name { get; set; } = "";
            /// <summary>
            /// When false, hovering or pressing on the column's right header border neither shows
            /// the resize cursor nor starts a drag; a double click there still resets the width.
            /// </summary>
            public bool IsResize { get; set; } = true;
            /// <summary>
            /// Set by DataColumnCollection.Add to the column's position at the time it is added.
            /// </summary>
            public int Index { get; set; } = -1;
            public Font Font { get; set; } = _defaultFont;
            /// <summary>
            /// Null means no filtering; FilterRows keeps a row only if every non-null filter
            /// accepts that row's cell value.
            /// </summary>
            public ColumnFilter Filter { get; set; } = null;
            /// <summary>
            /// Only the first column with this flag is shrunk by CorrectFitWidth when the total
            /// width exceeds the control.
            /// </summary>
            public bool FitWidth { get; set; } = false;
            /// <summary>
            /// Width the user dragged to; above zero it overrides the measured width in
            /// CalculateWidth, and a double click on the border resets it to 0.
            /// </summary>
            internal int ResizeWidth = 0;
        }
        /// <summary>
        /// Column list whose Add stamps Index and raises CollectionChanged; the grid handles that
        /// event to pad existing rows with empty cells. Only this Add raises the event.
        /// </summary>
        public class DataColumnCollection : List<DataColumn>
        {
            public event EventHandler CollectionChanged;

            new public void Add(DataColumn column)
            {
                // Index equals the count before adding, e.g. the third column gets 2.
                column.Index = Count;
                base.Add(column);
                CollectionChanged?.Invoke(this, EventArgs.Empty);
            }
            public bool Contains(string columnName)
            {
                for (int i = 0; i < Count; i++)
                {
                    if (this[i].Name == columnName) return true;
                }
                return false;
            }
            /// <summary>
            /// Looks a column up by name. With isAdd true, an unknown name is appended as a new
            /// column that copies the Type and Visible of the current last column (or string and
            /// visible when there are none), and its new position is returned.
            /// </summary>
            public int IndexOf(string columnName, bool isAdd = false)
            {
                for (int i = 0; i < Count; i++)
                {
                    if (this[i].Name == columnName) return i;
                }
                if (!isAdd) return -1;

                DataColumn refcol = this.LastOrDefault();
                if (refcol == null) refcol = new DataColumn() { Name = columnName, HeaderText = columnName, Type = DataColumnType.DataColumnString, Visible = true };
                // Going through this Add sets Index and raises CollectionChanged, so existing rows
                // gain an empty cell for the new column.
                Add(new DataColumn() { Name = columnName, HeaderText = columnName, Type = refcol.Type, Visible = refcol.Visible });
                return Count-1;
            }
            /// <summary>
            /// Returns the first column with this name, or null when none matches.
            /// </summary>
            public DataColumn this[string name]
            {
                get
                {
                    try
                    {
                        foreach (DataColumn col in this)
                            if (col.Name == name) return col;
                        return null;
                    }
                    catch
                    {
                        return null;
                    }
                }
            }
        }
        /// <summary>
        /// Holds the theme colours plus the GDI+ and WPF brushes and pens built from them. The
        /// drawing code reads only the brushes and pens, which stay null until Initialize runs, so
        /// changing a colour afterwards has no effect until Initialize is called again.
        /// </summary>
        public class SettingStruct
        {
            public Color Normal = Color.Black;
            public Color NormalLink = Color.Blue;
            public Color NormalDarkLink = Color.Black;
            public Color NormalDisable = Color.LightGray;
            public Color NormalBG = Color.White;
            public Color SelectedBG = Color.LightBlue;
            public Color LineRow = Color.FromArgb(255, 224, 224, 224);
            public SolidBrush BrushNormal = null;
            public SolidBrush BrushColumn = null;
            public SolidBrush BrushColumnBG = null;
            public SolidBrush BrushLink = null;
            public SolidBrush BrushDarkLink = null;
            public SolidBrush BrushDisable = null;
            public SolidBrush BrushNormalBG = null;
            public SolidBrush BrushSelectedBG = null;
            public System.Windows.Media.Brush MediaBrushWhite = null;
            public System.Windows.Media.Brush MediaBrushBlack = null;
            public Pen PenLine = null;
            public Pen PenLineColumn = null;
            public Pen PenLineRow = null;
            public void Initialize()
            {
                BrushNormal = new SolidBrush(Normal);
                BrushColumn = new SolidBrush(Normal);
                BrushColumnBG = new SolidBrush(NormalBG);
                BrushLink = new SolidBrush(NormalLink);
                BrushDarkLink = new SolidBrush(NormalDarkLink);
                BrushDisable = new SolidBrush(NormalDisable);
                BrushNormalBG = new SolidBrush(NormalBG);
                BrushSelectedBG = new SolidBrush(SelectedBG);

                // Grid line pens use fixed light gray rather than a theme colour: dotted for
                // header separators and two pixels wide for the line under the header.
                PenLine = new Pen(Brushes.LightGray);
                PenLine.DashStyle = DashStyle.Dot;
                PenLineColumn = new Pen(Brushes.LightGray, 2);
                PenLineRow = new Pen(LineRow);
                PenLineRow.DashStyle = DashStyle.Dot;
                // MediaBrushWhite comes from NormalBG and MediaBrushBlack from Normal, so in the
                // dark setting they are a dark background and a light text colour; OnRender clears
                // with the first, and tooltips use both.
                MediaBrushWhite = new System.Windows.Media.SolidColorBrush(Extensions.ToColor(NormalBG));
                MediaBrushBlack = new System.Windows.Media.SolidColorBrush(Extensions.ToColor(Normal));
            }
        }
        /// <summary>
        /// Light theme: sets colours equal to the base defaults, then builds the brushes from them.
        /// </summary>
        public class SettingStructLight : SettingStruct
        {
            public SettingStructLight()
            {
                Normal = Color.Black;
                NormalLink = Color.Blue;
                NormalDarkLink = Color.Black;
                NormalDisable = Color.LightGray;
                NormalBG = Color.White;

                SelectedBG = Color.LightBlue;
                LineRow = Color.FromArgb(255, 224, 224, 224);
                Initialize();
            }
        }
        /// <summary>
        /// Dark theme: light gray text on a near-black background with darker row lines; link blue,
        /// disabled gray and selection blue match the light theme.
        /// </summary>
        public class SettingStructDark : SettingStruct
        {
            public SettingStructDark()
            {
                Normal = Color.FromArgb(218, 218, 218);
                NormalLink = Color.Blue;
                NormalDarkLink = Color.FromArgb(218, 218, 218);
                NormalDisable = Color.LightGray;
                NormalBG = Color.FromArgb(37, 37, 37);

                SelectedBG = Color.LightBlue;
                LineRow = Color.FromArgb(255, 69, 69, 69);
                Initialize();
            }
        }
        public class ColumnFilter
        {
            public string Text { get; set; } = "";
            public bool Contains { get; set; } = true;
            public bool IgnoreCase { get; set; } = true;
            public bool IsEmptySuccess { get; set; } = true;
            /// <summary>
            /// Returns true for empty filter text and for any column type other than string. For
            /// string columns the value is formatted, with null becoming empty; an empty value
            /// passes when IsEmptySuccess is set; both sides are lowercased when IgnoreCase is set;
            /// then a substring or exact match decides. Example: Text "ab", value "xAbc", with
            /// IgnoreCase and Contains, gives "xabc".Contains("ab"), so true.
            /// </summary>
            internal bool Success(object value, DataColumnType type)
            {
                if (string.IsNullOrEmpty(Text)) return true;
                if (type == DataColumnType.DataColumnString)
                {
                    string refv = string.Format("{0}", value), filt = Text;
                    if (IsEmptySuccess && string.IsNullOrEmpty(refv)) return true;
                    if (IgnoreCase) refv = refv.ToLower();
                    if (IgnoreCase) filt = filt.ToLower();
                    if (Contains) return refv.Contains(filt);
                    return (refv == filt);
                }
                return true;
            }
        }
        /// <summary>
        /// One table cell: its value plus an optional per-cell font and colours that DrawRow
        /// prefers over the row's and the defaults.
        /// </summary>
        public class DataCell
        {
            //
            // 요약:
            //     Gets or sets the background color for the cell.
            //
            // 반환 값:
            //     The background color of the cell.
            public Color BackColor { get { return _BackColor; } set { _BackColor = value; if (_BackColor == Color.Empty) BackSolidBrush = null; else BackSolidBrush = new SolidBrush(_BackColor); } }
            /// <summary>
            /// ColumnIndex and RowIndex are fixed when the cell is created; CalculateRectCell uses
            /// them to find the cell on screen.
            /// </summary>
            public int ColumnIndex = -1;
            public int RowIndex = -1;

            //
            // 요약:
            //     Gets or sets the data value associated with the cell.
            //
            // 반환 값:
            //     The data value associated with the cell.
            public object Value { get; set; } = null;
            public List<object> Items = new List<object>();
            //
            // 요약:
            //     Gets or sets the text displayed when the mouse pointer hovers over the cell.
            public string ToolTip { get; set; } = null;
            /// <summary>
            /// Setting BackColor replaces this with a new brush, or with null for Color.Empty;
            /// DrawRow fills the cell with it when it is not null.
            /// </summary>
            public SolidBrush BackSolidBrush = null;
            private Color _BackColor = Color.Empty;
            //
            // 요약:
            //     Gets or sets the foreground color of the cell.
            //
            // 반환 값:
            //     The foreground color of the cell.
            public Color ForeColor { get { return _ForeColor; } set { _ForeColor = value; if (_ForeColor == Color.Empty) ForeColorBrush = null; else ForeColorBrush = new SolidBrush(_ForeColor); } }
            /// <summary>
            /// Built by the ForeColor setter; when not null, DrawRow uses it instead of the row and
            /// default text brushes.
            /// </summary>
            public SolidBrush ForeColorBrush = null;
            private Color _ForeColor = Color.Empty;
            /// <summary>
            /// When not null, DrawRow and CalculateWidth use this font over the row font and
            /// DefaultFont.
            /// </summary>
            public Font Font { get; set; } = null;
        }
        /// <summary>
        /// DataColumnIndex draws the 1-based position in the filtered rows instead of the value.
        /// Link and DarkLink draw underlined and show the hand cursor over non-null values, and
        /// Link also uses the link colour. The other kinds draw the value as text, and only String
        /// columns are filtered.
        /// </summary>
        public enum DataColumnType
        {
            DataColumnIndex,
            DataColumnString,
            DataColumnInt,
            DataColumnFloat,
            DataColumnLink,
            DataColumnDarkLink,
            DataColumnDateTime
        }
        /// <summary>
        /// A row of cells plus optional row-wide colours and a font that individual cells can
        /// override.
        /// </summary>
        public class DataRow
        {
            public DataRow() { }
            /// <summary>
            /// Cells built here get RowIndex -1 because Index is still -1 at this point;
            /// DataRowCollection.Add(DataRow) later sets the row's Index but leaves the cells'
            /// RowIndex as it is.
            /// </summary>
            public DataRow(object[] values) { Index = -1; Cells = new DataCell[values.Length]; for (int i = 0; i < Cells.Length; i++) Cells[i] = new DataCell() { RowIndex = Index, ColumnIndex = i, Value = values[i] }; }
            //
            // 요약:
            //     Gets the System.Windows.Forms.DataGridViewCell that has the specified index in
            //     the collection.
            //
            // 매개 변수:
            //   index:
            //     The zero-based index of the System.Windows.Forms.DataGridViewCell to retrieve.
            //
            // 반환 값:
            //     The System.Windows.Forms.DataGridViewCell at the specified column index in
            //     the collection.
            public DataCell this[int ind] { get { try { return Cells[ind]; } catch { return null; } } }
            /// <summary>
            /// Replaces all cells with new ones built from values, stamping each with the row's
            /// current Index; DataRowCollection sets Index first so that the cells match.
            /// </summary>
            public void Add(object[] values) { Cells = new DataCell[values.Length]; for (int i = 0; i < Cells.Length; i++) Cells[i] = new DataCell() { RowIndex = Index, ColumnIndex = i, Value = values[i] }; }
            /// <summary>
            /// Works like the cell colours: each set creates a new brush, or clears it for
            /// Color.Empty. DrawRow fills the whole row with BackSolidBrush before drawing cells,
            /// and uses ForeColorBrush unless a cell has its own.
            /// </summary>
            public Color BackColor { get { return _BackColor; } set { _BackColor = value; if (_BackColor == Color.Empty) BackSolidBrush = null; else BackSolidBrush = new SolidBrush(_BackColor); } }
            public Color ForeColor { get { return _ForeColor; } set { _ForeColor = value; if (_ForeColor == Color.Empty) ForeColorBrush = null; else ForeColorBrush = new SolidBrush(_ForeColor); } }
            /// <summary>
            /// Position in the collection that last added or inserted the row; since Rows holds the
            /// same objects as RowsOriginal, filtering rewrites it to the filtered position.
            /// </summary>
            public int Index { get; set; } = -1;
            //
            // 요약:
            //     Gets an array that stores a collection of System.Windows.Forms.DataGridViewCell
            //     objects.
            //
            // 반환 값:
            //     An array of System.Windows.Forms.DataGridViewCell objects.
            public DataCell[] Cells
            {
                get;
                set;
            } = null;
            public SolidBrush BackSolidBrush = null;
            private Color _BackColor = Color.Empty;
            public SolidBrush ForeColorBrush = null;
            private Color _ForeColor = Color.Empty;
            public Font Font { get; set; } = null;
        }
        /// <summary>
        /// Row list whose Add, RemoveAt and Insert raise CollectionChanged; Add and Insert keep
        /// Index in step with the list position.
        /// </summary>
        public class DataRowCollection : List<DataRow>
        {
            public event EventHandler CollectionChanged;
            /// <summary>
            /// Builds a row from the values, setting its Index to the end position first so the new
            /// cells carry it, then appends it and returns that index; e.g. with 5 rows present the
            /// new row gets 5.
            /// </summary>
            public int Add(params object[] values)
            {
                DataRow newrow = new DataRow();
                newrow.Index = Count;
                newrow.Add(values);
                base.Add(newrow);
                CollectionChanged?.Invoke(this, EventArgs.Empty);
                return newrow.Index;
            }
            /// <summary>
            /// Appends an existing row object and overwrites its Index with the end position;
            /// FilterRows relies on this to give shared rows their filtered index.
            /// </summary>
            public int Add(DataRow newrow)
            {
                newrow.Index = Count;
                base.Add(newrow);
                CollectionChanged?.Invoke(this, EventArgs.Empty);
                return newrow.Index;
            }
            public new void RemoveAt(int index)
            {
                base.RemoveAt(index);
                CollectionChanged?.Invoke(this, EventArgs.Empty);
            }
            /// <summary>
            /// Empties the list without raising CollectionChanged; UpdateData clears Rows this way
            /// before refilling it.
            /// </summary>
            public new void Clear()
            {
                base.Clear();
            }
            /// <summary>
            /// Inserts at index and raises Index by one for every following row, so Index keeps
            /// matching list positions; e.g. inserting at 2 into 5 rows turns old indexes 2..4 into
            /// 3..5.
            /// </summary>
            public DataRow Insert(int index, params object[] values)
            {
                DataRow newrow = new DataRow();
                newrow.Index = index;
                newrow.Add(values);
                base.Insert(index, newrow);

                for (int i = index + 1; i < Count; i++) this[i].Index++; //Re-Index
                CollectionChanged?.Invoke(this, EventArgs.Empty);
                return newrow;
            }
        }
        #endregion Class

        /// <summary>
        /// Must be set before Initialize, which returns early without it. Its Value is the index of
        /// the first body row drawn, and UpdateVScrollBar keeps its Maximum.
        /// </summary>
        public ScrollBar vScrollBar { get; set; } = null;
        /// <summary>
        /// Optional; when set, its Value is the pixel offset subtracted from every column x when
        /// drawing and hit testing.
        /// </summary>
        public ScrollBar hScrollBar { get; set; } = null;

        #region Value & Properties
        /// <summary>
        /// False until Initialize completes; the mouse, key and size handlers return early while it
        /// is false.
        /// </summary>
        bool InitializedSuccess = false;
        /// <summary>
        /// Theme colours and drawing tools; null until Initialize, and UpdateData and
        /// UpdateOutImage do nothing while it is null.
        /// </summary>
        public SettingStruct Setting = null;
        /// <summary>Gets the collection of columns that make up the System.Windows.Forms.DataGridView
        /// control.</summary>
        /// <returns>A System.Windows.Forms.DataGridViewColumnCollection containing System.Windows.Forms.DataGridViewColumn
        /// objects that represent the columns in a System.Windows.Forms.DataGridView
        /// control.</returns>
        /// <filterpriority>1</filterpriority>
        public DataColumnCollection Columns = null;
        /// <summary>
        /// Full data set that callers fill; the column filters copy the passing rows, as the same
        /// objects, into Rows, which is what is drawn, hit tested and indexed.
        /// </summary>
        public DataRowCollection RowsOriginal = null;

        //
        // 요약:
        //     Gets the collection of rows that make up the data presentation of the System.Windows.Forms.DataGridView
        //     control.
        //
        // 반환 값:
        //     A System.Windows.Forms.DataGridViewRowCollection containing System.Windows.Forms.DataGridViewRow
        //     objects that represent the rows in a System.Windows.Forms.DataGridView control.
        public DataRowCollection Rows = null;
        //
         //요약:
         //    Gets or sets the text that is displayed when there are no rows in the
         //    System.Windows.Forms.DataGridView.
         //
         //반환 값:
         //    The text that is displayed when there are no rows in the System.Windows.Forms.DataGridView.
         //    The default value is "".
        public string EmptyStatus { get; set; } = "";
        /// <summary>
        /// Number of row slots, header included, reached by the last draw; the mouse wheel scrolls
        /// a third of it per notch.
        /// </summary>
        private int CountRowsScreen = 1;
        /// <summary>
        /// Left x edge of each column in unscrolled pixels, with the total width in the last slot;
        /// hidden columns keep 0, and lookups of a column's right edge skip 0 entries.
        /// </summary>
        int[] ColumnsX = null;
        /// <summary>
        /// Column being resized by a header border drag, or -1 when there is no drag.
        /// </summary>
        int ResizeColumnIndex = -1;
        /// <summary>
        /// Mouse position at the last resize step; each move adds the x difference to the column
        /// width.
        /// </summary>
        System.Drawing.Point MouseDownPoint = System.Drawing.Point.Empty;
        /// <summary>
        /// Set by MouseDoubleClick so that the following MouseUp skips its click handling once.
        /// </summary>
        bool IsMouseDoubleClick = false;
        /// <summary>
        /// Filtered row indexes that DrawRow outlines as selected; the CurrentRow and SelectedRow
        /// setters reduce it to at most one entry.
        /// </summary>
        public SortedSet<int> ListSelectedRows = new SortedSet<int>();
        private int _CurrentRow = -1;
        /// <summary>
        /// Height in pixels of the header and of every row; set by Initialize and used for all
        /// y-to-row mapping.
        /// </summary>
        int HeightItem = 0;
        /// <summary>
        /// Bitmap of the whole visible grid, rebuilt by UpdateOutImage and painted by OnRender.
        /// </summary>
        Bitmap OutImage = null;
        /// <summary>
        /// When true, the next UpdateOutImage measures all column widths from content and lets
        /// CorrectFitWidth shrink the fit column; UpdateOutImage clears it after drawing.
        /// </summary>
        public bool ReCalculateWidth = true;
        /// <summary>
        /// Tooltip popup currently shown, tagged with the column and row it belongs to.
        /// </summary>
        Popup ThisPopup = null;
        #endregion Value & Properties
        /// <summary>
        /// Handlers are attached here but stay inert until Initialize succeeds; Focusable lets the
        /// grid receive the key presses handled in OnKeyDown.
        /// </summary>
        public ControlDataGrid()
        {
            InitializeComponent();
            Focusable = true;
            MouseWheel += ControlDataGrid_MouseWheel;
            SizeChanged += ControlDataGrid_SizeChanged;
            MouseMove += ControlDataGrid_MouseMove;
            MouseLeave += ControlDataGrid_MouseLeave;
            MouseUp += ControlDataGrid_MouseUp;
            MouseDown += ControlDataGrid_MouseDown;
            MouseDoubleClick += ControlDataGrid_MouseDoubleClick;
        }

        private void ControlDataGrid_MouseLeave(object sender, MouseEventArgs e)
        {
            if (!InitializedSuccess) return;
            Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Resizing refilters and redraws, since the bitmap is sized to ActualWidth and
        /// ActualHeight and the scroll ranges depend on them.
        /// </summary>
        private void ControlDataGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!InitializedSuccess) return;
            UpdateData();
        }
        /// <summary>
        /// Takes keyboard focus on any press so that arrow and page keys reach OnKeyDown.
        /// </summary>
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            Focus();
            base.OnMouseDown(e);
        }
        /// <summary>
        /// Moves CurrentRow by key and scrolls just enough to keep it in view. Example:
        /// ActualHeight 400 and HeightItem 24 give 400/24 = 16, minus 1 for the header, so pageSize
        /// is 15; with the scroll at 10 and the current row moving to 26, 26 &gt;= 10 + 15, so the
        /// scroll becomes 26 - 15 + 1 = 12.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (!InitializedSuccess || RowCount == 0) return;
            int pageSize = Math.Max(1, (int)(ActualHeight / HeightItem) - 1);
            // With no current row, starting one above the first visible row means Down selects the
            // top visible row.
            int ind = (CurrentRow >= 0 ? CurrentRow : (int)vScrollBar.Value - 1);
            switch (e.Key)
            {
                case Key.Up: ind--; break;
                case Key.Down: ind++; break;
                case Key.PageUp: ind -= pageSize; break;
                case Key.PageDown: ind += pageSize; break;
                case Key.Home: ind = 0; break;
                case Key.End: ind = RowCount - 1; break;
                // Other keys are left unhandled so they keep routing.
                default: return;
            }
            // Clamps to the valid row range before scrolling.
            ind = Math.Max(0, Math.Min(RowCount - 1, ind));
            double newScrollValue = vScrollBar.Value;
            if (ind < newScrollValue) newScrollValue = ind;
            else if (ind >= newScrollValue + pageSize) newScrollValue = ind - pageSize + 1;
            vScrollBar.Value = Math.Max(vScrollBar.Minimum, Math.Min(vScrollBar.Maximum, newScrollValue));
            // The setter selects the row and redraws, so no separate redraw is needed here.
            CurrentRow = ind;
            e.Handled = true;
        }
        /// <summary>
        /// Scrolls a third of the visible slots per notch, rounded down; e.g. 20 slots move 6 rows.
        /// Downward wheel motion (negative Delta) increases the scroll value, which is then clamped
        /// to the bar's range.
        /// </summary>
        private void ControlDataGrid_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!InitializedSuccess) return;
            double newValue = vScrollBar.Value;
            if (e.Delta < 0) newValue += (CountRowsScreen / 3); else newValue -= (CountRowsScreen / 3);
            if (newValue < vScrollBar.Minimum) newValue = vScrollBar.Minimum;
            if (newValue >= vScrollBar.Maximum) newValue = vScrollBar.Maximum;
            vScrollBar.Value = newValue;
            UpdateOutImage();
        }
        /// <summary>Gets or sets the System.Windows.Forms.DataGridViewCell at the specified
        /// indexes.</summary>
        /// <returns>The System.Windows.Forms.DataGridViewCell at the specified indexes.</returns>
        /// <param name="columnIndex">The zero-based column index of the cell.</param>
        /// <param name="rowIndex">The zero-based row index of the cell.</param>
        /// <filterpriority>1</filterpriority>
        public DataCell this[int icol, int irow] { get { try { return Rows[irow][icol]; } catch { return null; } } }

        #region Public Properties
        /// <summary>Gets or sets the zero-based index of the current row.</summary>
        /// <returns>The zero-based index of the current row.</returns>
        /// <filterpriority>1</filterpriority>
        public int CurrentRow
        {
            get { return _CurrentRow; }
            // A value at or past Rows.Count becomes -1; a value that is not negative becomes the
            // only selected row, and the grid redraws. Nothing happens before Rows exists.
            set
            {
                if (Rows == null) return;
                _CurrentRow = value;
                if (!(_CurrentRow < Rows.Count)) _CurrentRow = -1;
                ListSelectedRows.Clear();
                if (!(_CurrentRow < 0)) ListSelectedRows.Add(_CurrentRow);
                UpdateOutImage();
            }
        }
        //
        // 요약:
        //     Gets or sets the current row in the control.
        //
        // 반환 값:
        //     A System.Windows.Forms.DataGridViewRow containing the current row if a current
        //     row exists in the control; otherwise null.
        public DataRow SelectedRow
        {
            get
            {
                try
                {
                    // The lowest selected index wins; an index that no longer fits Rows gives null
                    // through the catch.
                    if (ListSelectedRows.Count == 0) return null;
                    return Rows[ListSelectedRows.Min];
                }
                catch
                {
                    return null;
                }
            }
            // Selects by the row's Index, so the row must carry its position in Rows; it then
            // refilters and redraws through UpdateData.
            set
            {
                ListSelectedRows.Clear();
                if (value != null) ListSelectedRows.Add(value.Index);
                UpdateData();
            }
        }
        public int ColumnCount
        {
            get
            {
                return (Columns == null ? 0 : Columns.Count);
            }
        }
        public int RowCount
        {
            get
            {
                return (Rows == null ? 0 : Rows.Count);
            }
        }
        #endregion Public Properties
        #region Methods

        /// <summary>
        /// Builds the chosen theme and creates the collections only when they are missing, so
        /// existing data survives a theme change. It resets the scroll bars to a 0..0 range and
        /// sets HeightItem, then marks the grid ready and draws. Without vScrollBar it returns with
        /// the grid still not ready.
        /// </summary>
        public void Initialize(bool IsDarkTheme)
        {
            InitializedSuccess = false;
            if (vScrollBar == null) return;
            Setting = (!IsDarkTheme) ? new SettingStructLight() : new SettingStructDark();
            if (Columns==null)
            {
                Columns = new DataColumnCollection();
                Columns.CollectionChanged += ColumnsCollectionChanged;
            }
            if (RowsOriginal == null) RowsOriginal = new DataRowCollection();
            if (Rows == null) Rows = new DataRowCollection();
            // Scroll handlers only redraw; the scroll Value itself is read during drawing.
            vScrollBar.Scroll += vScrollBar_Scroll;
            vScrollBar.Value = 0;
            vScrollBar.Minimum = 0;
            vScrollBar.Maximum = 0;
            if (hScrollBar != null)
            {
                hScrollBar.Scroll += hScrollBar_Scroll;
                hScrollBar.Value = 0;
                hScrollBar.Minimum = 0;
                hScrollBar.Maximum = 0;
            }
            // Row height is the measured height of sample text in the default font plus 8 px; e.g.
            // a 16 px text height gives 24 px rows.
            Size vSize = Extensions.MeasureText("ДЩЙQjщf", _defaultFont);
            HeightItem = vSize.Height + 8;
            InitializedSuccess = true;

            UpdateData();
            UpdateOutImage();
        }

        /// <summary>
        /// When columns are added, rows of Rows and RowsOriginal shorter than the column count are
        /// padded with empty-string cells, so row[i] lookups during drawing and filtering find a cell.
        /// </summary>
        private void ColumnsCollectionChanged(object sender, EventArgs e)
        {
            // Rows and RowsOriginal share row objects after filtering, so a row may be visited
            // twice; the second visit finds it already long enough.
            foreach (DataRowCollection rows in new[] { Rows, RowsOriginal })
            {
                for (int i = 0; i < rows.Count; i++)
                {
                    // Only short rows change; Array.Resize keeps the existing cells and leaves the
                    // new slots null, which the inner loop then fills.
                    if (rows[i].Cells.Length < ColumnCount)
                    {
                        DataCell[] cells = rows[i].Cells;
                        Array.Resize(ref cells, ColumnCount);
                        rows[i].Cells = cells;
                        for (int j = 0; j < rows[i].Cells.Length; j++)
                            if (rows[i].Cells[j] == null) rows[i].Cells[j] = new DataCell() { RowIndex = i, ColumnIndex = j, Value = "" };
                    }
                }
            }
        }

        private void vScrollBar_Scroll(object sender, ScrollEventArgs e)
        {
            UpdateOutImage();
        }
        private void hScrollBar_Scroll(object sender, ScrollEventArgs e)
        {
            UpdateOutImage();
        }
        /// <summary>
        /// Refilters RowsOriginal into Rows, then recomputes the vertical scroll range and redraws.
        /// When RowsOriginal is empty, Rows is left as it is, so rows added directly to Rows still
        /// show.
        /// </summary>
        public void UpdateData()
        {
            if (Setting == null) return;
            if (RowsOriginal == null) return;
            if (RowsOriginal.Count > 0)
            {
                Rows.Clear();
                FilterRows();
            }
            UpdateVScrollBar();
            UpdateOutImage();
        }
        /// <summary>
        /// Copies each RowsOriginal row into Rows when every column filter accepts its cell; a
        /// column without a filter never rejects. An exception, such as one from a row with fewer
        /// cells than columns, ends the pass and keeps the rows added so far.
        /// </summary>
        private void FilterRows()
        {
            try
            {
                foreach (DataRow row in RowsOriginal) {
                    bool passes = true;
                    for (int i = 0; i < ColumnCount; i++)
                    {
                        if (Columns[i].Filter == null) continue;
                        if (!Columns[i].Filter.Success(row[i].Value, Columns[i].Type))
                        {
                            passes = false;
                            break;
                        }
                    }
                    if (passes) Rows.Add(row);
                }
            }
            catch { }
        }
        /// <summary>
        /// Sets the horizontal range to how far the widest column edge exceeds the control width,
        /// clamping Value into it. Example: a total width of 1000 in an 800 px control gives
        /// Maximum 200; if everything fits, Value and Maximum drop to 0.
        /// </summary>
        private void UpdateHScrollBar()
        {
            if (hScrollBar == null) return;
            if (ColumnsX == null) return;
            hScrollBar.Minimum = 0;
            int maxw = 0;
            for (int i = 0; i < ColumnsX.Length; i++)
            {
                // The largest entry is the total width stored in the last slot.
                if (maxw < ColumnsX[i]) maxw = ColumnsX[i];
            }
            if (maxw < ActualWidth)
            {
                hScrollBar.Value = 0;
                hScrollBar.Maximum = 0;
            }
            else
            {
                double maxval = maxw - ActualWidth;
                if (hScrollBar.Value > maxval) hScrollBar.Value = maxval;
                hScrollBar.Maximum = maxval;
            }
            if (hScrollBar.Value < hScrollBar.Minimum) hScrollBar.Value = hScrollBar.Minimum;
            if (hScrollBar.Value > hScrollBar.Maximum) hScrollBar.Value = hScrollBar.Maximum;
        }
        /// <summary>
        /// Maximum is the first row index that still lets the last row show below the header.
        /// Example: 100 rows, ActualHeight 400 and HeightItem 24 give 100 + 1 - 16.67 = 84.33,
        /// rounded up to 85. The +1 reserves the header slot, and a negative result means all rows
        /// fit, so scrolling resets to 0.
        /// </summary>
        private void UpdateVScrollBar()
        {
            if (vScrollBar == null) return;
            int maxc = (int)Math.Ceiling(Rows.Count + 1 - (ActualHeight / HeightItem));
            if (maxc < 0)
            {
                maxc = 0;
                vScrollBar.Value = 0;
                vScrollBar.Maximum = 0;
            }
            vScrollBar.Maximum = maxc;
            if (vScrollBar.Value > vScrollBar.Maximum) vScrollBar.Value = vScrollBar.Maximum;
            if (vScrollBar.Value < vScrollBar.Minimum) vScrollBar.Value = vScrollBar.Minimum;
        }

        /// <summary>
        /// Paints the background with the theme's background media brush (white before Initialize),
        /// then the cached bitmap stretched to the current size; it draws nothing else, so every
        /// visible change must go through UpdateOutImage.
        /// </summary>
        protected override void OnRender(System.Windows.Media.DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            if (Setting == null) Extensions.Clear(drawingContext, System.Windows.Media.Brushes.White, new System.Windows.Size(ActualWidth, ActualHeight));
            else Extensions.Clear(drawingContext, Setting.MediaBrushWhite, new System.Windows.Size(ActualWidth, ActualHeight));
            if (OutImage == null) return;
            System.Windows.Media.ImageSource imgsrc = OutImage.ToImageSource();
            if (imgsrc != null)
            {
                drawingContext.DrawImage(imgsrc, new System.Windows.Rect(new System.Windows.Point(0, 0), new System.Windows.Size(ActualWidth, ActualHeight)));
            }
        }
        /// <summary>
        /// Rebuilds the whole grid image: measures widths and sets ColumnsX, draws the header, then
        /// draws rows from the vertical scroll value until the next row would start at or below the
        /// bottom. A drawing error is logged, and the image drawn so far is kept. After the early
        /// exit for a missing Setting, it always ends by clearing ReCalculateWidth, updating the
        /// horizontal range and toggling RefreshTrigger so that WPF calls OnRender.
        /// </summary>
        private void UpdateOutImage()
        {
            if (Setting == null) return;
            if (OutImage != null)
            {
                // The previous bitmap is released before a new one replaces it.
                OutImage.Dispose();
                OutImage = null;
            }
            try
            {
                // The bitmap matches the control in whole pixels; a zero size makes the Bitmap
                // constructor throw, which the catch logs, leaving OutImage null so OnRender draws
                // only the background.
                OutImage = new Bitmap((int)ActualWidth, (int)ActualHeight);
                OutImage.SetResolution(96, 96);
                Graphics graphics = Graphics.FromImage(OutImage);
                graphics.TextRenderingHint = TextRenderingHint.SystemDefault;
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.Clear(Setting.NormalBG);
                // A fresh array each draw, so hidden columns keep 0 and the last slot receives the
                // total width.
                ColumnsX = new int[Columns.Count + 1];
                int x, y=0, offset;

                SolidBrush brush;
                Rectangle rect = new Rectangle(0, 0, (int)ActualWidth, HeightItem);
                // Horizontal scroll offset in pixels, subtracted from every x that is drawn.
                int hpos = (hScrollBar != null ? (int)hScrollBar.Value : 0);
                brush = Setting.BrushColumn;
                graphics.FillRectangle(Setting.BrushColumnBG, rect);
                x = 0;
                y = rect.Y + 4;

                // First pass: widths and left edges, with each width clamped to at least 10 px.
                // Example: visible widths 80 and 120 give edges 0 and 80 and a total of 200.
                for (int i = 0; i < Columns.Count; i++)
                {
                    if (!Columns[i].Visible) continue;
                    Columns[i].Width = CalculateWidth(i, graphics);
                    if (Columns[i].Width < 10) Columns[i].Width = 10;
                    ColumnsX[i] = x;
                    x += Columns[i].Width;
                }
                ColumnsX[Columns.Count] = x;
                // Runs after ColumnsX is complete, because it shrinks the fit column by the
                // overflow of the total width.
                CorrectFitWidth();
                for (int i = 0; i < Columns.Count; i++)
                {
                    if (!Columns[i].Visible) continue;
                    x = ColumnsX[i];
                    // Headers are offset by their alignment, and each separator is drawn 1 px left
                    // of the column's left edge.
                    offset = CalculateCoord(graphics, Columns[i].Font, Columns[i]);
                    graphics.DrawString(Columns[i].HeaderText, Columns[i].Font, brush, x + offset - hpos, y);
                    graphics.DrawLine(Setting.PenLine, x-1-hpos, rect.Y, x-1-hpos, rect.Y + rect.Height);
                }
                // A heavier line closes the header band; it spans the control width and does not
                // scroll.
                graphics.DrawLine(Setting.PenLineColumn, 0, rect.Y + rect.Height, (int)ActualWidth, rect.Y + rect.Height);
                rect.Y += HeightItem;
                // With no rows, EmptyStatus is drawn centred in gray and no rows are painted.
                if (Rows.Count == 0)
                {
                    string status = EmptyStatus;
                    if (status.Length > 0)
                    {
                        SizeF ssize = graphics.MeasureString(status, _defaultFont);
                        x = (int)(ActualWidth / 2 - (int)ssize.Width / 2);
                        y = (int)(ActualHeight / 2 - (int)ssize.Height / 2);
                        graphics.DrawString(status, _defaultFont, Brushes.Gray, x, y);
                    }
                }
                else
                {
                    // Rows start at the scroll value, and each gets one HeightItem slot below the
                    // previous one.
                    for (int j = (int)vScrollBar.Value; j < Rows.Count; j++)
                    {
                        if (!(j < Rows.Count)) { break; }
                        DataRow row = Rows[j];
                        DrawRow(graphics, row, rect, j);
                        rect.Y += HeightItem;
                        if (rect.Y >= ActualHeight) { break; }
                    }
                }
                graphics.Dispose();
                // Counts slots from the top including the header; e.g. a header plus 15 rows
                // reaching y 384 with HeightItem 24 gives 16.
                CountRowsScreen = rect.Y / HeightItem;
            }
            catch (Exception ex)
            {
                Extensions.AddLog(ex.ToString());
            }
            ReCalculateWidth = false;
            UpdateHScrollBar();

            Refresh();
        }
        /// <summary>
        /// Shrinks the first FitWidth column so the columns fit the control width with a 5 px
        /// margin, but only during a full width recalculation and only when that column has neither
        /// a dragged nor a frozen width. Example: a total of 850 in an 800 px control gives an
        /// excess of 50 + 5 = 55, so the column loses 55 px and every later edge moves left by 55.
        /// </summary>
        private void CorrectFitWidth()
        {
            try
            {
                if (!ReCalculateWidth) return;
                int fitcol = -1;
                for (int i = 0; i < ColumnCount; i++)
                {
                    if (Columns[i].FitWidth)
                    {
                        fitcol = i;
                        break;
                    }
                }
                if (fitcol < 0) return;
                if (Columns[fitcol].ResizeWidth > 0 || Columns[fitcol].FreezeWidth > 0) return;
                double lastx = ColumnsX.Last();
                // Already fits, so there is nothing to shrink.
                if (lastx < this.ActualWidth) return;
                int excess = (int)(lastx - this.ActualWidth);
                excess += 5;
                Columns[fitcol].Width -= excess;
                // Shifts this column's right edge and all following edges so ColumnsX stays
                // consistent with the reduced Width. Hidden columns keep their 0 entry.
                for (int i = fitcol; i < ColumnCount; i++)
                {
                    if (ColumnsX[i + 1] != 0) ColumnsX[i + 1] -= excess;
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Draws one row into the slot rect: the background, each visible cell's text and right
        /// separator, a bottom line, and a dotted outline when j is selected. j is the row's
        /// position in Rows and is used for the index column and selection. Any exception silently
        /// abandons the rest of this row.
        /// </summary>
        private void DrawRow(Graphics gr, DataRow row, Rectangle rect, int j)
        {
            try
            {
                int hpos = (hScrollBar != null ? (int)hScrollBar.Value : 0);
                int x, y;
                Font font;
                SolidBrush brush;
                SolidBrush backBrush = Setting.BrushNormalBG;
                if (row.BackSolidBrush != null) backBrush = row.BackSolidBrush;
                gr.FillRectangle(backBrush, rect);
                y = rect.Y + 4;
                for (int i = 0; i < Columns.Count; i++)
                {
                    if (!Columns[i].Visible) continue;
                    // Font precedence is cell, then row, then DefaultFont; brush precedence is
                    // cell, then row, then the normal brush, after which a Link column forces the
                    // link brush and a disabled column forces the disable brush.
                    font = DefaultFont;
                    if (row.Font != null) font = row.Font;
                    if (row[i].Font != null) font = row[i].Font;
                    brush = Setting.BrushNormal;
                    if (row.ForeColorBrush!=null) brush = row.ForeColorBrush;
                    if (row[i].ForeColorBrush != null) brush = row[i].ForeColorBrush;
                    if (Columns[i].Type == DataColumnType.DataColumnLink)
                    {
                        // A new underlined font is made per cell from the chosen font.
                        font = new Font(font, System.Drawing.FontStyle.Underline);
                        brush = Setting.BrushLink;
                    }
                    else if (Columns[i].Type == DataColumnType.DataColumnDarkLink)
                    {
                        font = new Font(font, System.Drawing.FontStyle.Underline);
                    }
                    if (!Columns[i].Enabled) brush = Setting.BrushDisable;

                    x = ColumnsX[i];
                    // The right edge is the next nonzero edge; with no visible edge to the right,
                    // the rest of the row is skipped, including the selection outline.
                    int nextEdge = GetNotHideIndexColumnsX(i, true);
                    if (nextEdge < 0) return;
                    if (row[i].BackSolidBrush != null)
                    {
                        // The cell background spans from this column's edge to the next visible
                        // edge.
                        gr.FillRectangle(row[i].BackSolidBrush, new Rectangle(ColumnsX[i] - hpos, rect.Y, ColumnsX[nextEdge] - ColumnsX[i], rect.Height));
                    }

                    if (Columns[i].Type == DataColumnType.DataColumnIndex && j >= 0)
                    {
                        gr.DrawString((j + 1).ToString(), font, brush, x + 2 - hpos, y);
                    }
                    else
                    {
                        string value = $"{row[i].Value}";
                        // Multi-line or overlong values are cut to one line that fits the column
                        // width, ending with " {...}".
                        value = GetOneLineText(font, value, Columns[i].Width, gr);
                        gr.DrawString(value, font, brush, x + 2 - hpos, y);
                    }
                    // Each cell's right separator sits 1 px left of the next visible edge, after
                    // scrolling.
                    gr.DrawLine(Setting.PenLineRow, ColumnsX[nextEdge]-1-hpos, rect.Y, ColumnsX[nextEdge]-1-hpos, rect.Y + rect.Height);
                    // The underlined font was made for this cell alone.
                    if (Columns[i].Type == DataColumnType.DataColumnLink || Columns[i].Type == DataColumnType.DataColumnDarkLink) font.Dispose();
                }
                gr.DrawLine(Setting.PenLineRow, rect.X, rect.Y + rect.Height-1, rect.X+rect.Width-1, rect.Y + rect.Height - 1);
                // Selected rows get a dotted blue outline inside the slot.
                if (j >= 0 && ListSelectedRows.Contains(j))
                {
                    Pen selectionPen = new Pen(Color.FromArgb(65, 177, 255));//UI1 Color
                    selectionPen.DashStyle = DashStyle.Dot;
                    gr.DrawRectangle(selectionPen, rect.X, rect.Y, rect.Width - 1, rect.Height - 1);
                    selectionPen.Dispose();
                }
            }
            catch { }
        }
        /// <summary>
        /// Returns the first non-empty line of the text. Characters are added only while the text
        /// plus the " {...}" marker stays narrower than maxWidth. The marker is appended whenever
        /// the result is shorter than the input, which includes multi-line text that otherwise
        /// fits.
        /// </summary>
        private string GetOneLineText(Font font, string intext, int maxWidth, Graphics gr = null)
        {
            if (intext == null) return "";
            if (intext.Length == 0) return intext;
            string text = "", firstLine;
            int textWidth;
            // Splitting on both newline characters with empty entries removed skips blank lines at
            // the start.
            var lines = intext.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            // If every piece was empty, as with text made only of line breaks, the first piece of
            // a plain split (an empty string) is used.
            firstLine = (lines.Length > 0 ? lines[0] : intext.Split(Environment.NewLine.ToCharArray())[0]);
            for (int i = 0; i < firstLine.Length; i++)
            {
                // With no Graphics, the Extensions helper measures the text.
                if (gr == null)
                {
                    textWidth = Extensions.MeasureText(text + firstLine[i].ToString() + " {...}", font).Width;
                }
                else
                {
                    textWidth = (int)(gr.MeasureString(text + firstLine[i].ToString() + " {...}", font).Width);
                }
                // Example: with maxWidth 60, characters are appended while the candidate plus "
                // {...}" measures under 60; the first character that would reach 60 stops the
                // loop.
                if (textWidth < maxWidth)
                {
                    text += firstLine[i].ToString();
                }
                else
                {
                    break;
                }
            }
            if (text.Length < intext.Length) text += " {...}";
            return text;
        }
        /// <summary>
        /// Measures a column's auto width from the header plus 10 px and each row's one-line text
        /// plus 20 px (40 px for bold fonts), capped at ActualWidth. This runs when
        /// ReCalculateWidth is set, the grid has no rows or the width is 0; otherwise the current
        /// Width is kept. A dragged ResizeWidth then overrides, and FreezeWidth overrides both.
        /// Example: a 50 px header and 90 px of widest bold text give max(60, 130) = 130.
        /// </summary>
        private int CalculateWidth(int icol, Graphics gr)
        {
            int width = Columns[icol].Width;
            if (ReCalculateWidth || RowCount == 0 || width == 0)
            {
                //auto set column width
                width = (int)gr.MeasureString(Columns[icol].HeaderText, Columns[icol].Font).Width + 10;
                for (int i = 0; i < RowCount; i++)
                {
                    Font font = DefaultFont;
                    if (Rows[i].Font != null) font = Rows[i].Font;
                    if (this[icol, i].Font != null) font = this[icol, i].Font;
                    string value = $"{this[icol, i].Value}";
                    // Values are cut to one line against the full control width, so long text
                    // cannot widen a column past the control.
                    value = GetOneLineText(font, value, (int)ActualWidth, gr);
                    int tw = (int)gr.MeasureString(value, font).Width + 20 + (font.Bold ? 20 : 0);
                    if (tw > width) width = tw;
                }
                if (width > ActualWidth) width = (int)ActualWidth;
            }
            if (Columns[icol].ResizeWidth > 0) width = Columns[icol].ResizeWidth;
            if (Columns[icol].FreezeWidth > 0) width = Columns[icol].FreezeWidth;
            return width;
        }
        /// <summary>
        /// Finds the nearest column edge with a nonzero x to the right (or left) of index, skipping
        /// hidden columns' 0 slots; the rightward search may return the final total-width slot.
        /// Returns -1 when none exists.
        /// </summary>
        private int GetNotHideIndexColumnsX(int index, bool toright)
        {
            if (toright)
            {
                for (int i = index + 1; i < ColumnsX.Length; i++)
                {
                    if (ColumnsX[i] != 0) return i;
                }
                return -1;
            }
            else
            {
                for (int i = index - 1; i >= 0; i--)
                {
                    if (ColumnsX[i] != 0) return i;
                }
                return -1;
            }
        }
        /// <summary>
        /// Returns the header text's x offset inside its column: 2 px for left, half the leftover
        /// width for centre, and the width minus 6 minus the text width for right. Example: a width
        /// of 100 and a 40 px header give 30 centred and 54 right.
        /// </summary>
        private int CalculateCoord(Graphics gr, Font font, DataColumn dataColumn)
        {
            if (dataColumn.Alignment == ContentAlignment.MiddleLeft) return 2;
            SizeF headerSize = gr.MeasureString(dataColumn.HeaderText, font);
            if (dataColumn.Alignment == ContentAlignment.MiddleCenter)
            {
                return dataColumn.Width / 2 - (int)headerSize.Width / 2;
            }
            else if (dataColumn.Alignment == ContentAlignment.MiddleRight)
            {
                return dataColumn.Width - 6 - (int)headerSize.Width;
            }
            return 2;
        }
        /// <summary>
        /// During a border drag, adds the x movement to the column width, records it as ResizeWidth
        /// so later recalculations keep it, and redraws. Otherwise it picks the cursor (resize
        /// arrows over a resizable header border, a hand over a non-null link value) and shows or
        /// closes the cell tooltip. Nothing happens while there are no rows.
        /// </summary>
        private void ControlDataGrid_MouseMove(object sender, MouseEventArgs e)
        {
            if (!InitializedSuccess) return;
            if (RowCount == 0) return;
            System.Drawing.Point pos = e.GetPosition(this).ToPoint();
            if (ResizeColumnIndex >= 0)
            {
                hScrollBar?.Focus();
                // Example: pressed at x 300 and moved to x 312 adds 12 px; MouseDownPoint then
                // becomes 312, so the next move adds only the new difference.
                Columns[ResizeColumnIndex].Width += (pos.X - MouseDownPoint.X);
                Columns[ResizeColumnIndex].ResizeWidth = Columns[ResizeColumnIndex].Width;
                MouseDownPoint = pos;
                UpdateOutImage();
            }
            else
            {
                bool isHand = false;
                int rowind = GetIndexRow(pos);

                //drag border
                if (rowind == -1)
                {
                    int coli = GetIndexColumnBorder(pos);
                    if (coli >= 0 && Columns[coli].IsResize)
                    {
                        Cursor = Cursors.SizeWE;
                        isHand = true;
                    }
                }
                else if (rowind >= 0)
                {
                    int coli = GetIndexColumn(pos);
                    if (coli >= 0)
                    {
                        if (Columns[coli].Type == DataColumnType.DataColumnLink || Columns[coli].Type == DataColumnType.DataColumnDarkLink)
                        {
                            if (Rows[rowind][coli].Value != null)
                            {
                                Cursor = Cursors.Hand;
                                isHand = true;
                            }
                        }
                        if (!string.IsNullOrEmpty(Rows[rowind][coli].ToolTip))
                        {
                            ShowToolTip(pos, coli, rowind, Rows[rowind][coli].ToolTip ?? "");
                        }
                        else
                        {
                            CloseToolTip();
                        }
                    }
                }
                // The arrow cursor is restored whenever no special cursor applies.
                if (!isHand && Cursor != Cursors.Arrow) Cursor = Cursors.Arrow;
            }
        }
        /// <summary>
        /// Closes the popup if it is still open and clears the control's ToolTip; ThisPopup is
        /// cleared only when the popup was still open.
        /// </summary>
        private void CloseToolTip()
        {
            try
            {
                if (ThisPopup != null)
                {
                    if (ThisPopup.IsOpen)
                    {
                        ThisPopup.IsOpen = false;
                        ThisPopup = null;
                    }
                }
                ToolTip = null;
            }
            catch { }
        }
        /// <summary>
        /// Shows text in a popup near loc for the cell given by column and row. If the open popup
        /// already belongs to this cell, nothing changes, so repeated moves inside a cell do not
        /// recreate it; a popup for another cell is closed first. Each popup closes itself 3
        /// seconds after opening.
        /// </summary>
        private void ShowToolTip(System.Drawing.Point loc, int column, int row, string text)
        {
            try
            {
                // The tag "col,row", e.g. "2,15", identifies the cell the popup belongs to.
                string tag = string.Format("{0},{1}", column, row);
                if (ThisPopup != null)
                {
                    if (ThisPopup.IsOpen)
                    {
                        if (string.Format("{0}", ThisPopup.Tag) != tag)
                        {
                            ThisPopup.IsOpen = false;
                            ThisPopup = null;
                        }
                        else return;
                    }
                }
                if (text.Length == 0) return;
                ThisPopup = new Popup();
                ThisPopup.Tag = tag;
                ThisPopup.PlacementTarget = this;
                // The placement rectangle starts at the mouse point in control coordinates, with a
                // fixed size of 200 by 50.
                ThisPopup.PlacementRectangle = new System.Windows.Rect(loc.X, loc.Y, 200, 50);
                ThisPopup.PopupAnimation = PopupAnimation.Fade;
                ThisPopup.Opened += async (object o, EventArgs args) =>
                {
                    var thisPopup = o as Popup;
                    // The delay starts when the popup opens; closing by this timer clears neither
                    // ThisPopup nor the control's ToolTip.
                    await Task.Delay(3000);
                    thisPopup.IsOpen = false;
                };
                Border border = new Border();
                border.BorderBrush = System.Windows.Media.Brushes.Black;
                border.BorderThickness = new System.Windows.Thickness(1, 1, 1, 1);
                TextBlock textBlock = new TextBlock();
                textBlock.Padding = new System.Windows.Thickness(3, 3, 3, 3);
                textBlock.Text = text;
                // Colours follow the theme, so the dark theme gives a dark box with light text.
                textBlock.Background = Setting.MediaBrushWhite;
                textBlock.Foreground = Setting.MediaBrushBlack;
                textBlock.FontSize = 12;
                textBlock.TextWrapping = TextWrapping.Wrap;
                border.Child = textBlock;
                ThisPopup.Child = border;
                ToolTip = ThisPopup;
                ThisPopup.IsOpen = true;
            }
            catch { }
        }
        /// <summary>
        /// Returns the visible column whose right edge, after scrolling, lies within the 3 px to
        /// the left of the mouse x, or -1. Example: with the next edge at 200 and scroll 0, x from
        /// 197 to 200 matches.
        /// </summary>
        private int GetIndexColumnBorder(System.Drawing.Point point)
        {
            try
            {
                int hpos = (hScrollBar != null ? (int)hScrollBar.Value : 0);
                for (int i = 0; i < Columns.Count; i++)
                {
                    if (!Columns[i].Visible) continue;
                    int nextEdge = GetNotHideIndexColumnsX(i, true);
                    if (nextEdge < 0) continue;
                    if (point.X >= ColumnsX[nextEdge]-3-hpos && point.X <= ColumnsX[nextEdge]-hpos)
                        return i;
                }
            }
            catch
            {
            }
            return -1;
        }
        /// <summary>
        /// Returns the visible column whose span, shrunk by 3 px on each side, contains x; the
        /// border strips belong to GetIndexColumnBorder. Any exception gives -1.
        /// </summary>
        private int GetIndexColumn(System.Drawing.Point point)
        {
            try
            {
                int hpos = (hScrollBar != null ? (int)hScrollBar.Value : 0);
                for (int i = 0; i < Columns.Count; i++)
                {
                    if (!Columns[i].Visible) continue;
                    int nextEdge = GetNotHideIndexColumnsX(i, true);

                    if (point.X >= ColumnsX[i]+3-hpos && point.X <= ColumnsX[nextEdge]-3-hpos)
                        return i;
                }
            }
            catch
            {
            }
            return -1;
        }
        /// <summary>
        /// Maps y to a row: -1 for the header slot, -2 past the last row, otherwise the filtered
        /// row index. Example: HeightItem 24, scroll 10 and y 60 give 60/24 = 2, minus the header
        /// slot gives 1, plus 10 gives row 11.
        /// </summary>
        private int GetIndexRow(System.Drawing.Point point)
        {
            int index = point.Y / HeightItem;
            if (index < 0) return -2;
            index--;
            if (index < 0) return -1;
            index = index + (int)vScrollBar.Value;
            if (!(index < Rows.Count)) return -2;
            return index;
        }
        /// <summary>
        /// Ends any border drag, then, unless this release ends a double click, raises
        /// CellContentClick for a body cell and redraws.
        /// </summary>
        private void ControlDataGrid_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!InitializedSuccess) return;
            ResizeColumnIndex = -1;
            // Skips click handling once for the release that follows a double click.
            if (IsMouseDoubleClick) { IsMouseDoubleClick = false; return; }
            System.Drawing.Point pos = e.GetPosition(this).ToPoint();
            int rowind = GetIndexRow(pos);
            int colind = GetIndexColumn(pos);
            // -2 means outside the rows, and a negative column means a border strip or empty
            // space; both end here without redrawing.
            if (rowind == -2 || colind < 0) return;
            if (rowind == -1)
            {
                //head click
            }
            else
            {
                //body click
                CellContentClick?.Invoke(this, new NamedDataGridViewCellEventArgs(Columns[colind].Name, colind, rowind));
            }
            UpdateOutImage();
        }
        /// <summary>
        /// Screen rectangle of a cell from its stored RowIndex and ColumnIndex: one HeightItem
        /// below the scrolled row position to skip the header, with a width up to the next visible
        /// edge. Any exception yields Rectangle.Empty.
        /// </summary>
        internal Rectangle CalculateRectCell(DataCell cell)
        {
            try
            {
                // Example: RowIndex 15, scroll 10 and HeightItem 24 give y 120, plus one
                // HeightItem for the header, so the top is 144.
                int y = (cell.RowIndex - (int)vScrollBar.Value) * HeightItem;
                int nextEdge = GetNotHideIndexColumnsX(cell.ColumnIndex, true);
                return new Rectangle(ColumnsX[cell.ColumnIndex]-(int)hScrollBar.Value, y+HeightItem, ColumnsX[nextEdge] - ColumnsX[cell.ColumnIndex], HeightItem);
            }
            catch
            {
                return Rectangle.Empty;
            }
        }
        /// <summary>
        /// A press below the last row clears the selection; a press on a header border starts a
        /// drag when the column allows it; a press on a body row makes it the current row, which
        /// selects it and redraws.
        /// </summary>
        private void ControlDataGrid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!InitializedSuccess) return;
            System.Drawing.Point pos = e.GetPosition(this).ToPoint();
            int rowind = GetIndexRow(pos);
            if (rowind == -2)
            {
                ListSelectedRows.Clear();
                CurrentRow = -1;
                return;
            }
            if (rowind == -1)
            {
                int colind = GetIndexColumnBorder(pos);
                if (colind >= 0 && Columns[colind].IsResize)
                {
                    ResizeColumnIndex = colind;
                    MouseDownPoint = pos;
                }
                return;
            }
            CurrentRow = rowind;
        }
        /// <summary>
        /// A double click on a header border clears the dragged width and sets Width to 0, which
        /// makes CalculateWidth measure the column again. Otherwise it raises CellDoubleClick for
        /// any cell position, including the header row as -1.
        /// </summary>
        private void ControlDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (!InitializedSuccess) return;
            System.Drawing.Point pos = e.GetPosition(this).ToPoint();
            IsMouseDoubleClick = true;
            int rowind = GetIndexRow(pos);
            if (rowind == -1)
            {
                int colind = GetIndexColumnBorder(pos);
                if (colind >= 0)
                {
                    Columns[colind].ResizeWidth = 0;
                    Columns[colind].Width = 0;
                    UpdateOutImage();
                    return;
                }
            }
            int col = GetIndexColumn(pos);
            if (rowind == -2 || col < 0) return;
            CellDoubleClick?.Invoke(this, new DataGridViewCellEventArgs(col, rowind));
        }

        #endregion Methods

        /// <summary>
        /// Forces a full width recalculation and a refilter; unless onlyupdate is set, it also
        /// jumps to the last scroll position so the final rows show, and redraws.
        /// </summary>
        public void ScrollBottom(bool onlyupdate = false)
        {
            ReCalculateWidth = true;
            UpdateData();
            if (!onlyupdate)
            {
                vScrollBar.Value = vScrollBar.Maximum;
                UpdateOutImage();
            }
        }
    }
}
