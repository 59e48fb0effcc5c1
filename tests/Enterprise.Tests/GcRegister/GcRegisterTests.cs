/*
 * Drives the organisation register plugin through VoucherProxy against a SQL fixture, so button
 * actions, cell edits and pick lists run as they would in the form. Each test starts from cleared
 * tables and three accounts: 001 and 002 have gc dates, 003 does not. Login is user demo on
 * account 001, with the .NET login first and the VB login built from its token. Register seeds
 * rows directly, and Open loads a fresh plugin over them. Modal dialogs the plugin opens are
 * answered by Answer, which uses a UI-thread timer whose ticks run inside the dialog's own message
 * loop.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using UFIDA.U8.UAP.GcRegister;
using UFIDA.U8.UAP.UI.Runtime.Model;
using Xunit;

namespace Enterprise.Tests.GcRegister
{
    /// <summary>
    /// 011 集团登记插件，经表单运行时替身（VoucherProxy）驱动，数据在 SQL 替身上：
    /// UFSystem 与账套库 UFDATA_001_2024；登录为账套 001（数据源 "(default)"，2024 年）。
    /// 插件自己弹出的消息框与参照列表由 Answer 在对话框的消息循环里作答（须在 Xvfb 下运行）。
    /// </summary>
    public class GcRegisterTests : IClassFixture<SqlServerFixture>
    {
        /// <summary>
        /// The machine name, written as appServer so seeded rows match the server the plugin
        /// resolves for the current login.
        /// </summary>
        static readonly string Host = Dns.GetHostName();
        /// <summary>
        /// Entity is both the form entity passed to VoucherProxy and ReceiptForm and the prefix of
        /// the primary-key column U870_0014_E001_PK.
        /// </summary>
        const string Db = "UFDATA_001_2024", Entity = "U870_0014_E001";
        readonly SqlServerFixture sql;
        readonly U8Login.clsLogin vb;
        readonly UFSoft.U8.Framework.Login.UI.clsLogin net;

        public GcRegisterTests(SqlServerFixture sql)
        {
            TestEnv.Init();
            this.sql = sql;
            LoginSettings.Write(sql, "(default)@001/2024", "(default)@002/2024", "(default)@003/2024");
            // Only 001 appears in UA_Account and UA_AccountDatabase. 003 has no gc start date. Of
            // the users, u1 is active, u2 has nState 1 and admin is an administrator; these are
            // the cases the operator checks sort out.
            Exec("UFSystem", @"delete from UA_Account; delete from UA_Account_sub; delete from UA_AccountDatabase; delete from UA_User; delete from GC_MainAccount; delete from GC_SynergismTaskLog;
                insert into UA_Account (cAcc_Id, cAcc_Name, iSysID) values ('001', '总部', 11);
                insert into UA_Account_sub (cAcc_Id, iYear, cSub_Id, dSubSysUsed) values ('001', 9999, 'gc', '2024-01-01'), ('002', 9999, 'gc', '2024-01-01'), ('003', 9999, 'gc', NULL);
                insert into UA_AccountDatabase (cAcc_Id, cDatabase, iBeginYear) values ('001', 'UFDATA_001_2024', 2024);
                insert into UA_User (cUser_Id, cUser_Name, cDept, iAdmin, nState) values ('u1', '张三', '财务', 0, NULL), ('u2', '李四', '财务', 0, 1), ('admin', '管理员', '', 1, 0)");
            Exec(Db, "delete from GC_AccountRegister; delete from GC_AccountCustomer; delete from GC_AccountCustomerSub; delete from GC_AccountVendor; delete from GC_AccountVendorSub");
            net = new UFSoft.U8.Framework.Login.UI.clsLogin();
            // The login date 2024-06-01 fixes the login year at 2024, which GcRecordService uses
            // to find the main account's database.
            Assert.True(net.login("UAP", "demo", "", "127.0.0.1", "2024-06-01", "001", "zh-CN", false), net.ErrDescript);
            vb = new U8Login.clsLogin();
            vb.ConstructLoginEx(net.userToken, null);
        }

        void Exec(string db, string text) { sql.Execute(db, text); }

        DataTable Query(string db, string text)
        {
            var t = new DataTable();
            // The adapter opens and closes the connection itself around Fill.
            using (var da = new SqlDataAdapter(text, sql.ConnectionString(db))) da.Fill(t);
            return t;
        }

        void Register(string pk, string code, string account, bool main)
        {
            // gcName is 组织 plus the code, so the delete message for G02 reads 组织组织G02; bUsed is
            // always 1 and the data source is always (default).
            Exec(Db, $"insert into GC_AccountRegister (U870_0014_E001_PK, gcCode, gcName, appServer, nDatasource, account, accountName, bUsed, bMainAccount) values ('{pk}', '{code}', '组织{code}', '{Host}', '(default)', '{account}', '账套{account}', 1, {(main ? 1 : 0)})");
        }

        VoucherProxy Open()
        {
            // A new plugin instance per Open, so each test sees only what Load reads from the
            // tables at that moment.
            var v = new VoucherProxy(new UFIDA.U8.UAP.GcRegister.GcRegister(), vb, net, Entity, "GC_AccountRegister");
            v.Load();
            return v;
        }

        /// <summary>执行 action；其间弹出的模态窗口交给 respond（在窗口自己的消息循环里由计时器调用）</summary>
        static T Answer<T>(Func<T> action, Action<Form> respond)
        {
            // A Windows Forms timer ticks on this thread's message loop, and a modal ShowDialog
            // inside action keeps pumping that loop, so Tick reaches each open modal every 100 ms.
            // Setting DialogResult in respond closes the dialog; the ToList snapshot keeps the
            // loop stable while forms close.
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) => { foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList()) respond(f); };
                timer.Start();
                return action();
            }
        }

        /// <summary>消息框：有“是”按“是”，否则“确定”</summary>
        static void Yes(Form f)
        {
            // The ampersand of a mnemonic is removed before comparing the button text, so &Yes
            // also counts.
            f.DialogResult = f.Controls.OfType<Button>().Any(b => b.Text.Replace("&", "") == "Yes") ? DialogResult.Yes : DialogResult.OK;
        }

        /// <summary>在单据窗口里双击单元格打开参照（第二下点击已开始编辑该单元格），记下列表中第一列的值，选中第一列等于 choose 的行，再让窗口重画</summary>
        static List<string> Pick(DataGridView grid, string key, string column, string choose)
        {
            // Rows are found by their Tag, which holds the primary key; the cell in the given
            // column becomes current.
            grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Tag == key).Cells[column];
            Assert.True(grid.BeginEdit(false));
            var offered = new List<string>();
            // OnCellDoubleClick is protected and is invoked by reflection to raise the same event
            // a real double-click would; DoEvents lets queued messages run before Answer returns.
            Answer(() => { typeof(DataGridView).GetMethod("OnCellDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(grid, new object[] { new DataGridViewCellEventArgs(grid.CurrentCell.ColumnIndex, grid.CurrentCell.RowIndex) }); Application.DoEvents(); return 0; }, f =>
            {
                // Casting assumes the modal is the reference form; any other dialog here throws
                // and fails the test.
                var list = ((UFReferC.ReferForm)f).List;
                offered = list.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells[0].Value)).ToList();
                // First throws if no row shows choose, which fails the test instead of picking a
                // wrong row.
                DataGridViewRow row = list.Rows.Cast<DataGridViewRow>().First(r => Convert.ToString(r.Cells[0].Value) == choose);
                list.CurrentCell = row.Cells[0];
                f.DialogResult = DialogResult.OK;
            });
            return offered;
        }

        /// <summary>
        /// Reads from the first business proxy by primary key.
        /// </summary>
        static string Cell(VoucherProxy v, string key, string column) { return v.Businesses[0].Rows[key].Cells[column].Value; }

        [Fact]
        public void EmptyRegister_AddMakesCurrentAccountMain_SaveWritesMainAccount_NextAddIsNormalRow()
        {
            VoucherProxy v = Open();
            Assert.False(v.IsButtonEnabled("btnCloseMainacc"));
            Assert.False(v.IsButtonEnabled("btnModifyVoucher"));
            Assert.True(v.IsButtonEnabled("btnAddVoucher"));

            // With an empty register, Add returns false after Yes answers its prompt, yet it still
            // adds one row for the current account marked as main.
            Assert.False(Answer(() => v.ExcuteVoucherPortalButton("btnAddVoucher"), Yes));
            string key = v.Businesses[0].CurrentPKValue;
            Assert.Equal(1, v.Businesses[0].Rows.Count);
            Assert.Equal(new[] { Host, "001", "账套001", "(default)", "True" }, new[] { "appServer", "account", "accountName", "nDatasource", "bMainAccount" }.Select(c => Cell(v, key, c)));
            Assert.Equal(VoucherStateEnum.ModifyState, v.VoucherState);

            Assert.True(v.EditCell(key, "gcCode", "G01"));
            Assert.True(v.ExcuteVoucherPortalButton("btnSaveVoucher"));
            // Single also proves that saving wrote exactly one row.
            DataRow saved = Query(Db, "select * from GC_AccountRegister").Rows.Cast<DataRow>().Single();
            Assert.Equal("G01", saved["gcCode"]);
            Assert.Equal(true, saved["bMainAccount"]);
            DataRow main = Query("UFSystem", "select * from GC_MainAccount").Rows.Cast<DataRow>().Single();
            // 11 is the iSysID given to account 001 in UA_Account by the constructor.
            Assert.Equal(new object[] { Host, "(default)", "001", 11 }, main.ItemArray);

            // 已有主账套：增加是普通增行，RowAdded 填登录的应用服务器（127.0.0.1 换成本机名）
            Assert.True(v.ExcuteVoucherPortalButton("btnAddVoucher"));
            string added = v.Businesses[0].CurrentPKValue;
            Assert.NotEqual(key, added);
            Assert.Equal(Host, Cell(v, added, "appServer"));
            Assert.Equal("False", Cell(v, added, "bMainAccount"));
        }

        [Fact]
        public void Add_FlagsExistingRowOfCurrentAccountAsMain()
        {
            Register("r1", "G01", "001", false);
            VoucherProxy v = Open();
            // An existing row for account 001 is flagged main instead of a new row being added.
            Assert.False(Answer(() => v.ExcuteVoucherPortalButton("btnAddVoucher"), Yes));
            Assert.Equal("True", Cell(v, "r1", "bMainAccount"));
            Assert.True(v.ExcuteVoucherPortalButton("btnSaveVoucher"));
            Assert.Equal(true, Query(Db, "select bMainAccount from GC_AccountRegister").Rows[0][0]);
        }

        [Fact]
        public void PickLists_OfferUnregisteredGcAccountsAndNonAdminOperators_AndFillTheRow()
        {
            Register("r1", "G01", "001", true);
            VoucherProxy v = Open();
            // The real form supplies the grid, so Pick drives the reference dialog as a user
            // would; using disposes the form at the end of the test.
            using var form = new UFIDA.U8.UAP.UI.Runtime.ReceiptForm(v, Entity);
            form.Show();
            DataGridView grid = form.Controls.OfType<DataGridView>().Single();
            Assert.True(v.ExcuteVoucherPortalButton("btnAddVoucher"));
            Application.DoEvents();
            string key = v.Businesses[0].CurrentPKValue;

            // Only 002 is offered: 001 is already registered and 003 has no gc start date.
            Assert.Equal(new[] { "002" }, Pick(grid, key, "account", "002"));
            Assert.Equal(new[] { "002", "账套002", "(default)" }, new[] { "account", "accountName", "nDatasource" }.Select(c => Cell(v, key, c)));
            // Only u1 is offered: admin is an administrator and u2 has nState 1.
            Assert.Equal(new[] { "u1" }, Pick(grid, key, "defaultOperator", "u1"));
            Assert.Equal("张三", Cell(v, key, "defaultOperatorName"));

            // CellChanged：清空账套号也清空名称与数据源
            Assert.True(v.EditCell(key, "account", ""));
            Assert.Equal("", Cell(v, key, "accountName") + Cell(v, key, "nDatasource"));
            // Opening the operator list without an account shows a message box, which Yes
            // dismisses; the text is checked through LastMessage.
            Answer(() => { v.OpenRefer(key, "defaultOperator"); return 0; }, Yes);
            Assert.Equal("请先选择账套", v.LastMessage);
        }

        [Fact]
        public void CellChecks_RefuseBadValues_MainRowKeepsServerAndAccount_BUsedStaysOnWhileTasksOpen()
        {
            Register("r1", "G01", "001", true);
            // A G01 task with status 0 counts as unprocessed, which is what keeps bUsed switched
            // on further down.
            Exec("UFSystem", "insert into GC_SynergismTaskLog (cPk, cStatus, bGCTask, bMainTask, iGride) values ('G01', '0', 1, 1, 0)");
            VoucherProxy v = Open();
            Assert.True(v.ExcuteVoucherPortalButton("btnAddVoucher"));
            string key = v.Businesses[0].CurrentPKValue;

            Assert.False(v.EditCell(key, "appServer", "LocalHost"));
            Assert.Equal(Host, Cell(v, key, "appServer"));
            // Each pair is a rejected account and part of its message: 999 does not exist, 001 is
            // already registered, 003 has no group control enabled.
            foreach (var bad in new[] { new[] { "999", "不存在" }, new[] { "001", "不能重复" }, new[] { "003", "没有启用集团管控" } })
            {
                Assert.False(v.EditCell(key, "account", bad[0]));
                Assert.Contains(bad[1], v.LastMessage);
            }
            Assert.True(v.EditCell(key, "account", "002"));
            Assert.Equal("账套002", Cell(v, key, "accountName"));
            Assert.False(v.EditCell(key, "defaultOperator", "admin"));
            Assert.Equal("不能使用系统管理员", v.LastMessage);
            Assert.False(v.EditCell(key, "defaultOperator", "u2"));
            Assert.True(v.EditCell(key, "defaultOperator", "u1"));
            Assert.Equal("张三", Cell(v, key, "defaultOperatorName"));

            // Account and appServer are locked on the main row r1, while the new row still accepts
            // an account.
            Assert.False(v.BeginEdit("r1", "account"));
            Assert.False(v.BeginEdit("r1", "appServer"));
            Assert.True(v.BeginEdit(key, "account"));
            Assert.False(v.EditCell("r1", "bUsed", "False"));
            Assert.Contains("未处理的协同任务", v.LastMessage);
            // Once the task has status -2 it no longer counts as unprocessed, so bUsed can be
            // switched off.
            Exec("UFSystem", "update GC_SynergismTaskLog set cStatus = '-2'");
            Assert.True(v.EditCell("r1", "bUsed", "False"));
        }

        [Fact]
        public void Delete_RefusesUsedOrganisationMainAccountAndOpenTasks_DeletesAFreeRow()
        {
            Register("a", "G01", "001", true);
            Register("b", "G02", "002", false);
            Register("c", "G03", "003", false);
            Register("d", "G04", "004", false);
            // G02 appears as a receiver in the vendor table, which makes organisation b count as
            // used.
            Exec(Db, "insert into GC_AccountVendorSub (U870_0016_E001_PK, gcReceive) values ('h', 'G02')");
            Exec("UFSystem", "insert into GC_SynergismTaskLog (cPk, cStatus, bGCTask, bMainTask, iGride) values ('G03', '-1', 1, 1, 0)");
            VoucherProxy v = Open();
            BusinessProxy root = v.Businesses.RootEntity;

            // With nothing checked, delete acts on the current row b. Checking d and a makes it
            // refuse for the main account; swapping a for c makes it refuse for c's task with
            // status -1.
            root.CurrentPKValue = "b";
            Assert.False(v.ExcuteVoucherPortalButton("btnDelVoucher"));
            Assert.Equal("组织组织G02已经被使用，不允许删除", v.LastMessage);
            root.SetChecked("d", true);
            root.SetChecked("a", true);
            Assert.False(v.ExcuteVoucherPortalButton("btnDelVoucher"));
            Assert.Equal("主账套不能直接删除，请先关闭主账套", v.LastMessage);
            root.SetChecked("a", false);
            root.SetChecked("c", true);
            Assert.False(v.ExcuteVoucherPortalButton("btnDelVoucher"));
            Assert.Contains("存在未处理的协同任务", v.LastMessage);
            // Three refusals leave all four rows in the database.
            Assert.Equal(4, Query(Db, "select * from GC_AccountRegister").Rows.Count);

            root.SetChecked("c", false);
            // With only d checked, the delete succeeds and d disappears from both the table and
            // the proxy rows.
            Assert.True(v.ExcuteVoucherPortalButton("btnDelVoucher"));
            Assert.Equal(new[] { "a", "b", "c" }, Query(Db, "select U870_0014_E001_PK from GC_AccountRegister order by 1").Rows.Cast<DataRow>().Select(r => (string)r[0]));
            Assert.Null(root.Rows["d"]);
        }

        [Fact]
        public void CloseMainAcc_ClearsMainFlagsAndMainAccount_AndResetsUploadTime()
        {
            Register("a", "G01", "001", true);
            Exec("UFSystem", $"insert into GC_MainAccount (nAppServer, nDataSource, nAccount, iSysID) values ('{Host}', '(default)', '001', 11)");
            VoucherProxy v = Open();
            // Yes answers the confirmation; LastMessage is shown if the close fails.
            Assert.True(Answer(() => v.ExcuteVoucherPortalButton("btnCloseMainacc"), Yes), v.LastMessage);
            Assert.Equal(false, Query(Db, "select bMainAccount from GC_AccountRegister").Rows[0][0]);
            Assert.Equal("False", Cell(v, "a", "bMainAccount"));
            Assert.Equal(0, Query("UFSystem", "select * from GC_MainAccount").Rows.Count);
            // Closing the main account writes 2024-01-01 00:00:00 as the upload date.
            Assert.Equal("2024-01-01 00:00:00", Query(Db, "select cValue from AccInformation where cName = 'U8_Org_UploadDate'").Rows[0][0]);
        }

        [Fact]
        public void GcRecordService_LooksUpInMainAccountDatabaseForLoginYear()
        {
            Register("a", "G01", "001", true);
            Register("b", "G02", "002", false);
            Exec(Db, @"insert into GC_AccountCustomer (U870_0015_E001_PK, gcStart) values ('h1', 'G01');
                insert into GC_AccountCustomerSub (U870_0015_E001_PK, gcStartCusCode, gcReceive, gcReceiveVendor) values ('h1', 'C001', 'G02', 'V009');
                insert into GC_AccountVendor (U870_0016_E001_PK, gcStart) values ('h2', 'G01');
                insert into GC_AccountVendorSub (U870_0016_E001_PK, vendorStart, gcReceive, customerReceive) values ('h2', 'V001', 'G02', 'C009')");
            var s = new GcRecordService(vb);
            // Without a GC_MainAccount row, every lookup fails with this message.
            Assert.Equal("请先设置主账套", Assert.Throws<Exception>(() => s.GetGcCode(Host, "(default)", "002")).Message);

            Exec("UFSystem", $"insert into GC_MainAccount (nAppServer, nDataSource, nAccount, iSysID) values ('{Host}', '(default)', '001', 11)");
            Assert.Equal("G02", s.GetGcCode(Host, "(default)", "002"));
            // An account with no register row yields an empty string, not an exception.
            Assert.Equal("", s.GetGcCode(Host, "(default)", "009"));
            Assert.Equal("002", s.GetGcInfo("G02").Tables[0].Rows.Cast<DataRow>().Single()["account"]);
            Assert.Equal("G01", s.GetMainGcInfo().Tables[0].Rows.Cast<DataRow>().Single()["gcCode"]);
            Assert.Equal("V009", s.GetGcCustomerInfo("G01").Tables[0].Rows.Cast<DataRow>().Single()["gcReceiveVendor"]);
            Assert.Equal("C009", s.GetGcVendorInfo("G01").Tables[0].Rows.Cast<DataRow>().Single()["customerReceive"]);
            Assert.Equal("C001", s.GetGcCustomerInfoByReceive("G02").Tables[0].Rows.Cast<DataRow>().Single()["gcStartCusCode"]);
            Assert.Equal("V001", s.GetGcVendorInfoByReceive("G02").Tables[0].Rows.Cast<DataRow>().Single()["vendorStart"]);

            // Moving the begin year to 2025 leaves no database for login year 2024, so the
            // main-account lookup throws.
            Exec("UFSystem", "update UA_AccountDatabase set iBeginYear = 2025");
            Assert.Contains("没有2024年的会计期间", Assert.Throws<Exception>(() => s.GetMainGcInfo()).Message);
        }
    }
}
