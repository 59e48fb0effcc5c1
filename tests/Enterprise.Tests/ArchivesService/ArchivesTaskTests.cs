/*
 * Runs the archive synchronisation job end to end against real databases. A shared fixture seeds a
 * system database and two account databases and registers the job in an in-process Quartz
 * scheduler. Each test then queues pending rows in GC_ArchivesTaskLog, fires the job once and
 * blocks until it finishes. Each queued row names a table, a code, an operation type and a prior
 * error count. The fixture hears completion through its own IJobListener, which releases a
 * semaphore that Run waits on. After the run, tests read each task's status string and the target
 * database contents; the fixture and its data are shared by all tests in the class.
 */
using System;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.Threading;
using peldavik.U8.GC.ArchivesService;
using Quartz;
using Quartz.Impl;
using Xunit;

namespace Enterprise.Tests.ArchivesService
{
    /// <summary>
    /// 账套 001（组织 A，主账套，来源）与 002（组织 B，目标）；ArchivesTask 由测试里的 Quartz 调度器触发。
    /// </summary>
    public sealed class ArchivesFixture : IDisposable, IJobListener
    {
        /// <summary>
        /// Used by the tests for seeding and querying; it is disposed only after the scheduler has
        /// shut down, so a running job never outlives its databases.
        /// </summary>
        public readonly SqlServerFixture Sql;
        /// <summary>
        /// Login settings written for both account sets of the same year, so one job run can reach
        /// both the source and the target.
        /// </summary>
        public readonly string Settings;
        readonly IScheduler scheduler;
        /// <summary>
        /// Starts at zero, so Run blocks until JobWasExecuted releases one count after a job run.
        /// </summary>
        readonly SemaphoreSlim done = new SemaphoreSlim(0);

        public ArchivesFixture()
        {
            TestEnv.Init();
            Sql = new SqlServerFixture();
            Settings = LoginSettings.Write(Sql, "(default)@001/2024", "(default)@002/2024");
            // Marks 001 as the main account and maps both accounts to their yearly databases;
            // these database names are the Src and Dst constants the tests use.
            Sql.Execute("UFSystem", "insert into GC_MainAccount (nAppServer,nDataSource,nAccount) values ('127.0.0.1','(default)','001'); " +
                "insert into UA_AccountDatabase (cAcc_Id,iBeginYear,cDatabase) values ('001',2024,'UFDATA_001_2024'); insert into UA_AccountDatabase (cAcc_Id,iBeginYear,cDatabase) values ('002',2024,'UFDATA_002_2024')");
            // Registers organisation A (account 001, main) and organisation B (account 002) in the
            // source database. Tasks queued with pk A and target B resolve through these rows,
            // while the test that uses pk Z expects a 'cannot get main account' failure.
            Sql.Execute("UFDATA_001_2024", "insert into GC_AccountRegister (U870_0014_E001_PK,gcCode,gcName,appServer,nDatasource,account,bUsed,bMainAccount) values ('A','A','A','127.0.0.1','(default)','001',1,1); " +
                "insert into GC_AccountRegister (U870_0014_E001_PK,gcCode,gcName,appServer,nDatasource,account,bUsed,bMainAccount) values ('B','B','B','127.0.0.1','(default)','002',1,0)");
            // Each entry is table:display name, split on the colon. Only these tables are flagged
            // as collaborating, so Person, which is absent, is expected to be left pending and
            // untouched.
            foreach (var t in new[] { "Department:部门", "hr_ct000:人事代码", "fitem:项目", "tradeclass:分类", "foreigncurrency:币种", "customerrank:客户级别", "Inventory:存货", "Customer:客户", "SA_InvUPrice:存货价格", "hr_hi_person:人员" })
                Sql.Execute("UFDATA_001_2024", $"insert into GC_ArchivesCooperate (cTableName,cCNTableName,bCooperate) values ('{t.Split(':')[0]}','{t.Split(':')[1]}',1)");
            // A thread pool of one serialises job runs, so each trigger leads to its own
            // completion callback and its own semaphore release.
            scheduler = new StdSchedulerFactory(new NameValueCollection { { "quartz.scheduler.instanceName", "ArchivesService" }, { "quartz.threadPool.threadCount", "1" } }).GetScheduler().Result;
            scheduler.ListenerManager.AddJobListener(this);
            // Stored durably with no trigger, so the job stays registered and runs only when Run
            // fires it; the true argument replaces any job already stored under the same key. The
            // system database connection string reaches the job as job data.
            scheduler.AddJob(JobBuilder.Create<ArchivesTask>().WithIdentity("ArchivesTask").UsingJobData("ConnectionString", Sql.ConnectionString("UFSystem")).StoreDurably().Build(), true).Wait();
            scheduler.Start().Wait();
        }

        /// <summary>触发一次 ArchivesTask，等它执行完。</summary>
        public void Run()
        {
            // Set on every call, right before the trigger, so the process-wide value in force
            // during the run is this fixture's settings.
            Environment.SetEnvironmentVariable("U8_LOGIN_SETTINGS", Settings);
            scheduler.TriggerJob(new JobKey("ArchivesTask")).Wait();
            // Each call consumes one release; the 120000 ms timeout turns a stuck or lost run into
            // a failed assertion instead of a hung test.
            Assert.True(done.Wait(120000), "ArchivesTask 未执行完");
        }

        /// <summary>
        /// Quartz identifies listeners by this name.
        /// </summary>
        public string Name => "ArchivesService";
        public System.Threading.Tasks.Task JobToBeExecuted(IJobExecutionContext context, CancellationToken cancellationToken = default) => System.Threading.Tasks.Task.CompletedTask;
        public System.Threading.Tasks.Task JobExecutionVetoed(IJobExecutionContext context, CancellationToken cancellationToken = default) => System.Threading.Tasks.Task.CompletedTask;
        /// <summary>
        /// Quartz calls this after an execution even when the job threw (jobException is then set),
        /// so a failing job still unblocks Run.
        /// </summary>
        public System.Threading.Tasks.Task JobWasExecuted(IJobExecutionContext context, JobExecutionException jobException, CancellationToken cancellationToken = default)
        {
            done.Release();
            return System.Threading.Tasks.Task.CompletedTask;
        }

        public void Dispose()
        {
            // Shutdown(true) waits for a running job to finish before the SQL fixture is disposed.
            scheduler.Shutdown(true).Wait();
            Sql.Dispose();
        }
    }

    /// <summary>
    /// Tests share one fixture and one set of databases, so each test uses its own codes (D1, D5,
    /// D9 and so on) to keep its rows and task-log entries apart.
    /// </summary>
    public class ArchivesTaskTests : IClassFixture<ArchivesFixture>
    {
        const string Src = "UFDATA_001_2024", Dst = "UFDATA_002_2024";
        readonly ArchivesFixture f;

        public ArchivesTaskTests(ArchivesFixture f)
        {
            this.f = f;
        }

        void Exec(string db, string sql, params object[] nameValues)
        {
            using (var conn = new SqlConnection(f.Sql.ConnectionString(db)))
            {
                conn.Open();
                var cmd = new SqlCommand(sql, conn);
                for (int i = 0; i + 1 < nameValues.Length; i += 2) cmd.Parameters.AddWithValue((string)nameValues[i], nameValues[i + 1]);
                cmd.ExecuteNonQuery();
            }
        }

        object Scalar(string db, string sql)
        {
            using (var conn = new SqlConnection(f.Sql.ConnectionString(db)))
            {
                conn.Open();
                return new SqlCommand(sql, conn).ExecuteScalar();
            }
        }

        /// <summary>
        /// Queues one pending task (cStatus '0') from pk (A by default) to target B, account 002,
        /// with a fixed land date. The expected messages show op 1 as add, 2 as modify and 3 as
        /// delete; errors seeds the prior failure count.
        /// </summary>
        void Task(string table, string idField, string code, string op, string pk = "A", int errors = 0)
        {
            Exec("UFSystem", "insert into GC_ArchivesTaskLog (cPk,cTargetPk,cDatabaseName,cTargetDatabaseName,cTargetAccId,cTableName,cCodeID,cIDFieldName,cOperativeType,dLandDate,cStatus,iErrorCounts) " +
                "values (@pk,'B',@src,@dst,'002',@t,@code,@id,@op,'2024-06-01','0',@err)", "@pk", pk, "@src", Src, "@dst", Dst, "@t", table, "@code", code, "@id", idField, "@op", op, "@err", errors);
        }

        /// <summary>任务的 状态|失败次数|说明。</summary>
        string Status(string table, string code)
        {
            // Builds 'status|count|description', with a null description read as empty. Example: a
            // clean success gives '1|0|' followed by the completion message.
            return (string)Scalar("UFSystem", $"select cStatus || '|' || iErrorCounts || '|' || ifnull(cErrorDesc,'') from GC_ArchivesTaskLog where cTableName='{table}' and cCodeID='{code}'");
        }

        [Fact]
        public void Adds_and_modifies_through_the_archive_service_and_the_table_helpers()
        {
            // Small distinct byte arrays let the picture rows be checked byte for byte after the
            // run.
            byte[] pic1 = { 1, 2, 3 }, pic2 = { 4, 5 };
            Exec(Src, "insert into Department values ('D1','研发部'); insert into Department values ('D2','新名'); insert into fitem values ('F1','项目一'); insert into tradeclass values ('T1','新分类'); " +
                "insert into foreigncurrency values ('USD','美元'); insert into customerrank values ('R1','一级'); insert into hr_ct000 values ('H1','新代码'); " +
                "insert into Inventory values ('I1','螺丝',12.5,'2024-03-05',1); insert into Customer values ('C1','新客户','2024-01-02'); " +
                "insert into SA_InvUPrice values ('I1','2024-01-01',10); insert into SA_InvUPrice values ('I1','2024-04-01',11); " +
                "insert into hr_hi_person values ('P1','张三','D1','1990-05-06'); insert into hr_hi_jobinfo values ('P1','J1','2020-01-01'); insert into hr_hi_jobinfo values ('P1','J2','2022-01-01'); " +
                "insert into HR_HI_BankAccount values ('P1','工行','6222'); insert into HR_TM_PersonDutyClass values ('P1','早班','2024-01-01'); insert into Person values ('P1','张三','D1'); insert into UserHrPersonContro values ('P1','demo')");
            Exec(Src, "insert into Inventory_Pic values ('I1',1,@a); insert into Inventory_Pic values ('I1',2,@b); insert into Customer_Pic values ('C1',1,@a); insert into hr_hi_personpic values ('P1',@b)", "@a", pic1, "@b", pic2);
            // Target rows that modify tasks must overwrite: D2, T1, H1 and C1 hold old names, C1
            // already has picture 9, and I1 has an older price 9.
            Exec(Dst, "insert into Department values ('D2','旧名'); insert into tradeclass values ('T1','旧分类'); insert into hr_ct000 values ('H1','旧代码'); insert into Customer values ('C1','旧客户',null); insert into Customer_Pic values ('C1',9,@a); insert into SA_InvUPrice values ('I1','2023-01-01',9)", "@a", pic2);
            // D1 is an add (no target row) and D2 a modify (target row with an old name); both run
            // under the same table.
            Task("Department", "cDepCode", "D1", "1"); Task("Department", "cDepCode", "D2", "2");
            Task("fitem", "cItem_Class", "F1", "1"); Task("tradeclass", "cTCCode", "T1", "2"); Task("foreigncurrency", "cExch_Code", "USD", "1");
            Task("customerrank", "cCRCode", "R1", "1"); Task("hr_ct000", "cCode", "H1", "2"); Task("Inventory", "cInvCode", "I1", "1");
            Task("Customer", "cCusCode", "C1", "2"); Task("SA_InvUPrice", "cInvCode", "I1", "1"); Task("hr_hi_person", "cPsn_Num", "P1", "1");

            f.Run();

            // The add message shows the table's display name, the table name, the operation in
            // brackets, the code and the target database@account.
            Assert.Equal("1|0|[部门]档案[Department]完成[新增][D1]协同：目标=UFDATA_002_2024@002", Status("Department", "D1"));
            Assert.Equal("1|0|[客户]档案[Customer]完成[修改][C1]协同：目标=UFDATA_002_2024@002", Status("Customer", "C1"));
            foreach (var t in new[] { "Department:D2", "fitem:F1", "tradeclass:T1", "foreigncurrency:USD", "customerrank:R1", "hr_ct000:H1", "Inventory:I1", "SA_InvUPrice:I1", "hr_hi_person:P1" })
                Assert.StartsWith("1|0|", Status(t.Split(':')[0], t.Split(':')[1]));
            Assert.Equal("研发部|新名|项目一|新分类|美元|一级|新代码", Scalar(Dst, "select (select cDepName from Department where cDepCode='D1') || '|' || (select cDepName from Department where cDepCode='D2') || '|' || (select cItem_Name from fitem) || '|' || " +
                "(select cTCName from tradeclass) || '|' || (select cExch_Name from foreigncurrency) || '|' || (select cCRName from customerrank) || '|' || (select cName from hr_ct000)"));
            // Expects every copied inventory field and both pictures (count 2) to arrive in the
            // target.
            Assert.Equal("螺丝|12.5|1|2", Scalar(Dst, "select cInvName || '|' || iInvRCost || '|' || bSale || '|' || (select count(*) from Inventory_Pic where cInvCode='I1') from Inventory"));
            Assert.Equal(new DateTime(2024, 3, 5), Scalar(Dst, "select dSDate from Inventory"));
            // Picture 2 came from pic2, so matching it proves the bytes were copied per row
            // number, not just the row count.
            Assert.Equal(pic2, Scalar(Dst, "select Picture from Inventory_Pic where iNo=2"));
            // Only picture number 1 is left, so the target's own picture 9 is expected to be
            // replaced, not merged.
            Assert.Equal("新客户|1", Scalar(Dst, "select cCusName || '|' || (select group_concat(iNo) from Customer_Pic) from Customer"));
            // Expects exactly the source prices 10 and 11; the target's older price 9 is gone, so
            // an added price list replaces that item's rows.
            Assert.Equal("10.0,11.0", Scalar(Dst, "select group_concat(iInvNowCost) from (select iInvNowCost from SA_InvUPrice order by iInvNowCost)"));
            // A person add is expected to bring job history (2 rows), picture, bank account, duty
            // class, Person and user-control rows along with the person.
            Assert.Equal("张三|2|1|1|1|1|1", Scalar(Dst, "select cPsn_Name || '|' || (select count(*) from hr_hi_jobinfo) || '|' || (select count(*) from hr_hi_personpic) || '|' || (select count(*) from HR_HI_BankAccount) || '|' || " +
                "(select count(*) from HR_TM_PersonDutyClass) || '|' || (select count(*) from Person) || (select '|' || count(*) from UserHrPersonContro) from hr_hi_person"));
        }

        [Fact]
        public void Deletes_generic_rows_through_the_service_persons_through_TransHrPerson_and_the_helper_tables_directly()
        {
            // These rows exist only in the target, so the deletes must work without any source
            // row.
            Exec(Dst, "insert into Department values ('D9','撤销部'); insert into fitem values ('F9','旧项目'); insert into hr_hi_person values ('P9','李四',null,null)");
            Task("Department", "cDepCode", "D9", "3"); Task("fitem", "cItem_Class", "F9", "3"); Task("hr_hi_person", "cPsn_Num", "P9", "3");

            f.Run();

            Assert.Equal("1|0|[部门]档案[Department]完成[删除][D9]协同：目标=UFDATA_002_2024@002", Status("Department", "D9"));
            Assert.StartsWith("1|0|", Status("fitem", "F9"));
            Assert.StartsWith("1|0|", Status("hr_hi_person", "P9"));
            Assert.Equal(0, Scalar(Dst, "select count(*) from Department where cDepCode='D9'"));
            // fitem and the person are checked together: both counts must be zero, so the sum is
            // zero.
            Assert.Equal(0, Scalar(Dst, "select (select count(*) from fitem where cItem_Class='F9') + (select count(*) from hr_hi_person where cPsn_Num='P9')"));
        }

        [Fact]
        public void Records_failed_aborted_and_empty_tasks_and_leaves_tables_not_set_up_for_collaboration()
        {
            // D5 collides with an existing target row, D7 is queued under pk Z, which has no
            // registration, P5 sits in a table not flagged as collaborating, and D6 has no source
            // row at all.
            Exec(Src, "insert into Department values ('D5','重复部'); insert into Department values ('D7','组外部'); insert into Person values ('P5','王五','D5')");
            Exec(Dst, "insert into Department values ('D5','已有部')");
            // One prior failure is seeded, so the expected count of 2 afterwards shows a failed
            // attempt adds one.
            Task("Department", "cDepCode", "D5", "1", errors: 1);
            Task("Department", "cDepCode", "D7", "1", pk: "Z", errors: 1);
            Task("Person", "cPsn_Num", "P5", "1");
            Task("Department", "cDepCode", "D6", "1");

            f.Run();

            string failed = Status("Department", "D5");
            // Status 2 marks a failed attempt; the count went from 1 to 2 and the message carries
            // a fixed prefix.
            Assert.StartsWith("2|2|部门档案[Department][新增][D5]目标=002协同错误。原因：", failed);
            // Requires a non-empty reason after the prefix.
            Assert.True(failed.Length > "2|2|部门档案[Department][新增][D5]目标=002协同错误。原因：".Length);
            // The target's existing row must keep its name after the failed add.
            Assert.Equal("已有部", Scalar(Dst, "select cDepName from Department where cDepCode='D5'"));
            // Status -2 with the count still 1: a missing main account stops the task before any
            // attempt is counted.
            Assert.Equal("-2|1|档案协同,无法获取主账套。", Status("Department", "D7"));
            // A table not set up for collaboration keeps the task pending with status 0 and writes
            // nothing to the target.
            Assert.Equal("0|0|", Status("Person", "P5"));
            Assert.Equal(0, Scalar(Dst, "select count(*) from Person where cPsn_Num='P5'"));
            // A task with no source row still counts as done, with a 'no data' message and no
            // error.
            Assert.Equal("1|0|[部门]档案[Department]协同完成，未获取到下发数据：目标 =UFDATA_002_2024@002", Status("Department", "D6"));
        }
    }
}
