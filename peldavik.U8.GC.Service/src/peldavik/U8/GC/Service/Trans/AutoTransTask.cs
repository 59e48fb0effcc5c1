/*
 * Queue task that converts every Ready GCTask into the next document on its route. Each task runs
 * under its own TaskContext, because Execute can rebuild the context onto the target account.
 * GCTask.Current points at the task being run and is cleared at the end.
 */
using System;
using System.Linq;
using NLog;
using peldavik.U8.GC.Entity;
using peldavik.U8.GC.Entity.Data;
using peldavik.U8.GC.Service.Core;

namespace peldavik.U8.GC.Service.Trans
{
    class AutoTransTask : AutoTask
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        public override void Run()
        {
            log.Info("==================================================");
            log.Info("开始执行单据协同。");

            TaskContext context = null;

            try
            {
                // Created before tasks are loaded, so a login failure aborts the whole run. This
                // first context is then used for the first task.
                context = TaskContext.Init();
                if (context == null) throw new Exception("环境上下文初始化异常。");

                var tasks = TaskData.GetTasks(TaskStatus.Ready);
                log.Info($"待协同任务：{tasks.Count()}");

                int success = 0;

                foreach (var task in tasks)
                {
                    if (context == null) context = TaskContext.Init();

                    GCTask.Current = task;
                    success += task.Execute(context) ? 1 : 0;
                    // Reset after every task and then nulled. The next iteration therefore calls
                    // Init again, and the finally block does not reset it a second time.
                    context.Reset();
                    context = null;
                }

                // Example: 5 Ready tasks of which 3 return true give 执行任务：5 成功：3.
                Finish($"协同完成。执行任务：{tasks.Count()} 成功：{success}");
            }
            catch (Exception ex)
            {
                log.Error($"自动协同因异常中止：{ex}");
                Finish("协同中止。");
            }
            finally
            {
                if (context != null) context.Reset();
                GCTask.Current = null;
            }
        }

        public override string ToString()
        {
            return "单据协同";
        }
    }
}
