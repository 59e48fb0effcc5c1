/*
 * Queue task that re-checks every task in Prepare status against its source document through
 * AutoUpdate, moving it to Ready, Prepare or Abort. All tasks share one TaskContext, because
 * AutoUpdate uses it only to look up groups and never rebuilds it.
 */
using NLog;
using System;
using System.Linq;
using peldavik.U8.GC.Entity;
using peldavik.U8.GC.Entity.Data;
using peldavik.U8.GC.Service.Biz;
using peldavik.U8.GC.Service.Core;

namespace peldavik.U8.GC.Service.Trans
{
    class AutoUpdateTask : AutoTask
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        public override void Run()
        {
            log.Info("==================================================");
            log.Info("开始执行单据状态同步。");

            TaskContext context = null;

            try
            {
                context = TaskContext.Init();
                if (context == null) throw new Exception("环境上下文初始化异常。");

                var tasks = TaskData.GetTasks(TaskStatus.Prepare);
                log.Info($"待同步任务：{tasks.Count()}");
                int success = 0;

                foreach (var task in tasks)
                {
                    // AutoUpdate also returns true when it aborts a task. The count therefore
                    // covers tasks checked without a missing connection string or an exception.
                    success += task.AutoUpdate(context) ? 1 : 0;
                }

                Finish($"同步完成。执行任务：{tasks.Count()} 成功：{success}");

            }
            catch (Exception ex)
            {
                log.Error($"状态同步因异常中止：{ex}");
                Finish("同步中止。");
            }
            finally
            {
                if (context != null) context.Reset();
            }

        }

        public override string ToString()
        {
            return "单据状态同步";
        }
    }

}
