/*
 * Checks the task client against data from GcData. Logins A and B, for accounts "001" and "002",
 * are created once in the static constructor. Each test saves vouchers, calls Register, Submit,
 * Rollback, Abort, Resume, Reset or IsGCVoucher, and reads task rows back through GcData.Task.
 * Observed status codes are "-1" (awaiting final approval), "0" (approved, awaiting synergy) and
 * "-2" (deleted). Tests set "1" directly in the database to simulate a completed task.
 */
using System;
using peldavik.U8.GC.Entity;
using peldavik.U8.GC.Entity.Data;
using U8GCClient;
using Xunit;

namespace Enterprise.Tests.U8GCClient
{
    /// <summary>
    /// 004 协同客户端：单据表单在保存、终审、删除、弃审时的调用，数据见 GcData。
    /// </summary>
    public class GCTaskClientTests
    {
        /// <summary>
        /// The logins are static and shared by all tests. xUnit creates a new instance for each
        /// test, so client and msg are per test.
        /// </summary>
        static readonly U8Login.clsLogin A, B;
        readonly GCTaskClient client = new GCTaskClient();
        string msg;

        static GCTaskClientTests()
        {
            GcData.Init();
            A = GcData.Login("001");
            B = GcData.Login("002");
        }

        /// <summary>
        /// Writes the message into the msg field as a side effect.
        /// </summary>
        string Status(U8Login.clsLogin login, string info)
        {
            return client.GetStatus(login, info, out msg);
        }

        [Fact]
        public void RegisterFirstGCNode_CreatesMainTaskWaitingForApproval()
        {
            int so = GcData.SaleOrder("C01");
            string info = GcData.Info("R1", "17", so);
            Assert.True(client.Register(A, info, out msg), msg);
            GCTask t = GcData.Task("001", "17", so);
            Assert.True(t.bMainTask && t.bGCTask);
            Assert.Equal("单据已保存，等待终审", t.cErrorDesc);
            // The main task carries pk "A", grade 0 and a voucher number of "SO" followed by the
            // id.
            Assert.Equal(("A", 0, "SO" + so), (t.cPk, t.iGride, t.cVoucherNo));
            Assert.Equal("-1", Status(A, info));
            // 再次保存：同一任务改回等待终审
            Assert.True(client.Submit(A, info, out msg));
            Assert.True(client.Register(A, info, out msg), msg);
            // Registering again after Submit returns the task to "-1" with a new description but
            // the same autoId, so no second task is created.
            Assert.Equal(("-1", "单据已修改，等待终审", t.autoId), (GcData.Task("001", "17", so).cStatus, GcData.Task("001", "17", so).cErrorDesc, GcData.Task("001", "17", so).autoId));
        }

        [Fact]
        public void LaterNodeInOtherOrganisation_AttachesToMainTask_ByLookupAndByRootTaskId()
        {
            int so = GcData.SaleOrder("C01");
            Assert.True(client.Register(A, GcData.Info("R1", "17", so), out msg), msg);
            GCTask main = GcData.Task("001", "17", so);

            int po = GcData.PurchaseOrder(so);
            Assert.True(client.Register(B, GcData.Info("R1", "88", po), out msg), msg);
            GCTask sub = GcData.Task("002", "88", po);
            // The purchase order task points at the main task, records the sale order as its
            // source, and takes grade 1 with pk "B".
            Assert.Equal((main.autoId, (long)so, 1, "B", false, "-1"), (sub.fatherId.Value, sub.cSourceId.Value, sub.iGride, sub.cPk, sub.bMainTask, sub.cStatus));

            int po2 = GcData.PurchaseOrder(null);
            // A purchase order with no source sale order cannot be linked, so Register fails until
            // ROOT_TASK_ID names the main task.
            Assert.False(client.Register(B, GcData.Info("R1", "88", po2), out msg));
            Environment.SetEnvironmentVariable("ROOT_TASK_ID", main.autoId.ToString());
            try
            {
                Assert.True(client.Register(B, GcData.Info("R1", "88", po2), out msg), msg);
            }
            finally
            {
                // The variable is cleared in finally so it cannot leak into other tests.
                Environment.SetEnvironmentVariable("ROOT_TASK_ID", null);
            }
            Assert.Equal(main.autoId, GcData.Task("002", "88", po2).fatherId);
        }

        [Fact]
        public void SubmitMakesReady_RollbackReturnsToPrepare_FinishedRefusedUnlessForced()
        {
            int so = GcData.SaleOrder("C01");
            string info = GcData.Info("R1", "17", so);
            client.Register(A, info, out msg);
            Assert.True(client.Submit(A, info, out msg), msg);
            Assert.Equal(("0", "单据已终审，等待协同"), (Status(A, info), GcData.Task("001", "17", so).cErrorDesc));
            Assert.True(client.Rollback(A, info, out msg), msg);
            Assert.Equal("-1", Status(A, info));

            // The task is marked completed directly in the database. Rollback then refuses unless
            // its final force argument is true.
            GcData.Exec("UFSystem", "update GC_SynergismTaskLog set cStatus='1' where autoid=@id", "@id", GcData.Task("001", "17", so).autoId);
            Assert.False(client.Rollback(A, info, out msg));
            Assert.Equal("单据已完成协同任务，无法回退。", msg);
            Assert.True(client.Rollback(A, info, out msg, true), msg);
            Assert.Equal("-1", Status(A, info));
        }

        [Fact]
        public void AbortClosesTaskAndGCParent_ResumeFollowsApproval()
        {
            int so = GcData.SaleOrder("C01");
            string soInfo = GcData.Info("R1", "17", so);
            client.Register(A, soInfo, out msg);
            int po = GcData.PurchaseOrder(so);
            string poInfo = GcData.Info("R1", "88", po);
            Assert.True(client.Register(B, poInfo, out msg), msg);

            Assert.True(client.Abort(B, poInfo, out msg), msg);
            Assert.Equal(("-2", "单据已删除"), (Status(B, poInfo), GcData.Task("002", "88", po).cErrorDesc));
            GCTask parent = GcData.Task("001", "17", so);
            // Aborting the child task also marks the parent "-2", with a message naming the
            // voucher id, type and account.
            Assert.Equal(("-2", $"协同单据{po}[88]在账套[(default)@002]中已删除。"), (parent.cStatus, parent.cErrorDesc));

            // Resume recomputes status from approval: "-1" before the verify date is set, "0"
            // after.
            Assert.True(client.Resume(A, soInfo, out msg), msg);
            Assert.Equal("-1", Status(A, soInfo));
            GcData.Exec("UFDATA_001_2024", "update SaleOrder set dverifydate=getdate() where id=@id", "@id", so);
            Assert.True(client.Resume(A, soInfo, out msg), msg);
            Assert.Equal("0", Status(A, soInfo));

            // Once the parent is marked completed, aborting its voucher is refused.
            GcData.Exec("UFSystem", "update GC_SynergismTaskLog set cStatus='1' where autoid=@id", "@id", parent.autoId);
            Assert.False(client.Abort(A, soInfo, out msg));
        }

        [Fact]
        public void IsGCVoucher_FindsCrossOrganisationNodeAfterThisOne()
        {
            // C01 on route R1 matches, C99 has no customer mapping, and route R2 is stopped, so
            // only the first call succeeds.
            Assert.True(client.IsGCVoucher(A, GcData.Info("R1", "17", GcData.SaleOrder("C01")), out msg), msg);
            Assert.Equal("单据后续业务流程有跨组织协同节点。", msg);
            Assert.False(client.IsGCVoucher(A, GcData.Info("R1", "17", GcData.SaleOrder("C99")), out msg));
            Assert.Equal("单据不符合协同规则。", msg);
            Assert.False(client.IsGCVoucher(A, GcData.Info("R2", "17", GcData.SaleOrder("C01")), out msg));
        }

        [Fact]
        public void Reset_RecomputesStatusFromTheVoucherInItsOwnAccount()
        {
            int so = GcData.SaleOrder("C01");
            string info = GcData.Info("R1", "17", so);
            client.Register(A, info, out msg);
            long id = GcData.Task("001", "17", so).autoId;
            GcData.Exec("UFDATA_001_2024", "update SaleOrder set dverifydate=getdate() where id=@id", "@id", so);
            // B's login can reset a task from account 001: the status is recomputed from the
            // voucher in 001, giving "0" after approval and "-2" after deletion. The unknown id -1
            // fails.
            Assert.True(client.Reset(B, (int)id, out msg), msg);
            Assert.Equal("0", Status(A, info));
            GcData.Exec("UFDATA_001_2024", "delete from SaleOrder where id=@id", "@id", so);
            Assert.True(client.Reset(A, (int)id, out msg), msg);
            Assert.Equal(("-2", "单据已删除"), (Status(A, info), GcData.Task("001", "17", so).cErrorDesc));
            Assert.False(client.Reset(A, -1, out msg));
        }

        [Fact]
        public void Register_Refusals()
        {
            // An empty route still succeeds, but with a message saying no synergy processing will
            // happen.
            Assert.True(client.Register(A, GcData.Info("", "17", GcData.SaleOrder("C01")), out msg));
            Assert.Equal("未指定协同路线，将不进行协同处理。", msg);
            Assert.False(client.Register(A, GcData.Info("R2", "17", GcData.SaleOrder("C01")), out msg));
            Assert.Equal("协同线路[停用路线]已停用。", msg);
            Assert.False(client.Register(A, GcData.Info("R1", "17", 99999), out msg));
            Assert.Equal("未找到ID为99999的单据数据。", msg);
            Assert.False(client.Register(A, GcData.Info("R1", "17", GcData.SaleOrder("C99")), out msg));
            Assert.Equal("已设置协同路线但未匹配客商对照关系。", msg);
            Assert.False(client.Register(A, GcData.Info("R1", "17", GcData.SaleOrder("C03")), out msg));
            Assert.Equal("当前客商映射关系对应的接收组织未启用。", msg);

            // 未注册为集团管控组织的账套：保存照常（不建任务），也不是协同单据
            var unregistered = GcData.Login("005");
            // The sale order is created in account 005, which is not registered as a group-managed
            // organisation. Saving succeeds, no task row is created, and the voucher is not a
            // synergy voucher.
            int so = GcData.SaleOrder("C01", "R1", "UFDATA_005_2024");
            Assert.True(client.Register(unregistered, GcData.Info("R1", "17", so), out msg));
            Assert.Equal(("当前账套未设置为集团管控组织。", null), (msg, GcData.Task("005", "17", so)));
            Assert.False(client.IsGCVoucher(unregistered, GcData.Info("R1", "17", so), out msg));
            Assert.Equal("当前账套未设置为集团管控组织。", msg);
        }
    }
}
