/*
 * Reads and writes rows of the GC_SynergismTaskLog table, which holds one row per document in a
 * collaborative flow: a main task with no fatherId, and child tasks that point to it through
 * fatherId. Generate builds an unsaved task from a voucher and a route node and works out its
 * source document id. Add then inserts that task and writes the new autoid back onto the object,
 * and Update later rewrites status, error text and completion time by that autoid. The GetTask
 * overloads and GetTasksByCardNumber find tasks by main task, source, route or status, each
 * opening a fresh connection from Context.GetMainSysConn.
 */
using System.Data.SqlClient;
using System.Text;
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
namespace peldavik.U8.GC.Entity.Data
{
    /// <summary>
    /// 协同任务扩展API
    /// </summary>
    public static class TaskData
    {
        #region 扩展方法

        /// <summary>
        /// 生成操作记录
        /// </summary>
        /// <param name="voucher"></param>
        /// <param name="node"></param>
        /// <returns></returns>
        public static GCTask Generate(Voucher voucher, GCRoute route, RouteNode node, GCTask rootTask)
        {
            // node must not be null: most fields use ?., but iGride reads node.Number directly and
            // throws on null. A node flagged IsGCNode starts in Prepare, stored as "-1", with a
            // waiting message; any other node starts as Successed, stored as "1".
            var t = new GCTask
            {
                bGCTask = node?.IsGCNode ?? false,
                bMainTask = rootTask == null,
                cAccId = voucher.AccId,
                cDatabaseName = voucher.DbName,
                cPk = node?.SourceGroup?.Id,
                cLineNo = voucher.GCRouteId,
                iGride = node.Number,
                cStatus = node?.IsGCNode == true ? Utils.Value(TaskStatus.Prepare) : Utils.Value(TaskStatus.Successed),
                cErrorDesc = node?.IsGCNode == true ? "单据已保存，等待终审" : "单据已保存",
                cVoucherId = voucher.VoucherId,
                cVoucherNo = voucher.VoucherCode,
                cVoucherType = voucher.CardNumber,
                fatherId = rootTask?.autoId
            };
            // With no root task this is the main task: it gets no source id and is returned as
            // built.
            if (rootTask == null) return t;
            // A source id given through the GCUpId environment variable wins over the route
            // lookup; long.Parse throws FormatException if the value is not a whole number.
            var upid = Environment.GetEnvironmentVariable("GCUpId");
            if (!string.IsNullOrEmpty(upid)) t.cSourceId = long.Parse(upid);
            // Without that variable, the source is the document made at the previous node of the
            // route.
            if (t.cSourceId == null)
            {
                // Precondition: node must be in route.Nodes and not its first element, because
                // index 0 gives -1 and a node missing from the list gives -2, and ElementAt throws
                // for both. For example, the node at index 2 takes the node at index 1 as its
                // predecessor.
                var prenode = route.Nodes.ElementAt(route.Nodes.ToList().IndexOf(node) - 1);
                // When the previous node's card number equals the root task's own voucher type,
                // the root voucher is the source.
                if (prenode.Voucher.CardNumber == rootTask.cVoucherType)
                    t.cSourceId = rootTask.cVoucherId;
                else
                {
                    // Otherwise the first Ready or Successed child of the root with that card
                    // number supplies the source, and with none the root voucher id is used. The
                    // query has no ORDER BY, so with several matches which one comes first is not
                    // fixed.
                    var prereceipttasks = GetTasksByCardNumber(rootTask.autoId, prenode.Voucher.CardNumber);
                    t.cSourceId = prereceipttasks.FirstOrDefault()?.cVoucherId ?? rootTask.cVoucherId;
                }
            }
            return t;
        }

        /// <summary>
        /// 注册单据协同任务
        /// </summary>
        /// <param name="task"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public static bool Add(this GCTask task, out string message)
        {
            // Returns true with message null on success, or false with the exception text in
            // message; every exception is caught and logged and none reaches the caller. A throw
            // from GCLog.Record after the insert also lands in the catch, so false can come back
            // while the row is already written and autoId is set.
            try
            {
                message = null;
                using (var conn = Context.GetMainSysConn())
                {
                    //record log
                    conn.Open();
                    var sqlCommand = conn.CreateCommand();
                    //拼写SQL
                    StringBuilder strSql = new StringBuilder("insert into ufsystem..GC_SynergismTaskLog (");
                    StringBuilder valuesSql = new StringBuilder(" values(");
                    strSql.Append("bGCTask,bMainTask,cAccId,cDatabaseName,cPk,cSourceId,cLineNo,cStatus,");
                    strSql.Append("cVoucherId,cVoucherNo,cVoucherType,fatherId,dInputTime,iGride,cErrorDesc,dMakeTime)");
                    valuesSql.Append("@bGCTask,@bMainTask,@cAccId,@cDatabaseName,@cPk,@cSourceId,@cLineNo,@cStatus,");
                    // dInputTime comes from the server clock through getdate() rather than from a
                    // parameter.
                    valuesSql.Append("@cVoucherId,@cVoucherNo,@cVoucherType,@fatherId,getdate(),@iGride,@cErrorDesc,@dMakeTime)");
                    sqlCommand.Parameters.AddWithValueEx("@bGCTask", task.bGCTask);
                    sqlCommand.Parameters.AddWithValueEx("@bMainTask", task.bMainTask);
                    sqlCommand.Parameters.AddWithValueEx("@cAccId", task.cAccId);
                    sqlCommand.Parameters.AddWithValueEx("@cDatabaseName", task.cDatabaseName);
                    sqlCommand.Parameters.AddWithValueEx("@cPk", task.cPk);
                    sqlCommand.Parameters.AddWithValueEx("@cSourceId", task.cSourceId);
                    sqlCommand.Parameters.AddWithValueEx("@cLineNo", task.cLineNo);
                    sqlCommand.Parameters.AddWithValueEx("@cStatus", task.cStatus);
                    sqlCommand.Parameters.AddWithValueEx("@cVoucherId", task.cVoucherId);
                    sqlCommand.Parameters.AddWithValueEx("@cVoucherNo", task.cVoucherNo);
                    sqlCommand.Parameters.AddWithValueEx("@cVoucherType", task.cVoucherType);
                    sqlCommand.Parameters.AddWithValueEx("@fatherId", task.fatherId);
                    sqlCommand.Parameters.AddWithValueEx("@iGride", task.iGride);
                    sqlCommand.Parameters.AddWithValueEx("@cErrorDesc", task.cErrorDesc);
                    //已经完成
                    sqlCommand.Parameters.AddWithValueEx("@dMakeTime", task.cStatus == Utils.Value(TaskStatus.Successed) ? (DateTime?)DateTime.Now : null);
                    // SQL Server requires OUTPUT between the column list and VALUES, which is why
                    // it is appended before valuesSql; it makes the insert return the new autoid
                    // as a one-row result.
                    strSql.Append(" output Inserted.autoid ");
                    strSql.Append(valuesSql);
                    sqlCommand.CommandText = strSql.ToString();
                    // The unboxing cast to long succeeds only when autoid comes back as a 64-bit
                    // integer; any other type throws into the catch.
                    var lastId = (long)sqlCommand.ExecuteScalar();
                    // Callers depend on autoId being set here: it is the key Update filters on and
                    // the fatherId that Generate gives to child tasks.
                    task.autoId = lastId;
                    GCLog.Record(lastId, "注册", $"任务已注册成功:{Utils.ToText(task)}");
                    conn.Close();
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Write("协同任务注册失败。", task, ex);
                message = $"协同任务注册失败:{ex.Message}";
                return false;
            }
        }

        /// <summary>
        /// 更新单据协同状态
        /// </summary>
        /// <param name="task"></param>
        /// <param name="message"></param>
        /// <param name="action"></param>
        /// <returns></returns>
        public static bool Update(this GCTask task, out string message, string action = null)
        {
            // Returns true even when no row has this autoid, because the affected row count is not
            // checked; on failure it returns false with the exception text in message.
            try
            {
                message = null;
                using (var conn = Context.GetMainSysConn())
                {
                    //record log
                    conn.Open();
                    var sqlCommand = conn.CreateCommand();
                    // cLineNo is written only when RouteChanged is set, although its parameter is
                    // added either way; status, document number, error count and error text are
                    // always overwritten.
                    sqlCommand.CommandText = "update ufsystem..GC_SynergismTaskLog set cStatus = @cStatus,cVoucherNo = @cVoucherNo, iErrorCounts = @iErrorCounts, cErrorDesc = @cErrorDesc, " + (task.RouteChanged ? "cLineNo=@cLineNo," : "") + "dMakeTime = @dMakeTime where autoid = @autoid";
                    sqlCommand.Parameters.AddWithValueEx("@cStatus", task.cStatus);
                    sqlCommand.Parameters.AddWithValueEx("@autoid", task.autoId);
                    sqlCommand.Parameters.AddWithValueEx("@cVoucherNo", task.cVoucherNo);
                    sqlCommand.Parameters.AddWithValueEx("@iErrorCounts", task.iErrorCounts);
                    sqlCommand.Parameters.AddWithValueEx("@cErrorDesc", task.cErrorDesc);
                    sqlCommand.Parameters.AddWithValueEx("@cLineNo", task.cLineNo);
                    //已经完成
                    sqlCommand.Parameters.AddWithValueEx("@dMakeTime", task.cStatus == Utils.Value(TaskStatus.Successed) ? (DateTime?)DateTime.Now : null);
                    sqlCommand.ExecuteNonQuery();
                    // action labels the log entry and falls back to the update label when null.
                    GCLog.Record(task.autoId, action ?? "更新", $"状态更新为{task.cStatus ?? "[null]"}成功");
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Write("协同任务状态更新失败。", task, ex);
                // A failure is recorded in the task log under the task's autoid as well as in
                // Logger.
                GCLog.Record(task.autoId, "更新", $"状态更新为{task.cStatus ?? "[null]"}失败，异常信息：${ex}");
                message = $"协同任务状态更新失败:{ex.Message}";
                return false;
            }
        }

        /// <summary>
        /// 获得任务信息
        /// </summary>
        /// <param name="groupCode">集团号</param>
        /// <param name="cardNumber">单据类型</param>
        /// <param name="routeId">协同流转路线</param>
        /// <param name="voucherId">单据编号ID</param>
        /// <returns></returns>
        public static GCTask GetMainTask(string groupCode, string cardNumber, string routeId, object voucherId)
        {

            using (var conn = Context.GetMainSysConn())
            {
                conn.Open();
                // Only main-task rows match. The table name is unqualified here, so it resolves in
                // the connection's current database. with(nolock) reads without shared locks, so
                // uncommitted rows can be returned. The result is the first match or null.
                var result = conn.Query<GCTask>("select * from GC_SynergismTaskLog with(nolock) where bMainTask = 1 and cLineNo = @routeId and cVoucherId = @voucherId and cPk = @groupCode and cVoucherType = @cardNumber"
                    , new { groupCode, cardNumber, routeId, voucherId });
                return result.FirstOrDefault();
            }
        }


        public static GCTask GetTask(long mainTaskId, string cardNumber, object sourceId)
        {
            using (var conn = Context.GetMainSysConn())
            {
                conn.Open();
                // Matches only Successed children ('1') of the main task that have this source id
                // and voucher type.
                var result = conn.Query<GCTask>("select t1.* from GC_SynergismTaskLog t1 with(nolock) where t1.cstatus = '1' and t1.fatherid = @mainTaskId and t1.cSourceId = @sourceId and t1.cVoucherType = @cardNumber"
                    , new { mainTaskId, sourceId, cardNumber });
                return result.FirstOrDefault();
            }
        }



        /// <summary>
        /// 获取任务信息
        /// </summary>
        /// <param name="accId">账套号</param>
        /// <param name="routeId">协同流转路线</param>
        /// <param name="cardNumber">单据类型</param>
        /// <param name="voucherId">单据编号ID</param>
        /// <returns></returns>
        public static GCTask GetTask(string accId, string routeId, string cardNumber, object voucherId)
        {
            using (var conn = Context.GetMainSysConn())
            {
                conn.Open();
                // A null or empty routeId drops the route condition, so a task on any route
                // matches. The rows are not ordered, so with several matches the first one is
                // arbitrary.
                var result = conn.Query<GCTask>("select t1.* from GC_SynergismTaskLog t1 with(nolock) where t1.cVoucherId = @voucherId and t1.cAccId = @accId " + (string.IsNullOrEmpty(routeId) ? "" : "and (t1.cLineNo = @routeId) ") + "and t1.cVoucherType = @cardNumber"
                    , new { routeId, voucherId, accId, cardNumber });
                return result.FirstOrDefault();
            }
        }

        /// <summary>
        /// 半路加入的任务
        /// </summary>
        /// <param name="mainId"></param>
        /// <param name="sourceId"></param>
        /// <param name="gride"></param>
        /// <returns></returns>
        public static GCTask GetTask(long mainId, long sourceId, int gride)
        {
            using (var conn = Context.GetMainSysConn())
            {
                conn.Open();
                // Matches the main task itself or any of its children, so a task that joined
                // partway is found at position gride whether it is the root or a child; sourceId
                // is compared with the cVoucherId column.
                var result = conn.Query<GCTask>("select t1.* from GC_SynergismTaskLog t1 with(nolock) where (t1.autoid = @mainId or t1.fatherid = @mainId) and t1.cVoucherId = @sourceId and t1.igride = @gride "
                    , new { mainId, gride, sourceId });
                return result.FirstOrDefault();
            }
        }



        public static IEnumerable<GCTask> GetTasksByCardNumber(long mainId, string cardNumber)
        {
            using (var conn = Context.GetMainSysConn())
            {
                conn.Open();
                // Returns children in state Ready ('0') or Successed ('1'). Dapper buffers Query
                // results by default, so the rows are read before the connection is disposed.
                return conn.Query<GCTask>("select t1.* from GC_SynergismTaskLog t1 with(nolock) where (t1.fatherId = @mainId) and t1.cVoucherType = @cardNumber and t1.cStatus in ('0', '1')"
                    , new { mainId, cardNumber });
            }
        }


        /// <summary>
        /// 获取指定ID任务
        /// </summary>
        /// <param name="taskId"></param>
        /// <returns></returns>
        public static GCTask GetTask(long taskId)
        {
            using (var conn = Context.GetMainSysConn())
            {
                conn.Open();
                // Returns the row with this autoid, or null.
                var result = conn.Query<GCTask>("select t1.* from GC_SynergismTaskLog t1 with(nolock) where t1.autoid = @taskId"
                    , new { taskId });
                return result.FirstOrDefault();
            }
        }

        /// <summary>
        /// 获取指定状态的协同任务列表
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        public static IEnumerable<GCTask> GetTasks(TaskStatus status)
        {
            using (var conn = Context.GetMainSysConn())
            {
                conn.Open();
                // Only rows with bGCTask = 1 are returned; for example, TaskStatus.Fail filters on
                // cStatus '2'.
                return conn.Query<GCTask>("select t1.* from GC_SynergismTaskLog t1 with(nolock) where t1.cStatus = @cStatus and t1.bGCTask = 1"
                    , new { cStatus = Utils.Value(status) });
            }
        }

        #endregion
    }
}
