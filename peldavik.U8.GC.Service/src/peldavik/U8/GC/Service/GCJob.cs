/*
 * Quartz job whose Execute only logs and calls TaskExecuter, which queues the actual work. It
 * returns a completed Task at once and logs any exception instead of rethrowing it.
 */
using NLog;
using Quartz;
using System;
using System.Threading.Tasks;
using peldavik.U8.GC.TaskManager.TaskUtility;


namespace peldavik.U8.GC.Service
{
    /// <summary>
    /// Quartz will not start this job while a previous execution of the same job detail is still
    /// running.
    /// </summary>
    [DisallowConcurrentExecution]
    public class GCJob : JobBase, IJob
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 定时服务调度入口
        /// </summary>
        /// <param name="context"></param>
        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                JobDataMap dataMap = context.JobDetail.JobDataMap;

                string connStr = dataMap.GetString("ConnectionString");
                log.Info("协同定时任务已触发。");

                TaskExecuter executer = new TaskExecuter();
                executer.Run();
            }
            catch (Exception ex)
            {
                log.Error($"协同定时任务启动异常：{ex}");
            }
            return Task.CompletedTask;
        }
    }
}
