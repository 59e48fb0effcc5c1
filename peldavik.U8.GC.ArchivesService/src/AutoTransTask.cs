/*
 * Carries one archive synchronisation task from a source account database to a target one and
 * records the outcome on the task. Execute finds the source group and checks that the table is set
 * to cooperate. It then reads the record to send, logs into the target group through the shared
 * TaskContext, and uses a late-bound COM object plus table-specific data helpers to delete, insert
 * or update the record. Apart from the non-cooperating early return and a failure while recording
 * a failure, each path ends in Abort, Fail or Complete. These set the task's description, persist
 * the new status through UpdateStatus and return the boolean that Execute hands back.
 */
using ADODB;
using System;
using NLog;
using peldavik.U8.GC.ArchivesEntity;
using Context = peldavik.U8.GC.Entity.Context;
using Group = peldavik.U8.GC.Entity.Group;
using GroupData = peldavik.U8.GC.Entity.Data.GroupData;

namespace peldavik.U8.GC.ArchivesService
{
    internal static class AutoTransTask
    {
        static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Returns true when the task completed or the table is not set to cooperate, and false
        /// when it was aborted or failed. The caller's context is left rebuilt for the target
        /// account once that step is reached.
        /// </summary>
        public static bool Execute(this GCTask task, TaskContext context)
        {
            // Declared outside the try so the catch block can add any message a helper had written
            // before an exception was thrown.
            string err = string.Empty;
            try
            {
                bool success = false;
                // "3" takes the delete path, which works from cCodeID alone. Any other value takes
                // the insert or modify path, chosen by the record's StateType.
                string Optype = task.cOperativeType;
                // Stays empty if no branch sets it, and is placed verbatim into the final success
                // or failure message.
                string StateOperative = string.Empty;//产生操作
                // Lowercased only for the table switches, so "Inventory" and "inventory" take the
                // same case; the original cTableName is still passed everywhere else.
                string intable = task.cTableName.ToLower();

                // Both group lookups use context.VBLogin as it was before Rebuild further down
                // replaces it with the target login.
                Group Group = GroupData.GetGroup(context.VBLogin, task.cPk);
                if (Group == null)
                {
                    return task.Abort("档案协同,无法获取主账套。");
                }
                // The OLE DB string is converted to a SQL connection string for the source
                // helpers, with cDatabaseName selecting the database on the source server.
                string srcSqlConn = Context.GetSqlConnStrByOle(Context.GetOleDbConnStr(Group.AppServer, Group.DataSource, task.cDatabaseName));

                //协同类型判断
                if (!ArchivesData.GetBitCooperate(task, srcSqlConn))
                {
                    // Returns without calling Complete, Fail or Abort, so the task's stored status
                    // is not changed.
                    return true;
                }

                Archivesinfo archivesinfo = ArchivesData.GetArchivesInfo(task.cTableName, srcSqlConn);

                //获取要协同的数据
                Archives archives = ArchivesData.GetArchivesData(archivesinfo, task, srcSqlConn);

                // A delete does not need the record, so null data is accepted for Optype "3". For
                // inserts and updates, null means nothing to send and the task is completed, not
                // failed. This also guarantees archives is non-null in the default branch below.
                if (archives == null && Optype != "3")
                {
                    return task.Complete(string.Format("[{0}]档案[{1}]协同完成，未获取到下发数据：目标 ={2}@{3}",
                         archivesinfo.CNTableName, task.cTableName, task.cTargetDatabaseName, task.cTargetAccId));
                }

                //打开目标账套
                Group targetGroup = GroupData.GetGroup(context.VBLogin, task.cTargetPk);

                // The OLE DB form is kept for the ADODB connection used by the person delete; the
                // SQL form is used by the data helpers.
                string destconnstr = Context.GetOleDbConnStr(targetGroup.AppServer, targetGroup.DataSource, task.cTargetDatabaseName);
                string destSqlConn = Context.GetSqlConnStrByOle(destconnstr);
                // Bound late through dynamic, so each member call on this object is resolved at
                // run time, and a binding or COM error surfaces as an exception handled by the
                // catch below.
                dynamic archiveObject = Microsoft.VisualBasic.Interaction.CreateObject("U8SrvTrans.IClsCommon");

                //设置登陆日期
                string datetimestr = string.Empty;
                // The custom format gives a four-digit year, then two-digit month and day, joined
                // by hyphens, whatever the thread culture.
                datetimestr = task.dLandDate.ToString("yyyy-MM-dd");
                // Replaces the shared context's login with the target group's server, its
                // "DataSource@AccId" string (DataSource "ds" with AccId "002" gives "ds@002"), the
                // landing date and its default user.
                context.Rebuild(
                targetGroup.AppServer,
                string.Format("{0}@{1}", targetGroup.DataSource, targetGroup.AccId),
                datetimestr,
                targetGroup.DefaultUser,
                targetGroup.DefaultUserPwd);
                // Must follow Rebuild so that the COM object is initialised with the login of the
                // target account, not the source one.
                archiveObject.InitNew(context.VBLogin);
                switch (Optype)
                {
                    case "3":
                        StateOperative = "[删除]";
                        switch (intable)
                        {
                            // These five tables are deleted through Utils.Delete on the target SQL
                            // connection, not through the COM object.
                            case "hr_ct000":
                            case "tradeclass":
                            case "fitem":
                            case "foreigncurrency":
                            case "customerrank":
                                success = Utils.Delete(task, destSqlConn, ref err);
                                break;
                            case "hr_hi_person":
                                // Person deletes go through TransHrPerson with an XML document
                                // whose opt attribute is '3' and whose cpsn_num element carries
                                // the task's code.
                                string xmldoc = string.Format("<hr_hi_person opt='3'><cpsn_num>{0}</cpsn_num></hr_hi_person>", task.cCodeID);
                                ADODB.Connection dstConn1 = new ADODB.Connection();
                                // A separate ADODB connection is opened with the OLE DB string;
                                // the finally block closes it even when TransHrPerson throws.
                                dstConn1.Open(destconnstr, "", "", -1);
                                try
                                {
                                    success = archiveObject.TransHrPerson(context.VBLogin, dstConn1, xmldoc, task.cTableName, ref err, "Hr");
                                }
                                finally
                                {
                                    dstConn1.Close();
                                }
                                break;
                            default:
                                // The generic delete identifies the row by cCodeID matched against
                                // the cIDFieldName column of cTableName.
                                success = archiveObject.Delete(task.cCodeID, task.cIDFieldName, task.cTableName, ref err, "gcsysnarchive");
                                break;
                        }

                        break;
                    default:

                        // archives cannot be null here, because a null record with any Optype
                        // other than "3" has already returned above.
                        log.Info("档案协同新增修改archives.RowInfo开始初始化:" + archives.RowXml);

                        // A StateType other than "1" or "2" matches no case. success then stays false
                        // and StateOperative stays empty, so the task is marked failed.
                        switch (Utils.Value(archives.StateType))
                        {
                            case "1":
                                StateOperative = "[新增]";
                                switch (intable)
                                {
                                    case "hr_ct000":
                                        // These table types are written from typed data carried on
                                        // the archives object rather than from RowXml.
                                        success = HR_CT000Data.Add(archives.HRPTyep, destSqlConn, ref err);
                                        break;
                                    case "hr_hi_person":
                                        // The main person row is written first; on failure the
                                        // break leaves success false and no related rows are
                                        // written.
                                        success = archiveObject.Add(archives.RowXml, archives.TableName, ref err);
                                        if (!success) break;
                                        // Collects the messages of the six related-row helpers. If
                                        // the picture and bank account steps report "A" and "B",
                                        // err ends up as "AB".
                                        string emsg = string.Empty;
                                        bool pic = HR_CT000Data.AddPersonPicture(task, archives.personpic, destSqlConn, ref err);
                                        // err is cleared after each helper so the next one starts
                                        // empty and no message is collected twice.
                                        if (err != "")
                                        {
                                            emsg += err;
                                            err = "";
                                        }
                                        bool job = HR_CT000Data.Add_hr_hi_jobinfo(task, archives.HR_hi_jobinfos, destSqlConn, ref err);
                                        if (err != "")
                                        {
                                            emsg += err;
                                            err = "";
                                        }
                                        bool ba = HR_CT000Data.Add_HR_HI_BankAccount(task, archives.HR_HI_BankAccount, destSqlConn, ref err);
                                        if (err != "")
                                        {
                                            emsg += err;
                                            err = "";
                                        }
                                        bool pc = HR_CT000Data.Add_HR_TM_PersonDutyClass(task, archives.HR_TM_PersonDutyClass, destSqlConn, ref err);
                                        if (err != "")
                                        {
                                            emsg += err;
                                            err = "";
                                        }
                                        bool p = HR_CT000Data.AddPerson(task, archives.person, destSqlConn, ref err);
                                        if (err != "")
                                        {
                                            emsg += err;
                                            err = "";
                                        }
                                        bool u = HR_CT000Data.AddUserhrpersoncontro(task, archives.userhrpersoncontro, destSqlConn, ref err);
                                        if (err != "")
                                        {
                                            emsg += err;
                                            err = "";
                                        }
                                        // All six helpers must return true. A helper that returns
                                        // true but writes a message has that text dropped, and one
                                        // that returns false without a message leaves the failure
                                        // reason empty.
                                        if (pic && job && ba && pc && p && u) success = true;
                                        else
                                        {
                                            err = emsg;
                                            success = false;
                                        }
                                        break;
                                    case "fitem":
                                        success = AFitemData.Add(archives.FItem, destSqlConn, ref err);
                                        break;
                                    case "tradeclass":
                                        success = TradeClassData.Add(archives.TCs, destSqlConn, ref err);
                                        break;
                                    case "foreigncurrency":
                                        success = ForeigncurrencyData.Add(archives.BZ, destSqlConn, ref err);
                                        break;
                                    case "customerrank":
                                        success = CustomerRankData.Add(archives.CRK, destSqlConn, ref err);
                                        break;
                                    case "inventory":
                                        // The picture is written only after the main row succeeds,
                                        // and success then reflects the picture step alone.
                                        success = archiveObject.Add(archives.RowXml, archives.TableName, ref err);
                                        if (!success) break;
                                        success = InventoryPicData.Add(task, archives.Pic, destSqlConn, ref err);
                                        break;
                                    case "sa_invuprice":
                                        // Receives the whole archives object and the task. This
                                        // case exists only for inserts; a modify of sa_invuprice
                                        // falls to the default Modify.
                                        success = InvpriceData.InvpriceAdd(task, archives, destSqlConn, ref err);
                                        break;
                                    case "customer":
                                        success = archiveObject.Add(archives.RowXml, archives.TableName, ref err);
                                        if (!success) break;
                                        success = CustomerPicData.Add(task, archives.CusPic, destSqlConn, ref err);
                                        break;
                                    default:
                                        success = archiveObject.Add(archives.RowXml, archives.TableName, ref err);
                                        break;
                                }

                                break;
                            case "2":
                                StateOperative = "[修改]";
                                switch (intable)
                                {
                                    case "hr_ct000":
                                        // For this table and the next four, a modify calls the
                                        // same Add helpers as an insert.
                                        success = HR_CT000Data.Add(archives.HRPTyep, destSqlConn, ref err);
                                        break;
                                    case "hr_hi_person":
                                        string emsg = string.Empty;
                                        // If Modify fails, success is still false from its
                                        // initialisation, so the task fails with the Modify
                                        // message in err.
                                        if (!archiveObject.Modify(archives.RowXml, archives.TableName, ref err)) break;
                                        bool pic = HR_CT000Data.AddPersonPicture(task, archives.personpic, destSqlConn, ref err);
                                        if (err != "")
                                        {
                                            emsg += err;
                                            err = "";
                                        }
                                        bool job = HR_CT000Data.Add_hr_hi_jobinfo(task, archives.HR_hi_jobinfos, destSqlConn, ref err);
                                        if (err != "")
                                        {
                                            emsg += err;
                                            err = "";
                                        }
                                        bool ba = HR_CT000Data.Add_HR_HI_BankAccount(task, archives.HR_HI_BankAccount, destSqlConn, ref err);
                                        if (err != "")
                                        {
                                            emsg += err;
                                            err = "";
                                        }
                                        bool pc = HR_CT000Data.Add_HR_TM_PersonDutyClass(task, archives.HR_TM_PersonDutyClass, destSqlConn, ref err);
                                        if (err != "")
                                        {
                                            emsg += err;
                                            err = "";
                                        }
                                        bool p = HR_CT000Data.AddPerson(task, archives.person, destSqlConn, ref err);
                                        if (err != "")
                                        {
                                            emsg += err;
                                            err = "";
                                        }
                                        bool u = HR_CT000Data.AddUserhrpersoncontro(task, archives.userhrpersoncontro, destSqlConn, ref err);
                                        if (err != "")
                                        {
                                            emsg += err;
                                            err = "";
                                        }
                                        // Same all-or-nothing rule as for inserts: any false
                                        // result replaces err with the collected messages.
                                        if (pic && job && ba && pc && p && u) success = true;
                                        else
                                        {
                                            err = emsg;
                                            success = false;
                                        }
                                        break;
                                    case "fitem":
                                        success = AFitemData.Add(archives.FItem, destSqlConn, ref err);
                                        break;
                                    case "tradeclass":
                                        success = TradeClassData.Add(archives.TCs, destSqlConn, ref err);
                                        break;
                                    case "foreigncurrency":
                                        success = ForeigncurrencyData.Add(archives.BZ, destSqlConn, ref err);
                                        break;
                                    case "customerrank":
                                        success = CustomerRankData.Add(archives.CRK, destSqlConn, ref err);
                                        break;
                                    case "inventory":
                                        // Same as for persons: a failed Modify leaves success false
                                        // and skips the picture step.
                                        if (!archiveObject.Modify(archives.RowXml, archives.TableName, ref err)) break;
                                        success = InventoryPicData.Add(task, archives.Pic, destSqlConn, ref err);
                                        break;
                                    case "customer":
                                        if (!archiveObject.Modify(archives.RowXml, archives.TableName, ref err)) break;
                                        success = CustomerPicData.Add(task, archives.CusPic, destSqlConn, ref err);
                                        break;
                                    default:
                                        // Covers every table without its own case above,
                                        // sa_invuprice included.
                                        success = archiveObject.Modify(archives.RowXml, archives.TableName, ref err);
                                        break;
                                }
                                break;
                        }

                        break;
                }

                // Reaching here with success false covers helper failures as well as a StateType
                // that no case matched.
                if (success)
                {
                    return task.Complete(string.Format("[{0}]档案[{1}]完成{2}[{3}]协同：目标={4}@{5}",
                        archivesinfo.CNTableName, task.cTableName, StateOperative, task.cCodeID, task.cTargetDatabaseName, task.cTargetAccId));
                }
                // Unlike the success message, this names only the target account id, and it
                // appends whatever text err holds at this point.
                return task.Fail(string.Format("{0}档案[{1}]{2}[{3}]目标={4}协同错误。原因：{5}",
                    archivesinfo.CNTableName, task.cTableName, StateOperative, task.cCodeID, task.cTargetAccId, err));
            }
            catch (Exception exp)
            {
                // Fail persists the status through TaskData.Update, which can throw in its turn.
                // In that case both exceptions are logged and false is returned without the task's
                // status being changed.
                try
                {
                    return task.Fail("档案协同发生异常。" + err, exp);
                }
                catch (Exception ex)
                {
                    log.Error(
                        string.Format("档案协同发生异常：{0}\n", ex) +
                        string.Format("引发此异常的内部异常信息：{0}", exp));
                    return false;
                }
            }
        }

        /// <summary>
        /// Writes the status code to the task and persists the whole task. Only a Failed status
        /// changes the error count.
        /// </summary>
        private static void UpdateStatus(this GCTask task, TaskStatus status)
        {
            task.cStatus = status.Value();
            string msg;
            // 对于失败修改失败计数次。
            if (status == TaskStatus.Failed) task.iErrorCounts = (task.iErrorCounts ?? 0) + 1;
            TaskData.Update(task, out msg, "更新[自动]");
            // msg null means Update gave no message, and the fallback text is logged instead.
            log.Info(string.Format("档案协同任务更新为{0}[{1}]：{2}", status.Value(), status, msg ?? "状态更新成功"));
        }

        /// <summary>
        /// Logs the reason at info level only and returns false so Execute reports the task as not
        /// done.
        /// </summary>
        private static bool Abort(this GCTask task, string message)
        {
            log.Info(message);
            task.cErrorDesc = message;
            // 不改变失败任务次数
            task.UpdateStatus(TaskStatus.Aborted);
            log.Warn("档案未协同。");
            return false;
        }

        private static bool Fail(this GCTask task, string message, Exception ex = null)
        {
            // With no exception the message is logged followed by a single space.
            log.Error(string.Format("{0} {1}", message, ex));
            task.cErrorDesc = message;
            task.UpdateStatus(TaskStatus.Failed);
            log.Warn("档案未协同。");
            return false;

        }

        /// <summary>
        /// The success text is also stored in cErrorDesc, so that field holds the last outcome
        /// message whether the task succeeded or not.
        /// </summary>
        private static bool Complete(this GCTask task, string message)
        {
            task.cErrorDesc = message;
            task.UpdateStatus(TaskStatus.Success);
            log.Info(string.Format("档案协同成功:{0}", message));
            return true;
        }
    }
}
