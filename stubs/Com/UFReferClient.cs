// 替身：COM 参照组件 UFReferC（UFReferClient / UFReferClientClass）。
// Show() 在登录对象的账套库上执行参照 SQL，把结果行列在一个对话框里；选中一行并确定后，
// recmx 是定位在该行的 ADODB.Recordset，取消或关闭时为 null。
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;

namespace UFReferC
{
    public enum DisplayMode { rdmDropList = 0, rdmGrid = 1 }

    public interface UFReferClient
    {
        bool m_bColSet { get; set; }
        ADODB.Recordset recmx { get; }
        void SetLogin(ref object login);
        void SetReferDisplayMode(DisplayMode mode, bool multiSelect);
        void SetReferSQLString(string sql);
        void Show();
    }

    public class UFReferClientClass : UFReferClient
    {
        U8Login._clsLogin login;
        string sql;

        public bool m_bColSet { get; set; }
        public ADODB.Recordset recmx { get; private set; }

        public void SetLogin(ref object login) { this.login = (U8Login._clsLogin)login; }

        public void SetReferDisplayMode(DisplayMode mode, bool multiSelect) { }

        public void SetReferSQLString(string sql) { this.sql = sql; }

        public void Show()
        {
            recmx = null;
            DataTable table = new DataTable();
            using (SqlConnection conn = new SqlConnection(ADODB.Connection.ToSqlConnStr(login.UFDataConnstringForNet)))
            using (SqlDataAdapter da = new SqlDataAdapter(sql, conn))
                da.Fill(table);
            using (ReferForm form = new ReferForm(table))
            {
                if (form.ShowDialog() != DialogResult.OK || form.Chosen < 0) return;
                ADODB.Recordset rs = new ADODB.Recordset();
                rs.Open(sql, login.UFDataConnstringForNet);
                rs.Move(form.Chosen);
                recmx = rs;
            }
        }
    }

    /// <summary>参照列表对话框：双击一行或选中后按“确定”</summary>
    public class ReferForm : Form
    {
        public DataGridView List { get; private set; }
        public int Chosen { get { return List.CurrentRow == null ? -1 : List.CurrentRow.Index; } }

        public ReferForm(DataTable table)
        {
            Text = "参照";
            Size = new Size(600, 400);
            StartPosition = FormStartPosition.CenterParent;
            List = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, DataSource = table };
            Button ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Dock = DockStyle.Right };
            Button cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Dock = DockStyle.Right };
            Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = 30 };
            bottom.Controls.Add(ok);
            bottom.Controls.Add(cancel);
            List.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) DialogResult = DialogResult.OK; };
            Controls.Add(List);
            Controls.Add(bottom);
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }
}
