// 替身：代替各部分经 SqlClient 连接的 SQL Server。
// 在 127.0.0.1 上讲 TDS 协议，每个数据库是数据目录中的一个 SQLite 文件，收到的 T-SQL 改写为 SQLite 执行。
// 用法：dotnet SqlServer.dll [端口 [数据目录]]；端口 0 表示任选空闲端口。第一行输出 "listening 127.0.0.1:端口"。
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var settings = ReadSettings(Path.Combine(AppContext.BaseDirectory, "SqlServer.settings"));
            // The default port is 14330, not SQL Server's 1433.
            int port = args.Length > 0 ? int.Parse(args[0]) : int.Parse(Get(settings, "port", "14330"));
            string data = args.Length > 1 ? args[1] : Get(settings, "data", "./data");
            if (!Path.IsPathRooted(data) && args.Length < 2) data = Path.Combine(AppContext.BaseDirectory, data);
            Directory.CreateDirectory(data);
            Databases.Init(Path.GetFullPath(data));

            // Only the loopback address is listened on, so other hosts cannot connect, unlike a
            // SQL Server that accepts remote connections.
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("listening 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            Console.Out.Flush();

            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
            // 标准输入是管道时，管道结束（父进程关闭它）即停止；/dev/null 或终端不算
            if (StdinIsPipe())
                new Thread(() =>
                {
                    try { while (Console.In.ReadLine() != null) { } } catch { }
                    stop.Set();
                }) { IsBackground = true }.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); } catch { return; }
                    new Thread(() => new TdsConnection(client).Run()) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            stop.Wait();
            listener.Stop();
            return 0;
        }

        static bool StdinIsPipe()
        {
            try { var t = new FileInfo("/proc/self/fd/0").LinkTarget; return t == null || t.StartsWith("pipe:") || t.StartsWith("socket:"); }
            catch { return true; }
        }

        static Dictionary<string, string> ReadSettings(string file)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(file)) return d;
            foreach (var line in File.ReadAllLines(file))
            {
                string l = line.Trim();
                int eq = l.IndexOf('=');
                if (l.StartsWith("#") || eq < 0) continue;
                d[l.Substring(0, eq).Trim()] = l.Substring(eq + 1).Trim();
            }
            return d;
        }

        static string Get(Dictionary<string, string> d, string key, string def) => d.TryGetValue(key, out var v) ? v : def;
    }
}
