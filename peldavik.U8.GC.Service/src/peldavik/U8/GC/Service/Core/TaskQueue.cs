/*
 * Runs submitted AutoTasks one at a time, in submission order, on a single worker thread. The
 * static constructor starts that thread the first time TaskQueue is used. Submit enqueues a task
 * and sets a manual-reset event. The worker waits on the event, dequeues one task and resets the
 * event once the queue is empty.
 */
using NLog;
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace peldavik.U8.GC.Service.Core
{
    class TaskQueue
    {
        static Logger log;
        static object queueLocker;
        static ConcurrentQueue<AutoTask> tasks;
        static ManualResetEvent taskLocker;


        static TaskQueue()
        {
            log = LogManager.GetCurrentClassLogger();

            queueLocker = new object();

            tasks = new ConcurrentQueue<AutoTask>();
            taskLocker = new ManualResetEvent(false);

            // A foreground thread by default, and it loops forever, so it keeps the process alive.
            Thread thread = new Thread(RunTasks);
            thread.Start();
        }

        private static void RunTasks()
        {
            while (true)
            {
                taskLocker.WaitOne();

                AutoTask task = null;
                lock (queueLocker)
                {
                    tasks.TryDequeue(out task);
                    if (tasks.IsEmpty) taskLocker.Reset();
                }

                if (task != null)
                {
                    task.Run();
                }
            }
        }

        public static void Submit(AutoTask task)
        {
            if (task == null) return;

            task.TaskId = Guid.NewGuid().ToString();
            log.Info($"已提交任务：{task.TaskId} {task}");
            // Enqueue and Set share the lock with the worker's dequeue-and-Reset, so a Reset can
            // never erase the signal for a task added in between.
            lock (queueLocker)
            {
                tasks.Enqueue(task);
                taskLocker.Set();
            }
        }
    }
}
