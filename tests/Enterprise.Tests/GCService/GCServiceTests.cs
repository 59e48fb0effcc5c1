/*
 * Exercises the collaboration service in process against the SQL database seeded by GcData. One
 * test schedules GCJob through Quartz and reads its NLog output until the run stops at the licence
 * check. The other tests skip the job: they build a TaskContext by hand and call task, mapping and
 * ADODom methods directly. The static constructor adds route R3, a demo user, and that user as
 * organisation B's default operator. The instance constructor calls GcData.Init again before each
 * test.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Xml.Linq;
using Enterprise.Tests.U8GCClient;
using NLog;
using NLog.Targets;
using peldavik.U8.GC.Entity;
using peldavik.U8.GC.Entity.Data;
using peldavik.U8.GC.Service;
using peldavik.U8.GC.Service.Biz;
using peldavik.U8.GC.Service.Core;
using peldavik.U8.GC.Service.Trans;
using Quartz;
using Quartz.Impl;
using U8GCClient;
using Xunit;

namespace Enterprise.Tests.GCService
{
    /// <summary>
    /// 014 协同服务：GCJob 经 Quartz 触发止于 GC 许可检查；许可检查之后的代码由测试自建的 TaskContext 直接调用。
    /// 数据见 U8GCClient 的 GcData；另加路线 R3：88 -> 17，同在账套 001。
    /// </summary>
    public class GCServiceTests
    {
        const string Db = "UFDATA_001_2024";
        /// <summary>
        /// Login of account 001, created once in the static constructor and passed to
        /// GCTaskClient.Register and GroupData.GetGroup.
        /// </summary>
        static readonly U8Login.clsLogin A;

        static GCServiceTests()
        {
            GcData.Init();
            A = GcData.Login("001");
            // In route R3, card 88 has no source and card 17 takes 88 as its source; the Execute
            // test builds its purchase order and sale order on this route. User 'demo' gives the
            // default operator a name to resolve.
            GcData.Exec("UFSystem", "insert into GC_Route (cCode,cName,bEnable) values ('R3','采购转销售',1); " +
                "insert into GC_Routedetail (cRouteCode,cCardNum,cSourceCardNum,bOtherUnit) values ('R3','88',null,0); " +
                "insert into GC_Routedetail (cRouteCode,cCardNum,cSourceCardNum,bOtherUnit) values ('R3','17','88',0); " +
                "insert into UA_User (cUser_Id,cUser_Name) values ('demo',N'演示用户')");
            // Makes 'demo' the default operator of organisation B, which is why the GCMapping test
            // expects the maker 演示用户 on the mapped head.
            GcData.Exec(Db, "update GC_AccountRegister set defaultOperator = 'demo' where gcCode = 'B'");
        }

        /// <summary>
        /// xUnit creates a new instance for every test, so GcData.Init runs before each one.
        /// </summary>
        public GCServiceTests()
        {
            GcData.Init();
        }

        /// <summary>测试自建的服务上下文（登录账套 001）；Rebuild 会注销它的登录，所以每次新建。</summary>
        static TaskContext Context()
        {
            var login = GcData.Login("001");
            // GetUninitializedObject runs no constructor, so only VBLogin and the global
            // connection set below are filled in; every other member of the context keeps its
            // default value.
            var ctx = (TaskContext)FormatterServices.GetUninitializedObject(typeof(TaskContext));
            typeof(TaskContext).GetProperty("VBLogin").SetValue(ctx, login);
            // 与 TaskContext.Init 一样设置 013 的全局连接
            peldavik.U8.GC.Entity.Context.Init(login.UFDataConnstringForNet, GcData.ConnStr("UFSystem"), login.UfDbName);
            return ctx;
        }

        /// <summary>
        /// Reads the row again by autoId, so the assertions see what was written to the database
        /// rather than the in-memory object.
        /// </summary>
        static GCTask Reload(GCTask task) => TaskData.GetTask(task.autoId);

        [Fact]
        public void GCJob_RunsBothTasksInOrder_BothStopAtLicenceCheck()
        {
            // The layout keeps only the message text, so the StartsWith and EndsWith checks below
            // match the logged text exactly; ConfigureForTargetLogging replaces the global NLog
            // setup at Info level.
            var memory = new MemoryTarget { Layout = "${message}" };
            NLog.Config.SimpleConfigurator.ConfigureForTargetLogging(memory, LogLevel.Info);
            // A unique instance name stops StdSchedulerFactory from handing back a scheduler of
            // the same name already registered in this process.
            var props = new NameValueCollection { ["quartz.scheduler.instanceName"] = "gc-" + Guid.NewGuid().ToString("N") };
            IScheduler scheduler = new StdSchedulerFactory(props).GetScheduler().Result;
            // The job receives the UFSystem connection string as its job data, and the trigger
            // fires once, immediately.
            scheduler.ScheduleJob(JobBuilder.Create<GCJob>().UsingJobData("ConnectionString", GcData.ConnStr("UFSystem")).Build(),
                TriggerBuilder.Create().StartNow().Build()).Wait();
            scheduler.Start().Wait();
            string[] logs = new string[0];
            try
            {
                // Polls every 100 ms for up to 300 rounds (about 30 s) until a message ending in
                // 同步中止。 appears; the logs are copied under a lock so each round reads a snapshot
                // while the job thread may still be logging.
                for (int i = 0; i < 300 && !logs.Any(l => l.EndsWith("同步中止。")); i++)
                {
                    Thread.Sleep(100);
                    lock (memory.Logs) logs = memory.Logs.ToArray();
                }
            }
            finally
            {
                // Shutdown(true) waits for the running job to finish, and sits in finally so the
                // scheduler stops even if polling throws.
                scheduler.Shutdown(true).Wait();
            }
            // If the status-sync message never appears, update is -1 and the ordering assertion
            // fails; it passes only when the transfer task finished before status sync started.
            int trans = Array.FindIndex(logs, l => l.StartsWith("任务已完成：") && l.EndsWith("协同中止。"));
            int update = Array.FindIndex(logs, l => l.StartsWith("开始执行单据状态同步"));
            Assert.True(trans >= 0 && trans < update, string.Join("\n", logs));
            // Exactly two licence failures are expected, one for each task the job runs.
            Assert.Equal(2, logs.Count(l => l.StartsWith("初始化服务环境错误：") && l.Contains("GC加密检查失败：子系统[GC]没有有效的产品许可")));
        }

        [Fact]
        public void AutoUpdate_FollowsApproval_AbortsOnRouteOrGroupProblems_WithoutCountingErrors()
        {
            var ctx = Context();
            int so = GcData.SaleOrder("C01");
            string msg;
            // Registers sale order so on route R1 as card 17; GcData.Task then loads the task row
            // that registration created.
            Assert.True(new GCTaskClient().Register(A, GcData.Info("R1", "17", so), out msg), msg);
            GCTask task = GcData.Task("001", "17", so);

            // AutoUpdate returns true in every case of this test; the status it reached is checked
            // on a reloaded copy.
            Assert.True(task.AutoUpdate(ctx));
            Assert.Equal("-1", Reload(task).cStatus);      // 未终审：保持等待终审
            GcData.Exec(Db, "update SaleOrder set dverifydate = getdate() where id = @id", "@id", so);
            Assert.True(task.AutoUpdate(ctx));
            Assert.Equal("0", Reload(task).cStatus);       // 已终审：等待协同
            GcData.Exec(Db, "update SaleOrder set dverifydate = null where id = @id", "@id", so);
            Assert.True(task.AutoUpdate(ctx));
            Assert.Equal("-1", Reload(task).cStatus);      // 弃审：回到等待终审

            // 路线未定义、路线停用、组织不存在、单据路线已修改：中止，不计错误次数
            foreach (var change in new Action<GCTask>[] { t => t.cLineNo = "RX", t => t.cLineNo = "R2", t => t.cPk = "Z",
                t => GcData.Exec(Db, "update SaleOrder set cGCRouteCode = 'R9' where id = @id", "@id", so) })
            {
                // Each round starts from a freshly loaded task reset to -1, so each change is
                // judged from the waiting-for-approval state; the last change edits the sale
                // order's route in the database instead of the task.
                task = Reload(task);
                task.cStatus = "-1";
                change(task);
                Assert.True(task.AutoUpdate(ctx));
                // Both values are read from the in-memory task: status -2 with iErrorCounts still
                // null.
                Assert.Equal(("-2", null), (task.cStatus, task.iErrorCounts));
            }
        }

        [Fact]
        public void Execute_ExistingTargetCompletes_MissingRouteFailsAndCountsError()
        {
            int po = GcData.NewId(), so = GcData.SaleOrder("C01", "R3");
            // One purchase-order head on route R3 with one detail line; the same new id is used
            // for poid and for the detail id.
            GcData.Exec(Db, "insert into PurchaseOrder (poid,ccode,dpodate,cvencode,cGCRouteCode) values (@id,'PO',getdate(),'V01','R3'); " +
                "insert into PurchaseOrderDetail (id,poid,cinvcode,iquantity) values (@id,@id,'I01',5)", "@id", po);
            // The main task is the purchase order (card 88) waiting with status 0; the child below
            // is the sale order (card 17) at grade 1 with status 1, linked by fatherId and
            // cSourceId, so its target already exists.
            var main = new GCTask { bMainTask = true, cAccId = "(default)@001", cDatabaseName = Db, cPk = "A", cLineNo = "R3", cStatus = "0", cVoucherId = po, cVoucherType = "88", cVoucherNo = "PO" };
            string msg;
            Assert.True(main.Add(out msg), msg);
            var child = new GCTask { fatherId = main.autoId, cSourceId = po, cAccId = "(default)@001", cDatabaseName = Db, cPk = "A", cLineNo = "R3", cStatus = "1", cVoucherId = so, cVoucherType = "17", iGride = 1 };
            Assert.True(child.Add(out msg), msg);

            Assert.True(main.Execute(Context()));
            Assert.Equal(("1", "单据已协同"), (Reload(main).cStatus, Reload(main).cErrorDesc));

            // With an undefined route, each failed Execute adds one to the error count: two calls
            // give count 2, status 2 and the route message.
            main.cLineNo = "RX";
            Assert.False(main.Execute(Context()));
            Assert.False(main.Execute(Context()));
            Assert.Equal(("2", 2, "协同路线[RX]未定义。"), (main.cStatus, main.iErrorCounts, main.cErrorDesc));
        }

        /// <summary>
        /// Returns the i-th element named row in any namespace, which matches the z:row elements of
        /// the rowset XML.
        /// </summary>
        static XElement Row(string xml, int i) => XDocument.Parse(xml).Descendants().Where(e => e.Name.LocalName == "row").ElementAt(i);

        [Fact]
        public void ADODom_SetData_NewColumn_AllRows_IfNull_AndToStringUnhides()
        {
            // A rowset with one string column a, marked hidden, and two rows: the first has a='x'
            // and the second has no attributes.
            const string xml = "<xml xmlns:s='uuid:BDC6E3F0-6DA3-11d1-A2A3-00AA00C14882' xmlns:dt='uuid:C2F41010-65B3-11d1-A29F-00AA00C14882' xmlns:rs='urn:schemas-microsoft-com:rowset' xmlns:z='#RowsetSchema'>" +
                "<s:Schema id='RowsetSchema'><s:ElementType name='row' content='eltOnly'><s:AttributeType name='a' rs:number='1' rs:hidden='true'><s:datatype dt:type='string'/></s:AttributeType><s:extends type='rs:rowbase'/></s:ElementType></s:Schema>" +
                "<rs:data><z:row a='x'/><z:row/></rs:data></xml>";
            var dom = new ADODom(xml);
            // Index -1 writes b=7 on every row and adds column b; the assertion at the end shows
            // it is typed int.
            dom.SetData("b", 7, -1);
            // Row 0 already has a='x' and keeps it; row 1 has no a and gets 'y'. The following
            // calls for c and for A at index 5 leave no trace: the result still has only columns a
            // and b.
            dom.SetDataIfNull("a", "y", 0);
            dom.SetDataIfNull("a", "y", 1);
            dom.SetDataIfNull("c", "z", 0);
            dom.SetData("A", "w", 5);
            // ToString output is parsed back, and the hidden marker on column a is no longer
            // present.
            string result = dom.ToString();
            Assert.Equal(("x", "7", "y", "7"), ((string)Row(result, 0).Attribute("a"), (string)Row(result, 0).Attribute("b"), (string)Row(result, 1).Attribute("a"), (string)Row(result, 1).Attribute("b")));
            var cols = XDocument.Parse(result).Descendants().Where(e => e.Name.LocalName == "AttributeType").ToList();
            Assert.Equal(new[] { "a", "b" }, cols.Select(c => (string)c.Attribute("name")));
            Assert.Equal("int", cols[1].Elements().Single().Attributes().Single(t => t.Name.LocalName == "type").Value);
            Assert.DoesNotContain("hidden", result);
        }

        [Fact]
        public void GCMapping_FillsTraderRouteMakerAndSourceIds_FactoryMatchesCaseInsensitively()
        {
            string conn = GcData.ConnStr(Db);
            int so = GcData.SaleOrder("C01");
            // GCSourceId 0 on the detail means there is no upstream source, so the mapping falls
            // back to the sale order's own ids.
            GcData.Exec(Db, "update SaleOrderDetail set GCSourceId = 0 where id = @id", "@id", so);
            VoucherInfo source = VoucherData.GetVoucherInfo("17", conn), target = VoucherData.GetVoucherInfo("24", conn);
            // The first call returns the voucher object with the flag true; the second returns the
            // XML strings, with the head at index 0 and the body at index 1.
            var voucher = VoucherData.GetVoucherData(source, so, true, conn);
            var doms = VoucherData.GetVoucherData(source, so, conn).ToList();
            var group = GroupData.GetGroup(A, "B");
            string msg;
            // GCMapping writes into the strings held in doms, which is where the assertions below
            // read the trader, route and maker.
            Assert.True(VoucherMapping.GCMapping(group, "R1", source, voucher, new Trader { Code = "V01" }, target, doms, out msg), msg);
            XElement head = Row(doms[0], 0), body = Row(doms[1], 0);
            Assert.Equal(("V01", "R1", "演示用户"), ((string)head.Attribute(target.TraderField), (string)head.Attribute("cGCRouteCode"), (string)head.Attribute("cmaker")));
            // 无上游来源：来源 ID 取源单据 ID，来源行 ID 取源单据的表体行 ID
            Assert.Equal((so.ToString(), so.ToString(), "17", so.ToString(), so.ToString()), ((string)body.Attribute("GCSourceId"), (string)body.Attribute("GCUpId"),
                (string)body.Attribute("GCupCardNum"), (string)body.Attribute("GCSourceIds"), (string)body.Attribute("GCUpIds")));

            // The key 24to01 resolves to VoucherCO_24To01 despite the different case, 17 resolves
            // to SalesOrderVoucher, and 17To88 yields null.
            Assert.IsType<VoucherCO_24To01>(VoucherCOFactory.GetVoucherCO("24to01"));
            Assert.IsType<SalesOrderVoucher>(VoucherCOFactory.GetVoucherCO("17"));
            Assert.Null(VoucherCOFactory.GetVoucherCO("17To88"));
        }
    }
}
