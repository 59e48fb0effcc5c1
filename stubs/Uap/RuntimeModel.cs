// 替身：表单运行时（UAP Runtime）的单据对象模型：VoucherProxy、业务实体、行、单元格、登录信息。
// 一个单据只有一个根实体，行取自并保存到账套库中实体对应的表（主键列为 <实体编号>_PK）。
// 插件的调用顺序：按钮 Excuting → Excute → 运行时自身的动作 → Excuted；编辑 CellEditing → CellChanging → 写值 → CellChanged；
// 参照 ReferOpening；增行 RowAdded；加载/刷新后 ReceiptLoaded；状态改变 StateChanged。
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Xml.Linq;
using UFIDA.U8.UAP.UI.Runtime.Common;

namespace UFIDA.U8.UAP.UI.Runtime.Model
{
    public enum VoucherStateEnum { BrowseState, AddState, ModifyState }

    /// <summary>按钮处理器：运行时依次调用 Excuting、Excute、（自身动作）、Excuted</summary>
    public interface IButtonEventHandler
    {
        string Excuting(VoucherProxy ReceiptObject);
        string Excute(VoucherProxy ReceiptObject, string PreExcuteResult);
        string Excuted(VoucherProxy ReceiptObject, string PreExcuteResult);
    }

    public class LoginInfo
    {
        public string AccID { get; set; }
        public string AccName { get; set; }
        public string UFDataSqlConStr { get; set; }
    }

    public class BusinessCell
    {
        readonly DataRow row;
        readonly string column;
        internal BusinessCell(DataRow row, string column) { this.row = row; this.column = column; }

        /// <summary>单元格的文本值；写入时按列类型转换，空文本写成空值</summary>
        public string Value
        {
            get { return Convert.ToString(row[column]); }
            set
            {
                Type t = row.Table.Columns[column].DataType;
                row[column] = string.IsNullOrEmpty(value) && t != typeof(string) ? (object)DBNull.Value : Convert.ChangeType(value, t);
            }
        }
    }

    public class BusinessCells
    {
        readonly DataRow row;
        internal BusinessCells(DataRow row) { this.row = row; }
        public BusinessCell this[string name] { get { return new BusinessCell(row, name); } }
    }

    public class BusinessRow
    {
        internal BusinessRow(DataRow row) { DataRow = row; Cells = new BusinessCells(row); }
        public BusinessCells Cells { get; private set; }
        internal DataRow DataRow { get; private set; }
    }

    public class BusinessRows : IEnumerable<BusinessRow>
    {
        readonly BusinessProxy owner;
        internal BusinessRows(BusinessProxy owner) { this.owner = owner; }
        IEnumerable<DataRow> Live { get { return owner.Table.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted); } }
        public int Count { get { return Live.Count(); } }
        public BusinessRow this[string key]
        {
            get
            {
                DataRow r = Live.FirstOrDefault(x => Convert.ToString(x[owner.KeyColumn]) == key);
                return r == null ? null : new BusinessRow(r);
            }
        }
        public IEnumerator<BusinessRow> GetEnumerator() { return Live.Select(r => new BusinessRow(r)).ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>业务实体（根实体）：行集合、当前行、勾选行、增行</summary>
    public class BusinessProxy
    {
        readonly VoucherProxy voucher;
        internal BusinessProxy(VoucherProxy voucher, string entityId, DataTable table)
        {
            this.voucher = voucher;
            EntityId = entityId;
            Table = table;
            KeyColumn = entityId + "_PK";
            Rows = new BusinessRows(this);
            Checked = new HashSet<string>();
        }
        public string EntityId { get; private set; }
        public DataTable Table { get; internal set; }
        public string KeyColumn { get; private set; }
        public BusinessRows Rows { get; private set; }
        public string CurrentPKValue { get; set; }
        internal HashSet<string> Checked { get; private set; }
        public string[] CheckedPKValues { get { return Checked.Where(k => Rows[k] != null).ToArray(); } }

        /// <summary>勾选或取消勾选一行（列表的选择框）</summary>
        public void SetChecked(string key, bool check) { if (check) Checked.Add(key); else Checked.Remove(key); }

        /// <summary>增加一行（主键为新的 GUID，布尔列默认 false），设为当前行并触发插件的 RowAdded</summary>
        public string AddRow()
        {
            DataRow r = Table.NewRow();
            string key = Guid.NewGuid().ToString();
            r[KeyColumn] = key;
            foreach (DataColumn c in Table.Columns)
                if (c.DataType == typeof(bool)) r[c] = false;
            Table.Rows.Add(r);
            CurrentPKValue = key;
            voucher.Call(() => voucher.Plugin.RowAdded(new RowChangeEventArgs { RowKey = key }, this, voucher));
            return key;
        }
    }

    public class BusinessProxies
    {
        readonly List<BusinessProxy> list = new List<BusinessProxy>();
        internal void Add(BusinessProxy b) { list.Add(b); }
        public BusinessProxy this[int index] { get { return list[index]; } }
        public BusinessProxy this[string entityId] { get { return list.First(b => b.EntityId == entityId); } }
        public BusinessProxy RootEntity { get { return list[0]; } }
    }

    /// <summary>
    /// 单据对象：持有插件、登录对象与根实体的数据，执行按钮、编辑、参照，读写账套库中的表。
    /// 插件抛出的异常与拒绝信息记入 LastMessage，并经 ShowMessage（窗口设为消息框）显示。
    /// </summary>
    public class VoucherProxy
    {
        public const string RowStateColumn = "UAPRuntime_rowstate";
        /// <summary>运行时认识的按钮（键、标题）；插件的处理器按键取得</summary>
        public static readonly string[][] Buttons =
        {
            new[] { "btnAddVoucher", "增加" }, new[] { "btnModifyVoucher", "修改" }, new[] { "btnDelVoucher", "删除" },
            new[] { "btnSaveVoucher", "保存" }, new[] { "btnRefresh", "刷新" }, new[] { "btnCloseMainacc", "关闭主账套" },
        };

        readonly string tableName;
        readonly Dictionary<string, bool> buttonEnabled = new Dictionary<string, bool>();
        VoucherStateEnum state = VoucherStateEnum.BrowseState;

        public VoucherProxy(ReceiptPluginBase plugin, object vbLogin, UFSoft.U8.Framework.Login.UI.clsLogin netLogin, string entityId, string tableName)
        {
            Plugin = plugin;
            VBLoginObject = vbLogin;
            NetLoginObject = netLogin;
            this.tableName = tableName;
            U8Login._clsLogin l = (U8Login._clsLogin)vbLogin;
            LoginInfo = new LoginInfo { AccID = l.cAcc_Id, AccName = l.cAccName, UFDataSqlConStr = l.UFDataConnstringForNet };
            Businesses = new BusinessProxies();
            Businesses.Add(new BusinessProxy(this, entityId, new DataTable(tableName)));
        }

        public ReceiptPluginBase Plugin { get; private set; }
        public object VBLoginObject { get; private set; }
        public UFSoft.U8.Framework.Login.UI.clsLogin NetLoginObject { get; private set; }
        public LoginInfo LoginInfo { get; private set; }
        public BusinessProxies Businesses { get; private set; }
        public string LastMessage { get; private set; }
        public Action<string> ShowMessage { get; set; }
        /// <summary>数据、状态或按钮可用性改变后通知窗口</summary>
        public event EventHandler Changed;

        public VoucherStateEnum VoucherState
        {
            get { return state; }
            set
            {
                VoucherStateEnum old = state;
                state = value;
                if (old != value) Call(() => Plugin.StateChanged(new VoucherStateChangeEventArgs { OldState = old, NewState = value }, this));
                OnChanged();
            }
        }

        BusinessProxy Root { get { return Businesses.RootEntity; } }

        internal void OnChanged() { if (Changed != null) Changed(this, EventArgs.Empty); }

        void Report(string message)
        {
            LastMessage = message;
            if (!string.IsNullOrEmpty(message) && ShowMessage != null) ShowMessage(message);
        }

        /// <summary>调用插件；插件抛出的异常作为提示显示，返回 false</summary>
        internal bool Call(Action action)
        {
            try { action(); return true; }
            catch (Exception ex) { Report((ex.InnerException ?? ex).Message); return false; }
        }

        public void SetPortalButtonEnable(string key, bool enable) { buttonEnabled[key] = enable; OnChanged(); }
        public bool IsButtonEnabled(string key) { bool e; return !buttonEnabled.TryGetValue(key, out e) || e; }

        /// <summary>从账套库读出实体表的全部行，回到浏览状态，按钮全部可用，再调用插件的 ReceiptLoaded</summary>
        public void Load()
        {
            DataTable t = new DataTable(tableName);
            using (SqlConnection conn = new SqlConnection(LoginInfo.UFDataSqlConStr))
            using (SqlDataAdapter da = new SqlDataAdapter("select * from " + tableName, conn))
                da.Fill(t);
            t.PrimaryKey = new[] { t.Columns[Root.KeyColumn] };
            Root.Table = t;
            Root.Checked.Clear();
            Root.CurrentPKValue = t.Rows.Count > 0 ? Convert.ToString(t.Rows[0][Root.KeyColumn]) : null;
            buttonEnabled.Clear();
            state = VoucherStateEnum.BrowseState;
            Call(() => Plugin.ReceiptLoaded(this));
            OnChanged();
        }

        /// <summary>根实体数据的副本（不含已删除行），另加 UAPRuntime_rowstate 列：0 未改，2 新增，3 修改</summary>
        public DataSet GetData(bool onlyChanged, bool withDeleted)
        {
            DataTable t = Root.Table.Clone();
            t.PrimaryKey = null;
            t.Columns.Add(RowStateColumn, typeof(int));
            foreach (DataRow r in Root.Table.Rows)
            {
                if (r.RowState == DataRowState.Deleted) continue;
                DataRow n = t.NewRow();
                foreach (DataColumn c in Root.Table.Columns) n[c.ColumnName] = r[c];
                n[RowStateColumn] = r.RowState == DataRowState.Added ? 2 : r.RowState == DataRowState.Modified ? 3 : 0;
                t.Rows.Add(n);
            }
            DataSet ds = new DataSet();
            ds.Tables.Add(t);
            return ds;
        }

        /// <summary>把 GetData 取得并改过的数据写回单据：按主键更新已有行，其余作为新增行</summary>
        public void Refresh(DataSet ds)
        {
            foreach (DataRow n in ds.Tables[0].Rows)
            {
                string key = Convert.ToString(n[Root.KeyColumn]);
                BusinessRow br = Root.Rows[key];
                DataRow r = br == null ? Root.Table.NewRow() : br.DataRow;
                foreach (DataColumn c in Root.Table.Columns)
                    if (n.Table.Columns.Contains(c.ColumnName) && !Equals(r[c], n[c.ColumnName])) r[c] = n[c.ColumnName];
                if (br == null) Root.Table.Rows.Add(r);
            }
            OnChanged();
        }

        static bool ResultFalse(string xml)
        {
            if (string.IsNullOrEmpty(xml) || !xml.TrimStart().StartsWith("<")) return false;
            XElement sys = XElement.Parse(xml).Element("system");
            return sys != null && (string)sys.Attribute("result") == "false";
        }

        static string ErrInfo(string xml)
        {
            XElement sys = XElement.Parse(xml).Element("system");
            return sys == null ? null : (string)sys.Attribute("errinfo");
        }

        /// <summary>执行按钮（界面点击与 ExcuteVoucherPortalButton 同一路径）；返回是否执行到底</summary>
        public bool ExcuteVoucherPortalButton(string key)
        {
            if (!IsButtonEnabled(key)) return false;
            LastMessage = null;
            IButtonEventHandler h = null;
            if (!Call(() => h = Plugin.GetButtonEventHandler(new VoucherButtonArgs { ButtonKey = key }, this))) return false;
            string r1 = null, r2 = null;
            if (h != null)
            {
                if (!Call(() => r1 = h.Excuting(this))) return false;
                if (ResultFalse(r1)) { Report(ErrInfo(r1)); OnChanged(); return false; }
                if (!Call(() => r2 = h.Excute(this, r1))) return false;
                if (ResultFalse(r2)) { Report(ErrInfo(r2)); OnChanged(); return false; }
            }
            if (!Call(() => OwnWork(key))) return false;
            if (h != null && !Call(() => h.Excuted(this, r2))) return false;
            OnChanged();
            return true;
        }

        /// <summary>运行时对各按钮自身的动作</summary>
        void OwnWork(string key)
        {
            switch (key)
            {
                case "btnAddVoucher":
                    Root.AddRow();
                    if (state == VoucherStateEnum.BrowseState) VoucherState = VoucherStateEnum.AddState;
                    break;
                case "btnModifyVoucher":
                    VoucherState = VoucherStateEnum.ModifyState;
                    break;
                case "btnSaveVoucher":
                    Save(Root.Table.Rows.Cast<DataRow>().ToList());
                    VoucherState = VoucherStateEnum.BrowseState;
                    break;
                case "btnDelVoucher":
                    string[] keys = Root.CheckedPKValues.Length > 0 ? Root.CheckedPKValues : new[] { Root.CurrentPKValue };
                    List<DataRow> rows = keys.Select(k => Root.Rows[k]).Where(b => b != null).Select(b => b.DataRow).ToList();
                    rows.ForEach(r => r.Delete());
                    Save(rows);
                    foreach (string k in keys) Root.Checked.Remove(k);
                    Root.CurrentPKValue = Root.Rows.Select(b => Convert.ToString(b.DataRow[Root.KeyColumn])).FirstOrDefault();
                    break;
                case "btnRefresh":
                    Load();
                    break;
            }
        }

        /// <summary>把给出的行的改动写入账套库（新增 insert、修改 update、删除 delete，值都作参数）</summary>
        void Save(List<DataRow> rows)
        {
            DataColumn[] cols = Root.Table.Columns.Cast<DataColumn>().ToArray();
            string pk = Root.KeyColumn;
            using (SqlConnection conn = new SqlConnection(LoginInfo.UFDataSqlConStr))
            {
                conn.Open();
                foreach (DataRow r in rows)
                {
                    SqlCommand cmd = conn.CreateCommand();
                    switch (r.RowState)
                    {
                        case DataRowState.Added:
                            cmd.CommandText = "insert into " + tableName + " (" + string.Join(",", cols.Select(c => c.ColumnName)) + ") values (" + string.Join(",", cols.Select((c, i) => "@p" + i)) + ")";
                            break;
                        case DataRowState.Modified:
                            cmd.CommandText = "update " + tableName + " set " + string.Join(",", cols.Where(c => c.ColumnName != pk).Select(c => c.ColumnName + "=@p" + c.Ordinal)) + " where " + pk + "=@key";
                            break;
                        case DataRowState.Deleted:
                            cmd.CommandText = "delete from " + tableName + " where " + pk + "=@key";
                            break;
                        default:
                            continue;
                    }
                    if (r.RowState != DataRowState.Deleted)
                        foreach (DataColumn c in cols) cmd.Parameters.AddWithValue("@p" + c.Ordinal, r[c]);
                    if (r.RowState != DataRowState.Added)
                        cmd.Parameters.AddWithValue("@key", r[pk, DataRowVersion.Original]);
                    cmd.ExecuteNonQuery();
                    r.AcceptChanges();
                }
            }
        }

        /// <summary>开始编辑单元格：浏览状态不可编辑，再问插件的 CellEditing</summary>
        public bool BeginEdit(string rowKey, string column)
        {
            if (state == VoucherStateEnum.BrowseState) return false;
            Root.CurrentPKValue = rowKey;
            bool ok = false;
            return Call(() => ok = Plugin.CellEditing(new CellSelectEventArgs { RowKey = rowKey, ColumnName = column }, Root, this)) && ok;
        }

        /// <summary>提交单元格的新值：CellChanging 同意后写入并调用 CellChanged；拒绝时值不变，返回 false</summary>
        public bool CommitCell(string rowKey, string column, string newValue)
        {
            Root.CurrentPKValue = rowKey;
            LastMessage = null;
            BusinessCell cell = Root.Rows[rowKey].Cells[column];
            var args = new CellChangeEventArgs { RowKey = rowKey, ColumnName = column, OldValue = cell.Value, NewValue = newValue ?? "" };
            bool ok = false;
            if (!Call(() => ok = Plugin.CellChanging(args, Root, this)) || !ok) { OnChanged(); return false; }
            if (!Call(() => cell.Value = args.NewValue)) { OnChanged(); return false; }
            Call(() => Plugin.CellChanged(args, Root, this));
            OnChanged();
            return true;
        }

        /// <summary>编辑一个单元格（BeginEdit 后 CommitCell），测试与窗口同一路径</summary>
        public bool EditCell(string rowKey, string column, string newValue)
        {
            return BeginEdit(rowKey, column) && CommitCell(rowKey, column, newValue);
        }

        /// <summary>打开单元格的参照：先问插件的 ReferOpening；替身自身没有参照定义</summary>
        public void OpenRefer(string rowKey, string column)
        {
            if (state == VoucherStateEnum.BrowseState) return;
            Root.CurrentPKValue = rowKey;
            LastMessage = null;
            Call(() => Plugin.ReferOpening(new ReferOpenEventArgs { RowKey = rowKey, Column = Root.Table.Columns[column] }, Root, this));
            OnChanged();
        }
    }
}
