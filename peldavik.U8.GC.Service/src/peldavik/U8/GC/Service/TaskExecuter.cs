/*
 * Each Run queues document conversion (AutoTransTask) and then status sync (AutoUpdateTask).
 * TaskQueue runs them in that order, after any tasks already waiting.
 */
using NLog;
using System;
using peldavik.U8.GC.Entity;
using peldavik.U8.GC.Entity.Data;
using peldavik.U8.GC.Service.Biz;
using peldavik.U8.GC.Service.Core;
using peldavik.U8.GC.Service.Trans;

namespace peldavik.U8.GC.Service
{
    public class TaskExecuter
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        public void Run()
        {
            log.Info("**************************************************");

            log.Info("协同服务定时任务已提交至任务队列。");
            TaskQueue.Submit(new AutoTransTask());
            TaskQueue.Submit(new AutoUpdateTask());
        }
    }
}
