/*
 * Base class for work items run by TaskQueue. A subclass implements Run and calls Finish, which
 * logs the result with TaskId and raises Done carrying that result in a TaskEventArgs.
 */
using NLog;
using System;

namespace peldavik.U8.GC.Service.Core
{
    abstract class AutoTask
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Assigned as a new GUID string by TaskQueue.Submit just before the task is queued.
        /// </summary>
        internal string TaskId { get; set; }

        public abstract void Run();

        protected virtual void Finish(object result)
        {
            log.Info($"任务已完成：{TaskId} {result}");
            Done?.Invoke(this, new TaskEventArgs(result));
        }

        public event EventHandler<TaskEventArgs> Done;
    }

    class TaskEventArgs : EventArgs
    {
        public TaskEventArgs(object result)
        {
            this.Result = result;
        }

        public object Result { get; internal set; }
    }
}
