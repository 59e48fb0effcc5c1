/*
 * Reads and updates sync tasks in the main system database's task log through Dapper, opening a
 * fresh connection from Context for each call. Status values are stored as the integer text
 * produced by Utils.Value.
 */
namespace peldavik.U8.GC.ArchivesEntity
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Dapper;
    using Context = peldavik.U8.GC.Entity.Context;

    /// <summary>
    /// 档案协同任务（主系统库GC_ArchivesTaskLog）
    /// </summary>
    public static class TaskData
    {
        /// <summary>
        /// 取得指定状态的档案协同任务，按任务号排序
        /// </summary>
        public static IEnumerable<GCTask> GetTask(TaskStatus status)
        {
            using (var conn = Context.GetMainSysConn())
            {
                conn.Open();
                // Status is compared as text, e.g. TNew as "0". ToList materializes the rows
                // before the connection is disposed.
                return conn.Query<GCTask>("select * from GC_ArchivesTaskLog where cStatus = @cStatus order by autoId", new { cStatus = status.Value() }).ToList();
            }
        }

        /// <summary>
        /// 保存任务的状态、失败次数与说明；成功时message为null
        /// </summary>
        public static bool Update(GCTask task, out string message, string action = null)
        {
            message = null;
            try
            {
                using (var conn = Context.GetMainSysConn())
                {
                    conn.Open();
                    // Dapper binds the task's same-named properties, and the modify time comes
                    // from the database clock.
                    conn.Execute("update GC_ArchivesTaskLog set cStatus = @cStatus, iErrorCounts = @iErrorCounts, cErrorDesc = @cErrorDesc, dMakeTime = getdate() where autoId = @autoId", task);
                }
                return true;
            }
            catch (Exception ex)
            {
                // When no action is given, the default update wording is used.
                message = $"档案协同任务{action ?? "更新"}失败:{ex.Message}";
                return false;
            }
        }
    }
}
