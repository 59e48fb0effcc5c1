// 替身：任务管理器宿主程序。用 Quartz 调度本目录（或命令行给出的目录）中所有派生自 JobBase 的作业，
// JobDataMap 中带 ConnectionString；按设置的间隔触发，或用 --once 只触发一次。日志经 NLog 写到控制台与文件。
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using NLog;
using Quartz;
using Quartz.Impl;
using peldavik.U8.GC.TaskManager.TaskUtility;

namespace peldavik.U8.GC.TaskManager
{
    public static class Program
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        public static int Main(string[] args)
        {
            bool once = args.Contains("--once");
            var folders = args.Where(a => !a.StartsWith("-")).ToList();
            if (folders.Count == 0) folders.Add(AppDomain.CurrentDomain.BaseDirectory);

            string connStr = ConfigurationManager.AppSettings["ConnectionString"] ?? string.Empty;
            int interval = int.Parse(ConfigurationManager.AppSettings["IntervalSeconds"] ?? "60");
            int onceWait = int.Parse(ConfigurationManager.AppSettings["OnceWaitSeconds"] ?? "20");

            var jobTypes = FindJobs(folders);
            if (jobTypes.Count == 0)
            {
                log.Error("未找到作业。");
                return 1;
            }

            IScheduler scheduler = new StdSchedulerFactory().GetScheduler().Result;
            var finished = new CountdownEvent(jobTypes.Count);
            scheduler.ListenerManager.AddJobListener(new DoneListener(finished));
            foreach (Type type in jobTypes)
            {
                IJobDetail job = JobBuilder.Create(type).WithIdentity(type.FullName).UsingJobData("ConnectionString", connStr).Build();
                TriggerBuilder trigger = TriggerBuilder.Create().StartNow();
                if (!once) trigger = trigger.WithSimpleSchedule(s => s.WithIntervalInSeconds(interval).RepeatForever());
                scheduler.ScheduleJob(job, trigger.Build()).Wait();
                log.Info($"已注册作业：{type.FullName}");
            }
            scheduler.Start().Wait();

            if (once)
            {
                // 作业把工作交给自己的后台线程后即返回：等它们跑完一段时间再退出
                finished.Wait();
                Thread.Sleep(onceWait * 1000);
                scheduler.Shutdown(true).Wait();
                log.Info("任务管理器退出。");
                LogManager.Flush();
                Environment.Exit(0);
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private static List<Type> FindJobs(IEnumerable<string> folders)
        {
            var types = new List<Type>();
            foreach (string folder in folders)
            {
                foreach (string file in Directory.GetFiles(folder, "*.dll"))
                {
                    try
                    {
                        types.AddRange(Assembly.LoadFrom(file).GetTypes()
                            .Where(t => !t.IsAbstract && typeof(JobBase).IsAssignableFrom(t) && typeof(IJob).IsAssignableFrom(t)));
                    }
                    catch (Exception)
                    {
                        // 不是作业程序集
                    }
                }
            }
            return types.Distinct().ToList();
        }

        private class DoneListener : IJobListener
        {
            private readonly CountdownEvent finished;

            public DoneListener(CountdownEvent finished) { this.finished = finished; }

            public string Name => "done";

            public System.Threading.Tasks.Task JobToBeExecuted(IJobExecutionContext context, CancellationToken cancellationToken = default) => System.Threading.Tasks.Task.CompletedTask;

            public System.Threading.Tasks.Task JobExecutionVetoed(IJobExecutionContext context, CancellationToken cancellationToken = default) => System.Threading.Tasks.Task.CompletedTask;

            public System.Threading.Tasks.Task JobWasExecuted(IJobExecutionContext context, JobExecutionException jobException, CancellationToken cancellationToken = default)
            {
                log.Info($"作业已执行：{context.JobDetail.Key.Name}");
                if (finished.CurrentCount > 0) finished.Signal();
                return System.Threading.Tasks.Task.CompletedTask;
            }
        }
    }
}
