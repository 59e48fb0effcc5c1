// 替身：表单运行时的单据窗口（宿主程序的界面）。按钮栏是运行时认识的按钮，表格显示根实体的行；
// 编辑、参照（双击单元格）与按钮都交给 VoucherProxy，由它按运行时的顺序调用插件。
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using UFIDA.U8.UAP.UI.Runtime.Model;

namespace UFIDA.U8.UAP.UI.Runtime
{
    public class ReceiptForm : Form
    {
        const string CheckColumn = "__check";
        readonly VoucherProxy voucher;
        readonly FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34 };
        readonly DataGridView grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersWidth = 24 };
        readonly Label status = new Label { Dock = DockStyle.Bottom, Height = 22 };
        bool filling;

        public ReceiptForm(VoucherProxy voucher, string title)
        {
            this.voucher = voucher;
            Text = title;
            Size = new Size(1200, 600);
            foreach (string[] b in VoucherProxy.Buttons)
            {
                Button btn = new Button { Name = b[0], Text = b[1], AutoSize = true };
                btn.Click += (s, e) => voucher.ExcuteVoucherPortalButton(((Button)s).Name);
                bar.Controls.Add(btn);
            }
            Controls.Add(grid);
            Controls.Add(bar);
            Controls.Add(status);
            voucher.ShowMessage = m => MessageBox.Show(this, m, Text);
            voucher.Changed += (s, e) => { if (!filling) BeginInvokeFill(); };
            grid.CellBeginEdit += (s, e) =>
            {
                if (grid.Columns[e.ColumnIndex].Name == CheckColumn) return;
                e.Cancel = !voucher.BeginEdit(Key(e.RowIndex), grid.Columns[e.ColumnIndex].Name);
            };
            grid.CellEndEdit += (s, e) =>
            {
                string col = grid.Columns[e.ColumnIndex].Name;
                object v = grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value;
                if (col == CheckColumn) voucher.Businesses.RootEntity.SetChecked(Key(e.RowIndex), Equals(v, true));
                else voucher.CommitCell(Key(e.RowIndex), col, Convert.ToString(v));
                BeginInvokeFill();
            };
            grid.CurrentCellDirtyStateChanged += (s, e) => { if (grid.CurrentCell is DataGridViewCheckBoxCell) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            grid.CellDoubleClick += (s, e) =>
            {
                if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && grid.Columns[e.ColumnIndex].Name != CheckColumn)
                {
                    grid.CancelEdit();   // 双击的第二下已开始编辑：不取消，重画时编辑框里的旧值会盖掉参照选回的值
                    voucher.OpenRefer(Key(e.RowIndex), grid.Columns[e.ColumnIndex].Name);
                }
            };
            grid.CurrentCellChanged += (s, e) => { if (!filling && grid.CurrentRow != null) voucher.Businesses.RootEntity.CurrentPKValue = Key(grid.CurrentRow.Index); };
            Load += (s, e) => voucher.Load();
        }

        string Key(int rowIndex) { return (string)grid.Rows[rowIndex].Tag; }

        void BeginInvokeFill() { if (IsHandleCreated) BeginInvoke((Action)Fill); else Fill(); }

        /// <summary>按单据数据重画表格与按钮</summary>
        void Fill()
        {
            filling = true;
            BusinessProxy root = voucher.Businesses.RootEntity;
            DataTable t = root.Table;
            if (grid.Columns.Count != t.Columns.Count + 1)
            {
                grid.Columns.Clear();
                grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = CheckColumn, HeaderText = "选择", Width = 40 });
                foreach (DataColumn c in t.Columns)
                {
                    DataGridViewColumn gc = c.DataType == typeof(bool) ? (DataGridViewColumn)new DataGridViewCheckBoxColumn() : new DataGridViewTextBoxColumn();
                    gc.Name = c.ColumnName;
                    gc.HeaderText = c.ColumnName;
                    gc.Visible = c.ColumnName != root.KeyColumn;
                    grid.Columns.Add(gc);
                }
            }
            grid.Rows.Clear();
            foreach (DataRow r in t.Rows.Cast<DataRow>().Where(x => x.RowState != DataRowState.Deleted))
            {
                string key = Convert.ToString(r[root.KeyColumn]);
                int i = grid.Rows.Add(new object[] { root.CheckedPKValues.Contains(key) }.Concat(r.ItemArray.Select(v => v is DBNull ? null : v)).ToArray());
                grid.Rows[i].Tag = key;
                if (key == root.CurrentPKValue) grid.CurrentCell = grid.Rows[i].Cells[1];
            }
            bool browse = voucher.VoucherState == VoucherStateEnum.BrowseState;
            foreach (DataGridViewColumn c in grid.Columns) c.ReadOnly = browse && c.Name != CheckColumn;
            foreach (Button b in bar.Controls) b.Enabled = voucher.IsButtonEnabled(b.Name);
            status.Text = voucher.VoucherState + "  " + voucher.LastMessage;
            filling = false;
        }
    }
}
