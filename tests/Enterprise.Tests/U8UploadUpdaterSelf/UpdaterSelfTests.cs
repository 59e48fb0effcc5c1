/*
 * Runs the self-updater as a mono child process with its four arguments joined by the separator,
 * then checks its log output, the downloaded updater file, the config file and what the started
 * updater received. The updater is a tiny program compiled during the test that records its
 * arguments in started.txt beside itself. One test serves it from a one-shot local HTTP listener;
 * the other points at a port nobody listens on, so the download fails.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.CSharp;
using Xunit;

namespace Enterprise.Tests.U8UploadUpdaterSelf
{
    /// <summary>
    /// 006 U8UploadUpdaterSelf.exe：按 mono 启动，参数以 &%*@$# 连接（连接串、标记目录、更新程序地址、标识）。
    /// 更新程序由本地 HTTP 服务提供；它是一个把收到的参数写进 started.txt 的小程序。
    /// </summary>
    public class UpdaterSelfTests
    {
        /// <summary>
        /// Argument separator; the same string must appear in what the updater receives.
        /// </summary>
        const string Sep = "&%*@$#";
        static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "U8UploadUpdaterSelf.exe");

        static string Run(string mark, string url, string flag)
        {
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "U8UpLoadLog.txt");
            // The log may already hold earlier runs; remembering its length lets Run return only
            // the text this run appended.
            long before = File.Exists(log) ? new FileInfo(log).Length : 0;
            // A null flag leaves out the fourth argument and its separator.
            string args = "Data Source=127.0.0.1;Initial Catalog=UFSystem" + Sep + mark + Sep + url + (flag == null ? "" : Sep + flag);
            var psi = new ProcessStartInfo("mono", "\"" + Exe + "\" \"" + args + "\"") { UseShellExecute = false };
            // Fails the test if the process has not exited within 30 seconds.
            using (var p = Process.Start(psi)) Assert.True(p.WaitForExit(30000));
            // The updater is started without being awaited, so this polls up to 20 times at 100 ms
            // for started.txt.
            for (int i = 0; i < 20 && !File.Exists(Path.Combine(mark, "started.txt")); i++) Thread.Sleep(100);
            // FileShare.ReadWrite lets the log be opened even while another process still has it
            // open for writing.
            using (var fs = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fs.Seek(before, SeekOrigin.Begin);
                return new StreamReader(fs).ReadToEnd();
            }
        }

        static string NewMark()
        {
            string mark = TestEnv.NewTempDir("u8mark") + Path.DirectorySeparatorChar;
            // Lists one DLL, a.dll, which success must remove from the config and failure must
            // leave in place.
            File.WriteAllText(mark + "UploadConfig.config", "<UpLoadConfig><DLLs><DLL name=\"a.dll\"/></DLLs></UpLoadConfig>");
            return mark;
        }

        static int FreePort()
        {
            // Binding to port 0 makes the OS pick an unused port; the listener is stopped at once
            // so the port can be reused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static byte[] BuildUpdater()
        {
            string output = Path.Combine(TestEnv.NewTempDir("u8upd"), "U8UpLoadUpdater.exe");
            // The stub joins its arguments with spaces and writes them to started.txt in its own
            // base directory.
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { GenerateExecutable = true, OutputAssembly = output },
                "class P { static void Main(string[] a) { System.IO.File.WriteAllText(System.AppDomain.CurrentDomain.BaseDirectory + \"started.txt\", string.Join(\" \", a)); } }");
            // Any compile error fails the test here rather than producing a missing file later.
            Assert.Empty(result.Errors);
            return File.ReadAllBytes(output);
        }

        [Fact]
        public void SelfUpdate_DownloadsUpdater_ClearsDlls_StartsItWithOver()
        {
            byte[] updater = BuildUpdater();
            int port = FreePort();
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            // Only one request is accepted, and the updater bytes are returned whatever path was
            // requested.
            http.BeginGetContext(ar =>
            {
                var ctx = http.EndGetContext(ar);
                ctx.Response.OutputStream.Write(updater, 0, updater.Length);
                ctx.Response.Close();
            }, null);
            try
            {
                string mark = NewMark();
                string log = Run(mark, "http://127.0.0.1:" + port + "/U8UpLoadUpdater.exe", "1");
                Assert.Contains("--测试完成自更新", log);
                Assert.Equal(updater, File.ReadAllBytes(mark + "U8UpLoadUpdater.exe"));
                Assert.DoesNotContain("a.dll", File.ReadAllText(mark + "UploadConfig.config"));
                // The updater receives the connection string, the mark directory and OVER, joined
                // by the separator; the URL and flag are not passed on.
                Assert.Equal("Data Source=127.0.0.1;Initial Catalog=UFSystem" + Sep + mark + Sep + "OVER", File.ReadAllText(mark + "started.txt"));
            }
            finally { http.Close(); }
        }

        [Fact]
        public void DownloadFailure_IsLogged_DllsKept()
        {
            string mark = NewMark();
            // 无人监听的端口：下载失败
            int port = FreePort();
            string log = Run(mark, "http://127.0.0.1:" + port + "/U8UpLoadUpdater.exe", "1");
            Assert.Contains("--测试升级错误:", log);
            Assert.Contains("a.dll", File.ReadAllText(mark + "UploadConfig.config"));
            Assert.Contains("--测试打开U8UpLoadUpdater.exe错误", log);
        }
    }
}
