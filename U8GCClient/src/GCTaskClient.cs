/*
 * Exposes, through a COM-visible class, the hooks that keep a voucher's collaboration task in step
 * with the voucher: registering it, marking final approval, rolling back, aborting, resuming,
 * resetting by task ID, and querying its status or whether it counts as a collaboration voucher.
 * Every public method first calls InitContext to point the shared Context at the caller's account
 * database and the ufsystem database. All but Reset then parse the same voucherInfo XML and find
 * the task by account, route, card number and voucher ID through TaskData. Most then set cStatus
 * and cErrorDesc and write the task back with TaskData.Update under an action label. Each method
 * catches its own failures and returns false (or null) with the exception text in message, except
 * IsGCVoucher, which returns true on an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Data.SqlClient;
using peldavik.U8.GC.Entity.Data;
using peldavik.U8.GC.Entity;

using U8Login;

namespace U8GCClient
{
    #region 协同客户端

    /// <summary>
    /// 协同客户端
    /// </summary>
    [Guid("AF266142-6468-4D85-BD75-7CF29D5479BD")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IGCTaskClientEvents))]
    public class GCTaskClient : IGCTaskClient
    {
        /// <summary>
        /// 注册同步任务
        /// </summary>
        /// <param name="login">登录</param>
        /// <param name="voucherInfo">单据信息（<voucher gcroutecode="线路ID" cardnumber="卡片编号" voucherid="单据ID" />）</param>
        /// <param name="message">提示（错误）信息</param>
        /// <returns>是否成功</returns>
        public bool Register(clsLogin login, string voucherInfo, out string message)
        {
            // Written through Debug, so the trace appears only in builds with DEBUG defined.
            Debug.WriteLine(string.Format("协同任务注册：{0}", voucherInfo));
            try
            {
                // message is an out parameter and must be assigned before any return; setting it
                // to null first lets the early-success paths below overwrite it with a reason.
                message = null;
                // The connection strings on the static Context are set here, before any route,
                // voucher, group or task lookup below runs.
                InitContext(login);
                // The three values are read as child elements of the root; a missing child makes
                // Element return null and .Value throw, which ends in the catch with a false
                // result.
                XElement infoEle = XElement.Parse(voucherInfo);
                string routeId = infoEle.Element("gcroutecode").Value;
                // An empty route code is not an error: the voucher simply takes no part in
                // collaboration, so the call reports success with an explanatory message.
                if (string.IsNullOrEmpty(routeId))
                {
                    message = "未指定协同路线，将不进行协同处理。";
                    return true;
                }
                GCRoute route = RouteData.GetRoute(routeId);
                // VerifyRoute throws when the route is missing or disabled, so everything below
                // can assume an enabled route.
                VerifyRoute(routeId, route);
                // The card number selects the VoucherInfo for this voucher type; its CardNumber,
                // TraderType and TraderField are used further down.
                VoucherInfo info = VoucherData.GetVoucherInfo(infoEle.Element("cardnumber").Value);
                string voucherId = infoEle.Element("voucherid").Value;
                // long.Parse throws FormatException on a non-numeric voucherid, which the catch
                // turns into false.
                Voucher v = VoucherData.GetVoucherData(info, long.Parse(voucherId), true);
                if (v == null)
                {
                    throw new Exception(string.Format("未找到ID为{0}的单据数据。", voucherId));
                }
                // Route, account and database name are stamped on the voucher before
                // TaskData.Generate and the TaskData lookups below read it; AccId is the login's
                // data source and DbName comes from the account connection string.
                v.GCRouteId = routeId;
                v.AccId = login.DataSource;
                v.DbName = Utils.GetDbName(login.UFDataConnstringForNet);
                // The node whose voucher type matches this card number is where the voucher sits
                // on the route; a voucher type not on the route is reported as success and no task
                // is created.
                RouteNode startNode = route.FindNode(info.CardNumber);
                if (startNode == null)
                {
                    message = "单据未在协同线路流程中。";
                    return true;
                }
                // The current server, data source name and account ID identify this account's
                // control group; string.Format turns a null cServer into an empty string instead
                // of passing null.
                string serverGroupCode = GroupData.GetGroupCode(login,
                    string.Format("{0}", login.cServer), Utils.GetDataSourceName(login.DataSource), login.cAcc_Id);
                Group serverGroup = null;
                if (!string.IsNullOrEmpty(serverGroupCode)) serverGroup = GroupData.GetGroup(login, serverGroupCode);
                // Having no group counts as success (the account is outside group control),
                // whereas a group that exists but is disabled returns false just below.
                if (serverGroup == null)
                {
                    message = "当前账套未设置为集团管控组织。";
                    return true;
                }
                if (!serverGroup.Enabled)
                {
                    message = "当前集团管控组织未启用，无法设置协同路线。";
                    return false;
                }
                v.TraderType = info.TraderType;
                // The trader code is read from the field that VoucherInfo names; an empty code
                // leaves mapping null.
                v.TraderCode = v.GetValue<string>(info.TraderField);
                TraderMapping mapping = null;
                if (!string.IsNullOrEmpty(v.TraderCode))
                {
                    mapping = TraderData.GetMapping(login, serverGroup, v.TraderType, v.TraderCode);
                }
                // Only a collaboration node needs a trader mapping: gcNodeCanGenerate is false
                // exactly when the start node is a collaboration node and no mapping was found,
                // whether because the trader code was empty or because none is defined.
                bool gcNodeCanGenerate = true;
                if (startNode.IsGCNode)
                    gcNodeCanGenerate = mapping != null;
                Group targetGroup = null;
                //根据锚点查找，锚点不存在时，派发新项目中再按cardnumber查（兼容老数据）
                GCTask task = TaskData.GetTask(v.AccId, routeId, v.CardNumber, v.VoucherId);
                if (task == null)
                {
                    // The fallback searches without a route; a task found this way was not matched
                    // on the requested route, so it is flagged RouteChanged and its cLineNo is
                    // moved to the new route ID before the update below.
                    task = TaskData.GetTask(v.AccId, null, v.CardNumber, v.VoucherId);
                    if (task != null)
                    {
                        task.RouteChanged = true;
                        task.cLineNo = routeId;
                    }
                }
                // An existing task is re-registered in place. A collaboration node goes back to
                // Prepare, waiting for final approval, because the voucher was edited. A plain node
                // is set straight to Successed.
                if (task != null)
                {
                    // The stored voucher number is refreshed from the current voucher data on
                    // every re-registration.
                    task.cVoucherNo = v.VoucherCode;
                    if (startNode.IsGCNode)
                    {
                        // An existing task on a collaboration node still needs a mapping whose
                        // receiving group exists and is enabled; each failed check throws, so the
                        // catch returns false with the message.
                        if (!gcNodeCanGenerate)
                            throw new Exception("已设置协同路线但未匹配客商对照关系。");

                        // mapping is non-null here because gcNodeCanGenerate was checked just
                        // above; GetTarget(v.TraderType) supplies the group code looked up as the
                        // receiving group.
                        targetGroup = GroupData.GetGroup(login, mapping.GetTarget(v.TraderType).GroupCode);
                        if (targetGroup == null)
                            throw new Exception("当前客商映射关系对应的接收组织不存在。");
                        if (!targetGroup.Enabled)
                            throw new Exception("当前客商映射关系对应的接收组织未启用。");
                        task.cStatus = Utils.Value(TaskStatus.Prepare);
                        task.cErrorDesc = "单据已修改，等待终审";
                    }
                    else
                    {
                        task.cStatus = Utils.Value(TaskStatus.Successed);
                        task.cErrorDesc = "单据已修改";
                    }

                    // No new task is added for a voucher that already has one, so repeated saves
                    // of the same voucher keep a single task; TaskData.Update's result and message
                    // are returned.
                    return TaskData.Update(task, out message, "注册");
                }
                else
                {
                    // For a new task the mapping check comes first; on a plain node
                    // gcNodeCanGenerate is always true, so only collaboration nodes can throw
                    // here.
                    if (!gcNodeCanGenerate)
                        throw new Exception("已设置协同路线但未匹配客商对照关系。");
                    if (startNode.IsGCNode)
                    {
                        // Inside this branch mapping is always non-null, since gcNodeCanGenerate
                        // was true; the receiving-group checks are the same ones applied to an
                        // existing task.
                        if (mapping != null)
                        {
                            targetGroup = GroupData.GetGroup(login, mapping.GetTarget(v.TraderType).GroupCode);
                            if (targetGroup == null)
                                throw new Exception("当前客商映射关系对应的接收组织不存在。");
                            if (!targetGroup.Enabled)
                                throw new Exception("当前客商映射关系对应的接收组织未启用。");
                        }
                    }
                    // Node number 0 starts the route, so its task is generated with no main task;
                    // the server group's code goes into cPk, which Reset later uses to find the
                    // group again.
                    if (startNode.Number == 0)
                    {
                        GCTask newTask = TaskData.Generate(v, route, startNode, null);
                        newTask.cPk = serverGroup.Code;
                        return TaskData.Add(newTask, out message);
                    }
                    GCTask mainTask = null;
                    // A later node must be attached to the route's main task. When the
                    // ROOT_TASK_ID environment variable is set in this process, it names that task
                    // directly; long.Parse throws on a non-numeric value, and a task that is not
                    // found falls through to the lookup below.
                    string taskId = Environment.GetEnvironmentVariable("ROOT_TASK_ID");
                    if (!string.IsNullOrEmpty(taskId))
                    {
                        mainTask = TaskData.GetTask(long.Parse(taskId));
                    }
                    if (mainTask == null)
                    {
                        // GCSourceId is read from the first body row (row 0); with no rows, no
                        // such field or a null value GetValue gives null, and the check fails.
                        object sid = v.GetValue<int?>("GCSourceId", 0);
                        // sid + "" is empty only when sid is null, because a boxed int always
                        // prints digits (0 gives "0"); so this throws exactly when GCSourceId is
                        // missing.
                        if (string.IsNullOrEmpty(sid + "")) throw new Exception("单据在协同路线中但未携带协同起始单据ID。");

                        // The main task is searched under the first node's voucher type, so its
                        // card number is taken from the route's first node.
                        string startCardNumber = route.Nodes.First().Voucher.CardNumber;
                        string srcGroupCode = null;
                        // When the start node's bOtherUnit equals the first node's, the main task
                        // is looked up under this account's own group; otherwise the source group
                        // comes from the trader mapping or from TraderData.GetStartGroupCode.
                        if (startNode.Entity.bOtherUnit == route.Nodes.First().Entity.bOtherUnit)
                            srcGroupCode = serverGroup.Code;
                        else
                        {
                            if (mapping != null)
                            {
                                // For a vendor-type trader the source group is the mapping's
                                // customer group; for any other trader type it is the vendor
                                // group.
                                srcGroupCode = v.TraderType == TraderType.Vender ? mapping.Customer.GroupCode : mapping.Vender.GroupCode;
                            }
                            else
                                srcGroupCode = TraderData.GetStartGroupCode(login, serverGroup, v.TraderType, v.TraderCode);
                            if (string.IsNullOrEmpty(srcGroupCode)) throw new Exception("无法根据客商对照关系确定协同起始组织。");
                        }
                        // The main task is matched on source group, first card number, route and
                        // the GCSourceId carried by this voucher; when it is not found, the inner
                        // exception records those four values for diagnosis.
                        mainTask = TaskData.GetMainTask(srcGroupCode, startCardNumber, routeId, sid);
                        if (mainTask == null)
                        {
                            throw new Exception("无法定位单据协同主任务。", new Exception(string.Format("Group={0},cardNumber={1},RouteId={2},SourceID={3}", srcGroupCode, startCardNumber, routeId, sid)));
                        }
                    }
                    
                    // The sub task is generated with mainTask as its parent argument and is stored
                    // under this account's group code, the same way a start task is.
                    GCTask newSubTask = TaskData.Generate(v, route, startNode, mainTask);
                    newSubTask.cPk = serverGroup.Code;
                    return TaskData.Add(newSubTask, out message);
                }
            }
            catch (Exception ex)
            {
                // Every failure in registration ends here, including the deliberate throws above:
                // the exception text becomes message and the result is false.
                Debug.WriteLine(string.Format("协同任务注册异常：{0}", ex));
                message = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 中止
        /// </summary>
        /// <param name="login">登录</param>
        /// <param name="voucherInfo">单据信息</param>
        /// <param name="message">提示信息</param>
        /// <returns>是否成功</returns>
        public bool Abort(clsLogin login, string voucherInfo, out string message)
        {
            try
            {
                message = null;
                InitContext(login);
                XElement infoEle = XElement.Parse(voucherInfo);
                string routeId = infoEle.Element("gcroutecode").Value;
                string cardnumber = infoEle.Element("cardnumber").Value;
                string voucherId = infoEle.Element("voucherid").Value;
                // Unlike Register, the lookup always includes the route and has no route-less
                // fallback; a missing task counts as success.
                GCTask task = TaskData.GetTask(login.DataSource, routeId, cardnumber, voucherId);
                if (task != null)
                {
                    // A collaboration task that already reached Successed cannot be aborted; plain
                    // tasks and unfinished collaboration tasks can.
                    if (task.bGCTask && task.cStatus == Utils.Value(TaskStatus.Successed))
                        throw new Exception("单据已完成协同，无法取消。");
                    task.cErrorDesc = "单据已删除";
                    task.cStatus = Utils.Value(TaskStatus.Abort);
                    // The parent is changed only after this task's update succeeds; a failed
                    // update returns false with TaskData's message.
                    if (TaskData.Update(task, out message, "终止"))
                    {
                        if(task.fatherId.HasValue&&task.cSourceId.HasValue)
                        {
                            // The parent is found by fatherId, the source ID and an iGride one
                            // less than this task's; for example, a task at 2 looks for its parent
                            // at 1.
                            GCTask parentTask = TaskData.GetTask(task.fatherId.Value, task.cSourceId.Value, task.iGride - 1);
                            // Only a collaboration parent is aborted, with a message naming this
                            // voucher's ID, type and account; a plain or missing parent leaves the
                            // result true.
                            if (parentTask != null && parentTask.bGCTask)
                            {
                                parentTask.cErrorDesc = string.Format("协同单据{0}[{1}]在账套[{2}]中已删除。", task.cVoucherId, task.cVoucherType,task.cAccId);
                                parentTask.cStatus = Utils.Value(TaskStatus.Abort);
                                return TaskData.Update(parentTask, out message, "终止");
                            }
                        }
                    }
                    else return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 同意
        /// </summary>
        /// <param name="login">登录</param>
        /// <param name="voucherInfo">单据信息</param>
        /// <param name="message">提示信息</param>
        /// <returns>是否成功</returns>
        public bool Submit(clsLogin login, string voucherInfo, out string message)
        {
            try
            {
                message = null;
                InitContext(login);
                XElement infoEle = XElement.Parse(voucherInfo);
                string routeId = infoEle.Element("gcroutecode").Value;
                string cardnumber = infoEle.Element("cardnumber").Value;
                string voucherId = infoEle.Element("voucherid").Value;
                GCTask task = TaskData.GetTask(login.DataSource, routeId, cardnumber, voucherId);
                if (task != null)
                {
                    // A collaboration task moves to Ready, ready to be pushed downstream. A
                    // plain task is finished as soon as it receives final approval.
                    task.cStatus = task.bGCTask ? Utils.Value(TaskStatus.Ready) : Utils.Value(TaskStatus.Successed);
                    task.cErrorDesc = task.bGCTask ? "单据已终审，等待协同" : "单据已终审";
                    // The voucher itself is not re-read here; the status change rests on the call
                    // alone.
                    return TaskData.Update(task, out message, "终审");
                }
                // With no task the voucher was never registered, so approval is reported as
                // success and nothing is updated.
                return true;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 回退
        /// </summary>
        /// <param name="login">登录</param>
        /// <param name="voucherInfo">单据信息</param>
        /// <param name="message">提示信息</param>
        /// <param name="force">强制标志：如果为false，不允许回退已经完成协同的单据；否则，可以对已经完成协同的单据回退</param>
        /// <returns>是否成功</returns>
        public bool Rollback(clsLogin login, string voucherInfo, out string message, bool force = false)
        {
            try
            {
                message = null;
                InitContext(login);
                XElement infoEle = XElement.Parse(voucherInfo);
                string routeId = infoEle.Element("gcroutecode").Value;
                string cardnumber = infoEle.Element("cardnumber").Value;
                string voucherId = infoEle.Element("voucherid").Value;
                GCTask task = TaskData.GetTask(login.DataSource, routeId, cardnumber, voucherId);
                if (task != null)
                {
                    // Without force, a completed collaboration task blocks rollback; with force
                    // set to true the task is reset whatever its status.
                    if (task.bGCTask && task.cStatus == Utils.Value(TaskStatus.Successed) && !force) throw new Exception("单据已完成协同任务，无法回退。");
                    VoucherInfo info = VoucherData.GetVoucherInfo(infoEle.Element("cardnumber").Value);
                    // The voucher is re-read to tell a deleted voucher, which aborts the task,
                    // from one that still exists.
                    Voucher v = VoucherData.GetVoucherData(info, long.Parse(voucherId), false);
                    if (v == null)
                    {
                        task.cErrorDesc = "单据已删除";
                        task.cStatus = Utils.Value(TaskStatus.Abort);
                    }
                    else
                    {
                        object audit = v.GetValue<object>(info.AuditField);
                        // A voucher that still exists puts a collaboration task back to Prepare to
                        // wait for final approval again, while a plain task stays Successed.
                        task.cStatus = task.bGCTask ? Utils.Value(TaskStatus.Prepare) : Utils.Value(TaskStatus.Successed);
                        task.cErrorDesc = task.bGCTask ? "单据已保存，等待终审" : "单据已保存";
                    }
                    return TaskData.Update(task, out message, "回退");
                }
                return true;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
        }
        /// <summary>
        /// 恢复
        /// </summary>
        /// <param name="login"></param>
        /// <param name="voucherInfo"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public bool Resume(clsLogin login, string voucherInfo, out string message)
        {
            try
            {
                message = null;
                InitContext(login);
                XElement infoEle = XElement.Parse(voucherInfo);
                string routeId = infoEle.Element("gcroutecode").Value;
                string cardnumber = infoEle.Element("cardnumber").Value;
                string voucherId = infoEle.Element("voucherid").Value;
                GCTask task = TaskData.GetTask(login.DataSource, routeId, cardnumber, voucherId);
                if (task != null)
                {
                    // The voucher's current state decides the new status, so the same code serves
                    // an aborted, prepared or ready task.
                    VoucherInfo info = VoucherData.GetVoucherInfo(infoEle.Element("cardnumber").Value);
                    Voucher v = VoucherData.GetVoucherData(info, long.Parse(voucherId), false);
                    if (v == null)
                    {
                        task.cErrorDesc = "单据已删除";
                        task.cStatus = Utils.Value(TaskStatus.Abort);
                    }
                    else
                    {
                        object audit = v.GetValue<object>(info.AuditField);
                        // audit + "" is empty only for a null or empty audit value, so any filled
                        // audit field counts as final approval and gives Ready for a collaboration
                        // task.
                        if (audit + "" != "" )
                        {
                            task.cStatus = task.bGCTask ? Utils.Value(TaskStatus.Ready) : Utils.Value(TaskStatus.Successed);
                            task.cErrorDesc = task.bGCTask ? "单据已终审，等待协同" : "单据已终审";
                        }
                        else
                        {
                            task.cStatus = task.bGCTask ? Utils.Value(TaskStatus.Prepare) : Utils.Value(TaskStatus.Successed);
                            task.cErrorDesc = task.bGCTask ? "单据已保存，等待终审" : "单据已保存";
                        }
                    }
                    return TaskData.Update(task, out message, "恢复");
                }
                else
                {
                    // A voucher without a task is registered from scratch; Register's result and
                    // message are passed back unchanged.
                    return Register(login, voucherInfo, out message);
                }
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
        }

        #region 查询接口

        /// <summary>
        /// 根据任务ID强制重置任务下发
        /// </summary>
        /// <param name="login"></param>
        /// <param name="taskId"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public bool Reset(clsLogin login, int taskId, out string message)
        {
            try
            {
                message = null;
                InitContext(login);

                // Reset starts from a task ID instead of voucherInfo, so the voucher can live in
                // another account; its location comes from the task's group, account and database
                // name.
                GCTask task = TaskData.GetTask(taskId);
                if (task == null) throw new Exception(string.Format("未找到ID为{0}的协同任务。", taskId));
                // cPk holds the group code that Register stored when it created the task.
                Group group = GroupData.GetGroup(login, task.cPk);
                if (group == null)
                {
                    throw new Exception("单据所属组织在当前主账套内未定义。");
                }
                VoucherInfo info = VoucherData.GetVoucherInfo(task.cVoucherType);
                // cVoucherId.Value throws InvalidOperationException when the task has no voucher
                // ID; the connection string is built from the group's app server and the task's
                // account and database, so the voucher is read where the task was created rather
                // than through the login's account.
                Voucher v = VoucherData.GetVoucherData(info, task.cVoucherId.Value, false, Context.GetSqlConnStr(group.AppServer, task.cAccId, task.cDatabaseName));
                if (v == null)
                {
                    task.cErrorDesc = "单据已删除";
                    task.cStatus = Utils.Value(TaskStatus.Abort);
                }
                else
                {
                    object audit = v.GetValue<object>(info.AuditField);
                    // The status rule matches Resume, so a reset task ends in the same state a
                    // resumed one would; keep the two in step when changing either.
                    if (audit + "" != "")
                    {
                        task.cStatus = task.bGCTask ? Utils.Value(TaskStatus.Ready) : Utils.Value(TaskStatus.Successed);
                        task.cErrorDesc = task.bGCTask ? "单据已终审，等待协同" : "单据已终审";
                    }
                    else
                    {
                        task.cStatus = task.bGCTask ? Utils.Value(TaskStatus.Prepare) : Utils.Value(TaskStatus.Successed);
                        task.cErrorDesc = task.bGCTask ? "单据已保存，等待终审" : "单据已保存";
                    }
                }
                return TaskData.Update(task, out message, "重发");
            }
            catch (Exception ex)
            {
                // Failures are prefixed here, so callers see a reset-failure text rather than the
                // bare exception message.
                message = string.Format("无法重置任务:{0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 返回单据是否为集团协调单据
        /// </summary>
        /// <param name="login">登录</param>
        /// <param name="voucherInfo">单据信息</param>
        /// <param name="message">提示信息</param>
        /// <returns>是否为集团协调单据</returns>
        public bool IsGCVoucher(clsLogin login, string voucherInfo, out string message)
        {
            try
            {
                message = null;
                InitContext(login);
                XElement infoEle = XElement.Parse(voucherInfo);
                string routeId = infoEle.Element("gcroutecode").Value;
                // Each negative outcome returns false with a reason; unlike Register, a missing or
                // disabled route is not raised as an exception.
                if (string.IsNullOrEmpty(routeId))
                {
                    message = "未指定协同路线。";
                    return false;
                }
                GCRoute route = RouteData.GetRoute(routeId);
                if (route == null || !route.Enabled)
                {
                    message = "协同线路已停用。";
                    return false;
                }
                VoucherInfo info = VoucherData.GetVoucherInfo(infoEle.Element("cardnumber").Value);
                string voucherId = infoEle.Element("voucherid").Value;
                Voucher v = VoucherData.GetVoucherData(info, long.Parse(voucherId), false);
                if (v == null)
                {
                    throw new Exception(string.Format("未找到ID为{0}的单据数据。", voucherId));
                }
                v.GCRouteId = routeId;
                v.AccId = login.DataSource;
                v.DbName = Utils.GetDbName(login.UFDataConnstringForNet);
                RouteNode startNode = route.FindNode(info.CardNumber);
                if (startNode == null)
                {
                    message = "单据未在协同线路流程中。";
                    return false;
                }
                string serverGroupCode = GroupData.GetGroupCode(login,
                    string.Format("{0}", login.cServer), Utils.GetDataSourceName(login.DataSource), login.cAcc_Id);
                Group serverGroup = null;
                if (!string.IsNullOrEmpty(serverGroupCode)) serverGroup = GroupData.GetGroup(login, serverGroupCode);
                if (serverGroup == null)
                {
                    message = "当前账套未设置为集团管控组织。";
                    return false;
                }
                bool gcNodeCanGenerate = true;
                // The trader mapping is required only for a collaboration start node, as in
                // Register; here an empty trader code counts as no mapping.
                if (startNode.IsGCNode)
                {
                    v.TraderType = info.TraderType;
                    v.TraderCode = v.GetValue<string>(info.TraderField);
                    if (string.IsNullOrEmpty(v.TraderCode)) gcNodeCanGenerate = false;
                    else
                    {
                        TraderMapping mapping = TraderData.GetMapping(login, serverGroup, v.TraderType, v.TraderCode);
                        gcNodeCanGenerate = mapping != null;
                    }
                }
                if (!gcNodeCanGenerate)
                {
                    message = "单据不符合协同规则。";
                    return false;
                }

                List<RouteNode> nodeList = route.Nodes.ToList();
                // lastNode is the last node whose bOtherUnit matches the start node's. The scan
                // covers nodes strictly after the start node and strictly before lastNode. With
                // nodes A(false), B(true), C(false) and the start at A, lastNode is C, only B is
                // checked, and its different bOtherUnit makes the result true. When lastNode is
                // the start node itself the range is empty and the result is false.
                RouteNode lastNode = nodeList.LastOrDefault(n => n.Entity.bOtherUnit == startNode.Entity.bOtherUnit);
                //1.遍历该节点及后续节点
                for (int i = nodeList.IndexOf(startNode) + 1; i < nodeList.IndexOf(lastNode); i++)
                {
                    //2.如果该节点类型组织管控类型与主节点不同
                    if (nodeList[i].Entity.bOtherUnit != startNode.Entity.bOtherUnit)
                    {
                        //3.跳出循环
                        message = "单据后续业务流程有跨组织协同节点。";
                        // The first node with a different bOtherUnit decides the answer, so the
                        // rest of the range is not examined.
                        return true;
                    }
                }
                message = "单据后续业务流程没有跨组织协同节点。";
                return false;
            }
            catch (Exception ex)
            {
                message = string.Format("无法获取单据协同状态:{0}", ex.Message);
                // An exception yields true, so a caller that cannot determine the state treats the
                // voucher as a collaboration voucher; the message carries the reason.
                return true;
            }
        }



        #endregion

        #region 辅助

        /// <summary>
        /// 获取单据状态
        /// </summary>
        /// <param name="login">登录</param>
        /// <param name="voucherInfo">单据信息</param>
        /// <param name="message">提示信息</param>
        /// <returns>是否成功</returns>
        public string GetStatus(clsLogin login, string voucherInfo, out string message)
        {
            try
            {
                message = null;
                InitContext(login);
                XElement infoEle = XElement.Parse(voucherInfo);
                string routeId = infoEle.Element("gcroutecode").Value;
                string cardnumber = infoEle.Element("cardnumber").Value;
                string voucherId = infoEle.Element("voucherid").Value;

                GCTask task = TaskData.GetTask(login.DataSource, routeId, cardnumber, voucherId);
                // Returns the task's raw cStatus, or null when no task exists; the catch also
                // returns null, and message tells the two apart because it stays null when no task
                // is found.
                return task?.cStatus;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// 校验路线
        /// </summary>
        /// <param name="routeId"></param>
        /// <param name="route"></param>
        private static void VerifyRoute(string routeId, GCRoute route)
        {
            // Throws instead of returning a flag, so Register's catch turns a missing or disabled
            // route into a false result with this message.
            if (route == null)
                throw new Exception(string.Format("未找到ID为{0}的协同路线。", routeId));
            if (!route.Enabled)
                throw new Exception(string.Format("协同线路[{0}]已停用。", route.Name));
        }
        #endregion

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="login">登录</param>
        private void InitContext(clsLogin login)
        {
            // The system connection string is derived from the account connection string by
            // changing only the initial catalog to ufsystem, keeping the server and credentials.
            SqlConnectionStringBuilder csb = new SqlConnectionStringBuilder(login.UFDataConnstringForNet);
            csb.InitialCatalog = "ufsystem";
            Context.Init(login.UFDataConnstringForNet,
                csb.ConnectionString,
                login.UfDbPath);
            // The main server is looked up only when Context has none yet; GetGroup(login)
            // supplies its app server and data source, and a null group leaves it unset.
            if(string.IsNullOrEmpty(Context.MainSysConnStr))
            {
                Group grp = GroupData.GetGroup(login);
                if (grp != null) Context.SetMainServer(grp.AppServer, grp.DataSource);
            }
        }
    }
    #endregion
}
