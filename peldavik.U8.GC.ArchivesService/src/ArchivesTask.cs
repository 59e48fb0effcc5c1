/*
 * Quartz job that creates a TaskExec and calls Run each time it fires, logging failures instead of
 * passing them to the scheduler.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Quartz;
using peldavik.U8.GC.TaskManager.TaskUtility;
using NLog;
using peldavik.U8.GC.ArchivesEntity;
using Quartz.Util;

namespace peldavik.U8.GC.ArchivesService
{
    /// <summary>
    /// Quartz will not start this job while an earlier run of it is still going.
    /// </summary>
    [DisallowConcurrentExecution]
    public class ArchivesTask : JobBase, IJob
    {
        /// <summary>
		///  日志记录
		/// </summary>
        private static Logger log = LogManager.GetCurrentClassLogger();

        public Task Execute(IJobExecutionContext context)
        {
           
            try
            {
                //Key存在值，就是被序列化传参的
                StringKeyDirtyFlagMap dataMap = context.JobDetail.JobDataMap;
                String connStr = dataMap.GetString("ConnectionString");
                TaskExec TaskExec = new TaskExec();
                TaskExec.Run();

            }
            catch (Exception ex)
            {
                // Because the exception is logged and not rethrown, Quartz treats the run as
                // finished.
                log.Error(string.Format("档案数据协同任务启动异常：{0}", ex));
            }
            return Task.CompletedTask;
        }
    }
}
