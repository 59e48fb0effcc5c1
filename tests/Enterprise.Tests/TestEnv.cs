/*
 * Gives the whole test process one Mono registry folder and creates fresh temporary directories.
 * Tests run one at a time because they share that registry and other process-wide settings.
 */
using System;
using System.IO;
using Xunit;

// 测试共用进程级环境（注册表目录、登录设置、SQL 替身端口），不并行运行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Enterprise.Tests
{
    /// <summary>
    /// 测试进程的公共环境：Mono 注册表放到临时目录（须在首次访问注册表之前设置）。
    /// </summary>
    public static class TestEnv
    {
        static TestEnv()
        {
            // An existing value is kept, so a registry folder chosen from outside is respected.
            // Otherwise each process gets its own folder named with a new guid.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH")))
            {
                string reg = Path.Combine(Path.GetTempPath(), "enterprise-tests-registry-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(reg);
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", reg);
            }
        }

        /// <summary>调用一次即可保证静态构造已执行。</summary>
        public static void Init() { }

        public static string NewTempDir(string prefix)
        {
            // The "N" format gives 32 hex digits with no hyphens, so each call returns a new,
            // already created folder.
            string dir = Path.Combine(Path.GetTempPath(), prefix + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
