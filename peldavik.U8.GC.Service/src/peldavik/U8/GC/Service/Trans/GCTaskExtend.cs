/*
 * Extension methods on GCTask that carry out one hop of a collaboration route and keep the task
 * status in step. Execute resolves the route, the current and next nodes, the owning group and the
 * source voucher. ExecuteInternal then logs into the target account with Rebuild, saves the next
 * document through an IVoucherCO, sends notifications and optionally audits it. AutoUpdate uses
 * the source document's audit field to decide whether a task is Ready, Prepare or Abort. Each
 * Execute ends in Complete, Fail or Abort, which write the status through UpdateStatus, and it
 * leaves the context pointing at the target account.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using NLog;
using U8Login;
using peldavik.U8.GC.Entity;
using peldavik.U8.GC.Entity.Data;
using peldavik.U8.GC.Service.Biz;
using peldavik.U8.GC.Service.Core;

namespace peldavik.U8.GC.Service.Trans
{
    static class GCTaskExtend
    {
        static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 执行协同任务：按任务的路线（cLineNo）找到任务单据的节点（cVoucherType）和它的下一节点，
        /// 从任务所属账套读取源单据后交给 ExecuteInternal；失败记为 Fail。
        /// </summary>
        public static bool Execute(this GCTask task, TaskContext context)
        {
            try
            {
                log.Info("--------------------------------------------------");
                log.Info($"开始执行单据协同 {task}");

                var route = RouteData.GetRoute(task.cLineNo);
                if (route == null) return task.Fail($"协同路线[{task.cLineNo}]未定义。");

                var thisNode = route.FindNode(task.cVoucherType);
                // The next node is the one whose source is this voucher type. If the type is not
                // on the route at all, nextNode is forced to null and the same failure message is
                // used.
                var nextNode = thisNode == null ? null : route.FindNodeBySource(task.cVoucherType);
                if (nextNode == null) return task.Fail($"协同路线{route}中没有单据[{task.cVoucherType}]的下一节点。");

                // Looked up with the main-account login, before any Rebuild.
                var group = GroupData.GetGroup(context.VBLogin, task.cPk);
                if (group == null) return task.Fail("无法获取任务单据所属组织。");

                var sqlConnStr = group.AppServer.GetSqlConnStr(group.DataSource, task.cDatabaseName);
                // Read from the task's source database on the group's server. cVoucherId.Value
                // throws when the id is missing, and the catch below records that as Fail.
                var voucher = VoucherData.GetVoucherData(thisNode.Voucher, task.cVoucherId.Value, true, sqlConnStr);
                if (voucher == null) return task.Fail("任务单据不存在或已删除。");

                return ExecuteInternal(task, context, voucher, thisNode, nextNode);
            }
            catch (Exception ex)
            {
                // Any exception also lands here, including one from Rebuild or the save inside
                // ExecuteInternal. It becomes a Fail carrying its message.
                return task.Fail($"单据协同发生异常：{ex.Message}", ex);
            }
        }

        private static bool ExecuteInternal(GCTask task, TaskContext context, Voucher voucher, RouteNode thisNode, RouteNode nextNode)
        {
            // Fetched again with the same key as in Execute. A disabled receiving group ends the
            // task as Abort, not Fail.
            var group = GroupData.GetGroup(context.VBLogin, task.cPk);
            if (group == null) return task.Fail("无法获取协同接收组织信息。");
            if (!group.Enabled) return task.Abort("协同接收组织未启用。");

            // Finds a child task already recorded for this source voucher and target card under
            // the root task: fatherId for sub-tasks, autoId otherwise.
            var ctask = TaskData.GetTask(task.fatherId ?? task.autoId, nextNode.Voucher.CardNumber, task.cVoucherId);
            // Example: source card 24 and target card 01 give runType 24To01, the key used to ask
            // for a dedicated conversion service.
            string runType = $"{thisNode.Voucher.CardNumber}To{nextNode.Voucher.CardNumber}";
            var newVC = VoucherCOFactory.GetVoucherCO(runType);
            // 没有 XToY 转换服务时，用目标单据的保存服务，保存源单据经 GCMapping 映射后的表头与表体（见保存前）
            bool mapDoms = newVC == null && (newVC = VoucherCOFactory.GetVoucherCO(nextNode.Voucher.CardNumber)) != null;
            if (newVC == null) return task.Fail("无法获取单据保存服务。");

            DateTime date = DateTime.Now;
            // On parse failure TryParse sets date to DateTime.MinValue, so Now is set again.
            if (!DateTime.TryParse(voucher.GetValue<string>(thisNode.Voucher.DateField), out date))
            {
                log.Warn("未能解析协同源单据的业务日期，将尝试使用当前日期登录目标账套。");
                date = DateTime.Now;
            }

            // 映射所需的目标客商在切换登录前取得
            var trader = mapDoms ? TraderData.GetMapping(context.VBLogin, group, thisNode.Voucher.TraderType,
                voucher.GetValue<string>(thisNode.Voucher.TraderField))?.GetTarget(thisNode.Voucher.TraderType) : null;

            // From here context.VBLogin is the target account's login, dated with the source
            // document's business date in yyyy-MM-dd form. Rebuild falls back to asuser when the
            // group has no default user.
            context.Rebuild(group.AppServer, $"{group.DataSource}@{group.AccId}", date.ToString("yyyy-MM-dd"), group.DefaultUser, group.DefaultUserPwd);

            //判断任务对应的产生的单据是否已经存在
            if (ctask != null)
            {
                var targetVoucherInfo = nextNode.Voucher;
                // Read from the target account's database. If the earlier output still exists, the
                // task is completed without saving again.
                var vch = VoucherData.GetVoucherData(targetVoucherInfo, ctask.cVoucherId.Value, false, context.VBLogin.UFDataConnstringForNet);
                if (vch != null)
                {
                    log.Info("任务目标单据已存在但任务状态未更新，仅更新状态。");
                    return task.Complete($"已生成协同单据：AppServer={group.AppServer},Account={group.DataSource}@{group.AccId},VoucherId={vch.VoucherId}");
                }

                // The recorded child task points at a deleted voucher, so it is aborted and a new
                // document is generated below.
                ctask.Abort("单据已删除");
            }

            // With a conversion service, the save receives only the source voucher id as the head
            // and no body. Mapping replaces both with the mapped head and body.
            string domHead = voucher.VoucherId.ToString(), domBody = null;
            if (mapDoms)
            {
                // The source document is read again through an OLE DB connection as a list. After
                // GCMapping, the first element is used as the head and the second as the body.
                var doms = VoucherData.GetVoucherData(thisNode.Voucher, voucher.VoucherId,
                    Context.GetOleDbConnStr(group.AppServer, group.DataSource, task.cDatabaseName))?.ToList();
                if (doms == null || trader == null) return task.Fail("无法获取协同源单据数据或客商对照关系。");
                string mapMessage;
                if (!VoucherMapping.GCMapping(group, task.cLineNo, thisNode.Voucher, voucher, trader, nextNode.Voucher, doms, out mapMessage))
                    return task.Fail($"协同单据数据映射失败：{mapMessage}");
                domHead = doms[0];
                domBody = doms[1];
                task.SaveTaskDom("head", domHead);
                task.SaveTaskDom("body", domBody);
            }

            // These are process-level environment variables, set just before Save. They stay set
            // after this task until the next task overwrites them.
            Environment.SetEnvironmentVariable("GCUpId", task.cVoucherId.ToString());
            Environment.SetEnvironmentVariable("ROOT_TASK_ID", 
                $"{(task.bMainTask ? task.autoId : task.fatherId)}");

            Environment.SetEnvironmentVariable("GCSourceId", voucher.GetValue<string>("GCSourceId", 0));

            string cVouchId;
            // On failure, cVouchId is reported as the service's error text. On success, it is
            // split into voucher ids below.
            if (!newVC.Save(context.VBLogin, domHead, domBody, out cVouchId))
                return task.Fail($"单据保存服务返回错误：{cVouchId}");

            #region 单据联系人信息更新
            // Example: "1001,1002" gives two ids. Null or an empty string gives none and ends in
            // the Fail at the bottom.
            var voucherIds = (cVouchId ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (voucherIds != null && voucherIds.Count() > 0)
            {
                // Sent only when the save service declares an event id: once per new voucher,
                // through a late-bound COM object.
                if (!string.IsNullOrEmpty(newVC.BizNotifyEventId))
                {
                    dynamic notify = Interop.CreateComObject("UFIDA.U8.BizNotify.NotifyService");
                    foreach (var vouchid in voucherIds)
                        notify.send(nextNode.Voucher.CardNumber, newVC.BizNotifyEventId, vouchid, context.VBLogin);
                }


                // Auto-audit runs only when the target node's entity has cBillStatus "1", and
                // never for 24To01. Audit failures are recorded on sub-tasks and do not change the
                // Complete result below.
                if ("1" == nextNode.Entity.cBillStatus && runType != "24To01")
                {
                    task.AutoAudit(context, thisNode, nextNode, task.cPk, newVC, voucherIds);
                }

                return task.Complete($"已生成协同单据：AppServer={group.AppServer},Account={group.DataSource}@{group.AccId},CardNumber={nextNode.Voucher.CardNumber},VoucherId={cVouchId}");
            }
            return task.Fail($"未生成协同单据：AppServer={group.AppServer},Account={group.DataSource}@{group.AccId},CardNumber={nextNode.Voucher.CardNumber}");
            #endregion

        }

        /// <summary>
        /// Audits each new voucher with the save service. A false result or an exception is logged
        /// and, when a matching sub-task exists, written to its cErrorDesc without changing its
        /// status.
        /// </summary>
        public static void AutoAudit(this GCTask task, TaskContext context, RouteNode taskNode, RouteNode nextNode, string taskGroup, IVoucherCO co, params string[] nextVoucherIds)
        {
            foreach (var vid in nextVoucherIds)
            {
                string error = null;
                // The sub-task is found by root task id, the new voucher id parsed as a long, and
                // the target node's number.
                var subTask = TaskData.GetTask(task.bMainTask ? task.autoId : task.fatherId.Value, Convert.ToInt64(vid), nextNode.Number);

                try
                {
                    if (!co.Audit(context.VBLogin, vid, out error))
                    {
                        throw new Exception(error);
                    }
                }
                catch (Exception ex)
                {
                    log.Error($"单据自动审核失败：CardNumber={nextNode.Voucher.CardNumber}, VoucherId={vid}, Exception={ex}");
                    if (subTask != null)
                    {
                        subTask.cErrorDesc = $"自动审核失败，请人工审核单据。错误消息：{ex.Message}";
                        TaskData.Update(subTask, out error, "自动审核");
                    }
                }
            }
        }

        /// <summary>
        /// 更新任务状态
        /// </summary>
        public static bool AutoUpdate(this GCTask task, TaskContext context)
        {
            // Returns false only when the OLE DB connection string is missing or an exception
            // occurs. Every other outcome updates the status or leaves it as it is, and returns
            // true.
            try
            {
                log.Info("--------------------------------------------------");
                log.Info($"开始同步协同单据状态 {task}");

                //判断路线
                var route = RouteData.GetRoute(task.cLineNo);
                if (route == null)
                {
                    log.Info($"协同路线[{task.cLineNo}]未定义。");
                    UpdateStatus(task, TaskStatus.Abort);
                    return true;
                }

                log.Info($"协同路线：{route}");

                if (!route.Enabled)
                {
                    log.Info("协同路线已停用。");
                    UpdateStatus(task, TaskStatus.Abort);
                    return true;
                }

                //获取协同任务所属账套对象
                var group = GroupData.GetGroup(context.VBLogin, task.cPk);
                if (group == null)
                {
                    log.Info("无法获取任务单据所属组织。");
                    UpdateStatus(task, TaskStatus.Abort);
                    return true;
                }

                // Without the database name the source voucher cannot be located, so the task is
                // aborted.
                if (string.IsNullOrEmpty(task.cDatabaseName))
                {
                    log.Info("任务未设置单据账套库名称。");
                    UpdateStatus(task, TaskStatus.Abort);
                    return true;
                }

                //获取协同单据
                string oleConnStr = Context.GetOleDbConnStr(group.AppServer, group.DataSource, task.cDatabaseName);
                if (string.IsNullOrEmpty(oleConnStr))
                {
                    // Returns without touching the status, so the task keeps its current state for
                    // the next run.
                    log.Warn($"无法获取服务器{group.AppServer}的连接字符串。");
                    return false;
                }

                var sqlConnStr = Context.GetSqlConnStrByOle(oleConnStr);
                var routeVoucherInfo = VoucherData.GetVoucherInfo(task.cVoucherType);
                var voucher = VoucherData.GetVoucherData(routeVoucherInfo, task.cVoucherId.Value, false, sqlConnStr);
                if (voucher == null)
                {
                    log.Info("任务单据不存在或已删除。");
                    UpdateStatus(task, TaskStatus.Abort);
                    return true;
                }

                // The document stores its route code in cGCRouteCode. A mismatch aborts the task,
                // except with -dev, where the check is skipped.
                if (route.Code != voucher.GetValue<string>("cGCRouteCode") && !TaskContext.DevelopMode)
                {
                    log.Info("单据协同路线已修改。");
                    UpdateStatus(task, TaskStatus.Abort);
                    return true;
                }

                // An empty audit field means the document is not yet final-audited.
                if (string.IsNullOrEmpty(voucher.GetValue<string>(routeVoucherInfo.AuditField)))
                {
                    // Only a Ready task is moved back to Prepare; any other status is left
                    // unchanged.
                    if (task.cStatus == Utils.Value(TaskStatus.Ready))
                    {
                        log.Info("单据未终审。");
                        UpdateStatus(task, TaskStatus.Prepare);
                        return true;
                    }

                    log.Info($"单据未终审，任务状态[{task.cStatus}]正常。");
                    return true;

                }
                else
                {
                    log.Info("单据已终审。");
                    // Once approved, the task goes back to Ready so the next
                    // conversion run picks it up.
                    UpdateStatus(task, TaskStatus.Ready);
                    return true;
                }
            }
            catch (Exception ex)
            {
                log.Error($"单据协同任务状态更新发生异常：{ex}");
                return false;
            }
        }

        /// <summary>
        /// Stores the status code from Utils.Value, persists the task through TaskData.Update and
        /// logs the returned message, or a default text when it is null.
        /// </summary>
        private static void UpdateStatus(this GCTask task, TaskStatus status)
        {
            task.cStatus = Utils.Value(status);
            string msg;

            if (status == TaskStatus.Fail)
            {
                // A null count is treated as 0, so the first failure stores 1 and the third stores
                // 3.
                task.iErrorCounts = (task.iErrorCounts ?? 0) + 1;
            }

            TaskData.Update(task, out msg, "更新[自动]");
            log.Info(
                $"单据协同任务更新为{Utils.Value(status)}[{status}]：{msg ?? "状态更新成功"}");
        }

        /// <summary>
        /// Abort does not raise the error count, unlike Fail.
        /// </summary>
        private static bool Abort(this GCTask task, string message)
        {
            log.Info(message);
            task.cErrorDesc = message;
            UpdateStatus(task, TaskStatus.Abort);

            log.Warn("单据未协同。");
            return false;
        }

        /// <summary>
        /// Logs the message with the exception text, which is empty when ex is null. It stores the
        /// message as cErrorDesc and returns false, so callers can return its result directly.
        /// </summary>
        private static bool Fail(this GCTask task, string message, Exception ex = null)
        {
            log.Error($"{message} {ex}");
            task.cErrorDesc = message;
            UpdateStatus(task, TaskStatus.Fail);

            log.Warn("单据未协同。");
            return false;
        }

        /// <summary>
        /// Stores a fixed description instead of the message. The message, with server, account and
        /// voucher ids, goes only to the log.
        /// </summary>
        private static bool Complete(this GCTask task, string message)
        {
            task.cErrorDesc = "单据已协同";
            UpdateStatus(task, TaskStatus.Successed);

            log.Info($"单据协同成功:{message}");
            return true;
        }

        private static void SaveTaskDom(this GCTask task, string name, string xml)
        {
            // The head or body XML is written only when the VoucherDomLog app setting equals
            // "true", ignoring case.
            var debug = ConfigurationManager.AppSettings.Get("VoucherDomLog");
            if (!string.Equals(debug, "true", StringComparison.OrdinalIgnoreCase)) return;

            try
            {
                var rootPath = Assembly.GetEntryAssembly().Location;
                var fileInfo = new FileInfo(rootPath);

                // Files go to gc\logs\VoucherDoms next to the entry assembly, e.g.
                // task_42_head.xml for autoId 42. A re-run of the same task overwrites the file,
                // and any error while writing is discarded.
                var dirName = Path.Combine(fileInfo.Directory.FullName, "gc\\logs\\VoucherDoms");
                var info = Directory.CreateDirectory(dirName);
                var file = Path.Combine(info.FullName, $"task_{task.autoId}_{name}.xml");
                File.WriteAllText(file, xml, Encoding.UTF8);
            }
            catch (Exception)
            {

            }
        }
    }
}
