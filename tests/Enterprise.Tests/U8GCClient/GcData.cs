/*
 * Seeds one shared SQL Server fixture, once per test process, with organisation register rows,
 * customer/vendor mappings and a two-route table, then gives tests helpers to insert sale and
 * purchase orders, build voucher XML, log in and look up tasks. Init must run first in each test
 * class: reading the lazy value triggers Seed, and only then do the login settings and fixture
 * exist. Every database helper goes through Exec, which reads the fixture's connection string, so
 * Exec, ConnStr, SaleOrder and PurchaseOrder throw if called before Init. Order ids come from one
 * counter shared by all tests, so parallel tests never reuse a document number.
 */
using System;
using System.Data.SqlClient;
using System.Xml.Linq;
using peldavik.U8.GC.Entity;
using peldavik.U8.GC.Entity.Data;

namespace Enterprise.Tests.U8GCClient
{
    /// <summary>
    /// 协同测试数据（每个测试进程写一次）：账套 001（主组织 A）、002（组织 B）、003（未启用的组织 C）、005（未注册）；
    /// 客户 C01 -> B 的供应商 V01，客户 C03 -> C；B 的供应商 V01 -> A 的客户 C01。
    /// 路线 R1：17（A 方）-> 88（B 方）-> 0303（A 方）；路线 R2 已停用。每个测试用 NewId 取自己的单据号。
    /// </summary>
    public static class GcData
    {
        /// <summary>
        /// Counter behind NewId; Interlocked.Increment returns the new value, so the first id
        /// handed out is 101.
        /// </summary>
        static int lastId = 100;
        /// <summary>
        /// Lazy&lt;bool&gt; with the default thread-safe mode runs Seed at most once, even when
        /// several test classes call Init at the same time.
        /// </summary>
        static readonly Lazy<bool> seeded = new Lazy<bool>(Seed);
        static SqlServerFixture sql;
        /// <summary>
        /// Settings text returned by LoginSettings.Write in Seed; every Init writes it back to the
        /// environment variable.
        /// </summary>
        static string settings;
        /// <summary>
        /// The machine name is stored as the app server in GC_MainAccount and in every register
        /// row.
        /// </summary>
        public static readonly string Server = Environment.MachineName;

        /// <summary>每个测试类开始时调用：登录设置与 013 的主系统库重新指向本数据（别的测试类可能改过）。</summary>
        public static void Init()
        {
            TestEnv.Init();
            // Only reading Value matters here: it forces Seed to run, and the bool itself is
            // unused.
            var ok = seeded.Value;
            Environment.SetEnvironmentVariable("U8_LOGIN_SETTINGS", settings);
            Context.MainSysConnStr = null;
        }

        public static int NewId()
        {
            return System.Threading.Interlocked.Increment(ref lastId);
        }

        static bool Seed()
        {
            sql = new SqlServerFixture();
            // Only accounts 001, 002 and 005 get login entries; 003 exists only as a register row
            // below.
            settings = LoginSettings.Write(sql, "(default)@001/2024", "(default)@002/2024", "(default)@005/2024");
            // Marks account 001 on this machine's default data source as the main account.
            Exec("UFSystem", "insert into GC_MainAccount (nAppServer,nDataSource,nAccount) values (@s,'(default)','001')", "@s", Server);
            // Only 001 and 002 are mapped to account databases; 003 and 005 have no database
            // mapping.
            Exec("UFSystem", "insert into UA_AccountDatabase (cAcc_Id,iBeginYear,cDatabase) values ('001',2024,'UFDATA_001_2024'); insert into UA_AccountDatabase (cAcc_Id,iBeginYear,cDatabase) values ('002',2024,'UFDATA_002_2024')");
            Exec("UFSystem", "insert into GC_Route (cCode,cName,bEnable) values ('R1','集团购销',1); insert into GC_Route (cCode,cName,bEnable) values ('R2','停用路线',0)");
            // Each R1 detail names the previous card in cSourceCardNum, forming the chain 17 -> 88
            // -> 0303, and only card 88 has bOtherUnit = 1; R2 has a single detail.
            Exec("UFSystem", "insert into GC_Routedetail (cRouteCode,cCardNum,cSourceCardNum,bOtherUnit) values ('R1','17',null,0); insert into GC_Routedetail (cRouteCode,cCardNum,cSourceCardNum,bOtherUnit) values ('R1','88','17',1); " +
                "insert into GC_Routedetail (cRouteCode,cCardNum,cSourceCardNum,bOtherUnit) values ('R1','0303','88',0); insert into GC_Routedetail (cRouteCode,cCardNum,cSourceCardNum,bOtherUnit) values ('R2','17',null,0)");
            // One parameter fills the primary key, code and name, so each register row is known by
            // a single letter.
            string reg = "insert into GC_AccountRegister (U870_0014_E001_PK,gcCode,gcName,appServer,nDatasource,account,bUsed,bMainAccount) values (@pk,@pk,@pk,@s,'(default)',@acc,@used,@main)";
            Exec("UFDATA_001_2024", reg, "@pk", "A", "@s", Server, "@acc", "001", "@used", true, "@main", true);
            Exec("UFDATA_001_2024", reg, "@pk", "B", "@s", Server, "@acc", "002", "@used", true, "@main", false);
            // Organisation C is registered with bUsed = false and bMainAccount = false.
            Exec("UFDATA_001_2024", reg, "@pk", "C", "@s", Server, "@acc", "003", "@used", false, "@main", false);
            Exec("UFDATA_001_2024", "insert into GC_AccountCustomer (U870_0015_E001_PK,gcStart) values ('CA','A'); " +
                "insert into GC_AccountCustomerSub (U870_0015_E001_PK,gcStartCusCode,gcReceive,gcReceiveVendor) values ('CA','C01','B','V01'); " +
                "insert into GC_AccountCustomerSub (U870_0015_E001_PK,gcStartCusCode,gcReceive,gcReceiveVendor) values ('CA','C03','C','V03'); " +
                "insert into GC_AccountVendor (U870_0016_E001_PK,gcStart) values ('VB','B'); " +
                "insert into GC_AccountVendorSub (U870_0016_E001_PK,vendorStart,gcReceive,customerReceive) values ('VB','V01','A','C01')");
            return true;
        }

        /// <summary>在账套 001（或给定的库）写一张销售订单（一行表体）。</summary>
        public static int SaleOrder(string customer, string route = "R1", string db = "UFDATA_001_2024")
        {
            // Header and its single detail share the id as key, and the code is "SO" plus the id,
            // e.g. id 101 gives SO101 with item I01 quantity 5.
            int id = NewId();
            Exec(db, "insert into SaleOrder (id,ccode,ddate,ccuscode,cGCRouteCode) values (@id,@code,getdate(),@cus,@route); insert into SaleOrderDetail (autoid,id,cinvcode,iquantity) values (@id,@id,'I01',5)",
                "@id", id, "@code", "SO" + id, "@cus", customer, "@route", route);
            return id;
        }

        /// <summary>在账套 002 写一张采购订单，表体的 GCSourceId 指向源销售订单。</summary>
        public static int PurchaseOrder(int? sourceId)
        {
            int id = NewId();
            // A null sourceId becomes DBNull so GCSourceId is stored as SQL NULL; the cast to
            // object lets ?? compare the boxed nullable against null.
            Exec("UFDATA_002_2024", "insert into PurchaseOrder (poid,ccode,dpodate,cvencode,cGCRouteCode) values (@id,@code,getdate(),'V01','R1'); insert into PurchaseOrderDetail (id,poid,cinvcode,iquantity,GCSourceId) values (@id,@id,'I01',5,@src)",
                "@id", id, "@code", "PO" + id, "@src", (object)sourceId ?? DBNull.Value);
            return id;
        }

        public static string Info(string route, string card, int id)
        {
            // Info("R1", "17", 101) yields a voucher element whose children are gcroutecode R1,
            // cardnumber 17 and voucherid 101.
            return new XElement("voucher", new XElement("gcroutecode", route), new XElement("cardnumber", card), new XElement("voucherid", id)).ToString();
        }

        public static U8Login.clsLogin Login(string account)
        {
            var net = new UFSoft.U8.Framework.Login.UI.clsLogin();
            // A failed framework login throws with the login's ErrDescript text, so tests see why
            // the login was refused.
            if (!net.login("GC", "demo", "", "127.0.0.1", "2024-06-01", account, "zh-CN", false)) throw new Exception(net.ErrDescript);
            U8Login.clsLogin login = new U8Login.clsLogin();
            // The COM-style login object is built from the token of the successful framework
            // login.
            login.ConstructLoginEx(net.userToken, null);
            return login;
        }

        /// <summary>账套的协同任务（按单据类型与单据 ID）。</summary>
        public static GCTask Task(string account, string card, int id)
        {
            // The account is prefixed with "(default)@" to match the data-source form used in the
            // login settings.
            return TaskData.GetTask($"(default)@{account}", null, card, id);
        }

        public static string ConnStr(string db)
        {
            return sql.ConnectionString(db);
        }

        /// <summary>执行 SQL；nameValues 为参数名与值交替排列。</summary>
        public static void Exec(string db, string sql, params object[] nameValues)
        {
            using (var conn = new SqlConnection(ConnStr(db)))
            {
                conn.Open();
                var cmd = new SqlCommand(sql, conn);
                // Arguments are read in name/value pairs; a trailing unpaired item is ignored
                // because the loop needs i + 1 to be in range.
                for (int i = 0; i + 1 < nameValues.Length; i += 2) cmd.Parameters.AddWithValue((string)nameValues[i], nameValues[i + 1]);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
