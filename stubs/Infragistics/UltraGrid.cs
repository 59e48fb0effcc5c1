// 替身：Infragistics.Win.UltraWinGrid 的 UltraGrid 表格控件（真实控件库在此机器上不可得）。
// 建在 DataGridView 上，只含调用方用到的成员：DataSource/DataBind、Rows（Cells、外观）、
// DisplayLayout（BorderStyle、Bands[0].Columns、Override）。单元格的背景图画在单元格里。
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Infragistics.Win;

namespace Infragistics.Win.UltraWinGrid
{
    /// <summary>
    /// Only Default and RowSelect exist here, while the Infragistics enum also has values such as
    /// CellSelect and Edit.
    /// </summary>
    public enum CellClickAction { Default, RowSelect }

    /// <summary>
    /// 表格控件：DataBind 把 DataSource（DataTable 或 DataView）的列与行填进内部的 DataGridView。
    /// 列名不变时重新绑定保留列的宽度、格式与对齐（布局留在列上），只换行。
    /// </summary>
    public class UltraGrid : Control
    {
        private readonly DataGridView view = new DataGridView();
        private readonly List<UltraGridRow> rows = new List<UltraGridRow>();
        private readonly UltraGridLayout layout;

        public UltraGrid()
        {
            view.Dock = DockStyle.Fill;
            view.AllowUserToAddRows = false;
            view.AllowUserToDeleteRows = false;
            view.AllowUserToResizeRows = false;
            view.RowHeadersVisible = false;
            view.BackgroundColor = Color.White;
            view.CellPainting += view_CellPainting;
            Controls.Add(view);
            layout = new UltraGridLayout(view);
            Rows = new RowsCollection(rows);
        }

        /// <summary>要显示的数据（DataTable 或 DataView）；DataBind 时读取。</summary>
        public object DataSource { get; set; }

        public RowsCollection Rows { get; private set; }

        public UltraGridLayout DisplayLayout { get { return layout; } }

        /// <summary>
        /// Setting DataSource does nothing by itself in this stub; only DataBind fills the grid,
        /// whereas the Infragistics grid binds as soon as DataSource is set. Row values are copied
        /// from each row's ItemArray, so later changes to the table don't show and edits in the
        /// grid don't reach the table, unlike the library's live binding.
        /// </summary>
        public void DataBind()
        {
            DataView data = DataSource as DataView;
            if (data == null && DataSource is DataTable)
                data = ((DataTable)DataSource).DefaultView;
            rows.Clear();
            view.Rows.Clear();
            if (data == null)
            {
                layout.Band.SetColumns(new DataColumn[0]);
                return;
            }
            DataColumn[] columns = new DataColumn[data.Table.Columns.Count];
            data.Table.Columns.CopyTo(columns, 0);
            layout.Band.SetColumns(columns);
            foreach (DataRowView item in data)
            {
                int index = view.Rows.Add(item.Row.ItemArray);
                rows.Add(new UltraGridRow(view.Rows[index], layout.Band));
            }
        }

        private void view_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
                return;
            UltraGridCell cell = view.Rows[e.RowIndex].Cells[e.ColumnIndex].Tag as UltraGridCell;
            Image image = cell == null ? null : cell.Appearance.ImageBackground;
            if (image == null)
                return;
            e.PaintBackground(e.CellBounds, (e.State & DataGridViewElementStates.Selected) != 0);
            Rectangle bounds = e.CellBounds;
            if (cell.Appearance.ImageBackgroundStyle == ImageBackgroundStyle.Stretched)
                e.Graphics.DrawImage(image, bounds);
            else
                e.Graphics.DrawImage(image, bounds.X + (bounds.Width - image.Width) / 2,
                    bounds.Y + (bounds.Height - image.Height) / 2, image.Width, image.Height);
            e.Paint(bounds, DataGridViewPaintParts.All & ~DataGridViewPaintParts.Background);
            e.Handled = true;
        }
    }

    public class UltraGridLayout
    {
        private readonly DataGridView view;

        internal UltraGridLayout(DataGridView view)
        {
            this.view = view;
            Band = new UltraGridBand(view);
            Bands = new BandsCollection(Band);
            Override = new UltraGridOverride(view);
        }

        internal UltraGridBand Band { get; private set; }

        public BandsCollection Bands { get; private set; }

        public UltraGridOverride Override { get; private set; }

        /// <summary>
        /// Every style other than None becomes a plain single line here, while the library draws
        /// its other UIElementBorderStyle values, such as Dotted, Dashed or Inset, as styled
        /// borders.
        /// </summary>
        public UIElementBorderStyle BorderStyle
        {
            get { return view.BorderStyle == System.Windows.Forms.BorderStyle.None ? UIElementBorderStyle.None : UIElementBorderStyle.Solid; }
            set { view.BorderStyle = value == UIElementBorderStyle.None ? System.Windows.Forms.BorderStyle.None : System.Windows.Forms.BorderStyle.FixedSingle; }
        }
    }

    /// <summary>整表的默认行为：边框、能否编辑、点击选中什么。</summary>
    public class UltraGridOverride
    {
        private readonly DataGridView view;
        private UIElementBorderStyle cell, header, row;
        private DefaultableBoolean allowUpdate;
        private CellClickAction cellClickAction;

        internal UltraGridOverride(DataGridView view)
        {
            this.view = view;
        }

        public UIElementBorderStyle BorderStyleCell { get { return cell; } set { cell = value; ApplyBorders(); } }

        public UIElementBorderStyle BorderStyleRow { get { return row; } set { row = value; ApplyBorders(); } }

        public UIElementBorderStyle BorderStyleHeader
        {
            get { return header; }
            set
            {
                header = value;
                view.ColumnHeadersBorderStyle = value == UIElementBorderStyle.None
                    ? DataGridViewHeaderBorderStyle.None : DataGridViewHeaderBorderStyle.Single;
            }
        }

        public DefaultableBoolean AllowUpdate
        {
            get { return allowUpdate; }
            set { allowUpdate = value; view.ReadOnly = value == DefaultableBoolean.False; }
        }

        public CellClickAction CellClickAction
        {
            get { return cellClickAction; }
            set
            {
                cellClickAction = value;
                view.SelectionMode = value == CellClickAction.RowSelect
                    ? DataGridViewSelectionMode.FullRowSelect : DataGridViewSelectionMode.CellSelect;
            }
        }

        /// <summary>
        /// As with the layout border, every cell or row style other than None is drawn as a plain
        /// single line, not in the chosen style.
        /// </summary>
        private void ApplyBorders()
        {
            if (cell != UIElementBorderStyle.None)
                view.CellBorderStyle = DataGridViewCellBorderStyle.Single;
            else
                view.CellBorderStyle = row == UIElementBorderStyle.None
                    ? DataGridViewCellBorderStyle.None : DataGridViewCellBorderStyle.SingleHorizontal;
        }
    }

    public class BandsCollection
    {
        private readonly UltraGridBand band;

        internal BandsCollection(UltraGridBand band)
        {
            this.band = band;
        }

        /// <summary>只有一层数据（0 号）。</summary>
        public UltraGridBand this[int index]
        {
            get
            {
                // Only band 0 exists and any other index throws here, while the Infragistics grid
                // adds further bands for the child tables of hierarchical data.
                if (index != 0)
                    throw new ArgumentOutOfRangeException("index");
                return band;
            }
        }
    }

    public class UltraGridBand
    {
        private readonly DataGridView view;
        private readonly List<UltraGridColumn> columns = new List<UltraGridColumn>();

        internal UltraGridBand(DataGridView view)
        {
            this.view = view;
            Columns = new ColumnsCollection(columns);
        }

        public ColumnsCollection Columns { get; private set; }

        /// <summary>列名与类型都没变时保留现有的列，否则按数据重建。</summary>
        internal void SetColumns(DataColumn[] source)
        {
            bool same = source.Length == columns.Count;
            for (int i = 0; same && i < source.Length; i++)
                same = columns[i].Key == source[i].ColumnName && view.Columns[i].ValueType == source[i].DataType;
            if (same)
                return;
            columns.Clear();
            view.Columns.Clear();
            foreach (DataColumn dataColumn in source)
            {
                DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn();
                column.Name = column.HeaderText = dataColumn.ColumnName;
                column.ValueType = dataColumn.DataType;
                column.SortMode = DataGridViewColumnSortMode.NotSortable;
                view.Columns.Add(column);
                columns.Add(new UltraGridColumn(column));
            }
        }

        internal int IndexOf(string key)
        {
            return columns.FindIndex(c => c.Key == key);
        }
    }

    public class ColumnsCollection
    {
        private readonly List<UltraGridColumn> columns;

        internal ColumnsCollection(List<UltraGridColumn> columns)
        {
            this.columns = columns;
        }

        public UltraGridColumn this[int index] { get { return columns[index]; } }
    }

    public class UltraGridColumn
    {
        private readonly DataGridViewColumn column;

        internal UltraGridColumn(DataGridViewColumn column)
        {
            this.column = column;
            CellAppearance = new Appearance();
            // Only the text alignment of the column's cell appearance is applied, and its colours
            // and other settings are ignored, unlike the library.
            CellAppearance.Changed += (s, e) =>
                column.DefaultCellStyle.Alignment = Alignment(CellAppearance.TextHAlign, CellAppearance.TextVAlign);
        }

        internal string Key { get { return column.Name; } }

        public int Width { get { return column.Width; } set { column.Width = value; } }

        /// <summary>数值的显示格式，如 "#,##0.00"。</summary>
        public string Format { get { return column.DefaultCellStyle.Format; } set { column.DefaultCellStyle.Format = value; } }

        public Appearance CellAppearance { get; private set; }

        private static DataGridViewContentAlignment Alignment(HAlign h, VAlign v)
        {
            int column = h == HAlign.Center ? 1 : h == HAlign.Right ? 2 : 0;
            int row = v == VAlign.Top ? 0 : v == VAlign.Bottom ? 2 : 1;
            // DataGridViewContentAlignment：TopLeft=1 起，每格左移一位，行内依次为左、中、右
            return (DataGridViewContentAlignment)(1 << (row * 4 + column));
        }
    }

    public class RowsCollection : IEnumerable<UltraGridRow>
    {
        private readonly List<UltraGridRow> rows;

        internal RowsCollection(List<UltraGridRow> rows)
        {
            this.rows = rows;
        }

        public UltraGridRow this[int index] { get { return rows[index]; } }

        public int Count { get { return rows.Count; } }

        public IEnumerator<UltraGridRow> GetEnumerator()
        {
            return rows.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return rows.GetEnumerator();
        }
    }

    public class UltraGridRow
    {
        private readonly DataGridViewRow row;

        internal UltraGridRow(DataGridViewRow row, UltraGridBand band)
        {
            this.row = row;
            Cells = new CellsCollection(row, band);
            Appearance = new Appearance();
            // Only the row appearance's BackColor is applied; settings such as ForeColor or font
            // are ignored, unlike the library.
            Appearance.Changed += (s, e) => row.DefaultCellStyle.BackColor = Appearance.BackColor;
        }

        public int Index { get { return row.Index; } }

        public CellsCollection Cells { get; private set; }

        public Appearance Appearance { get; private set; }
    }

    public class CellsCollection
    {
        private readonly DataGridViewRow row;
        private readonly UltraGridBand band;

        internal CellsCollection(DataGridViewRow row, UltraGridBand band)
        {
            this.row = row;
            this.band = band;
        }

        /// <summary>按列名取单元格；没有这一列时为 null。</summary>
        public UltraGridCell this[string key]
        {
            get
            {
                int index = band.IndexOf(key);
                return index < 0 ? null : this[index];
            }
        }

        public UltraGridCell this[int index]
        {
            get
            {
                DataGridViewCell cell = row.Cells[index];
                if (cell.Tag == null)
                    cell.Tag = new UltraGridCell(cell);
                return (UltraGridCell)cell.Tag;
            }
        }
    }

    public class UltraGridCell
    {
        private readonly DataGridViewCell cell;

        internal UltraGridCell(DataGridViewCell cell)
        {
            this.cell = cell;
            Appearance = new Appearance();
            Appearance.Changed += (s, e) =>
            {
                cell.Style.BackColor = Appearance.BackColor;
                if (cell.DataGridView != null)
                    cell.DataGridView.InvalidateCell(cell);
            };
        }

        public object Value { get { return cell.Value; } set { cell.Value = value; } }

        public Appearance Appearance { get; private set; }
    }
}
