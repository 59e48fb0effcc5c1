// 替身：客户端机器上的本地服务 U8SmartClient（命名管道 U8SmartClient，Mono 下是临时目录里的 unix 套接字
// CoreFxPipe_U8SmartClient）。按 ServiceCallSrv 发来的命令干实事：从应用服务器替身的文件目录下载文件、
// 写注册表、结束进程、查文件句柄数、启动程序；注册命令（COM、NET 等）只检查文件并记入日志。
// 成功的回答以 0 开头，否则是错误文本；回答以回车符结束。参数 key=value：folder=应用服务器文件目录 log=日志文件。
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace SmartClientService
{
    public static class Program
    {
        static string folder = "files";
        static string log = "SmartClientService.log";
        static readonly object logLock = new object();

        public static void Main(string[] args)
        {
            foreach (string arg in args)
            {
                int i = arg.IndexOf('=');
                if (i <= 0) continue;
                string key = arg.Substring(0, i).ToLower(), value = arg.Substring(i + 1);
                if (key == "folder") folder = value;
                else if (key == "log") log = value;
            }
            folder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder));
            log = Path.GetFullPath(log);
            Log("listening U8SmartClient, folder " + folder);
            Console.WriteLine("U8SmartClient ready");
            while (true)
            {
                var server = new NamedPipeServerStream("U8SmartClient", PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
                server.WaitForConnection();
                new Thread(() => Serve(server)) { IsBackground = true }.Start();
            }
        }

        // 一个连接上一问一答：客户端写一条命令，读到回答末尾的回车符为止
        static void Serve(NamedPipeServerStream pipe)
        {
            byte[] buffer = new byte[8192];
            try
            {
                while (true)
                {
                    int n = pipe.Read(buffer, 0, buffer.Length);
                    if (n <= 0) break;
                    string msg = Encoding.UTF8.GetString(buffer, 0, n).Trim('\0', ' ', '\r', '\n');
                    string reply;
                    try { reply = Execute(msg); }
                    catch (Exception e) { reply = "错误：" + e.Message; }
                    Log(msg + " => " + reply);
                    byte[] answer = Encoding.UTF8.GetBytes(reply + "\n");
                    pipe.Write(answer, 0, answer.Length);
                    pipe.Flush();
                }
            }
            catch (Exception e) { Log("connection error: " + e.Message); }
            finally { pipe.Dispose(); }
        }

        static string Execute(string msg)
        {
            List<string> t = Split(msg);
            if (t.Count == 0) return "空命令";
            switch (t[0].ToLower())
            {
                case "download":
                    return Download(t[2], t[3]);
                case "setregkeyvalue":
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(t[1]))
                        key.SetValue(t[2], t[3]);
                    return "0";
                case "taskkill":
                    Process.GetProcessById(int.Parse(t[2])).Kill();
                    return "0";
                case "gethandle":
                    return "0 " + string.Join("|", Array.ConvertAll(t[1].Split('|'), f => CountHandles(f).ToString()));
                case "createprocessasuser":
                    return StartProgram(msg, t[3]);
                default:
                    // 注册命令：<注册方式> "<文件路径>"
                    string path = LocalPath(t[1]);
                    if (!File.Exists(path)) return "注册失败，文件不存在：" + path;
                    Log("register " + t[0] + " " + path);
                    return "0";
            }
        }

        static string Download(string serverPath, string clientPath)
        {
            string source = FindIgnoreCase(folder, serverPath.Replace('\\', '/').Trim('/'));
            if (source == null) return "应用服务器上没有文件：" + serverPath;
            string target = LocalPath(clientPath);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(source, target, true);
            return "0";
        }

        static string StartProgram(string msg, string program)
        {
            string path = LocalPath(program);
            int i = msg.IndexOf('"', msg.IndexOf('"') + 1);
            string args = msg.Substring(i + 1).Trim();
            ProcessStartInfo psi = path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                ? new ProcessStartInfo("mono", "\"" + path + "\" " + args)
                : new ProcessStartInfo(path, args);
            psi.UseShellExecute = false;
            if (!File.Exists(path)) return "程序不存在：" + path;
            Process.Start(psi);
            return "0";
        }

        // 文件句柄数：/proc 下各进程打开的描述符中指向该文件的个数
        static int CountHandles(string file)
        {
            // 按真实路径比较（/proc 里的是真实路径，001 给的路径可能经过 smartclient 链接）
            IntPtr real = realpath(LocalPath(file), IntPtr.Zero);
            if (real == IntPtr.Zero) return 0;
            string target = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(real);
            int count = 0;
            foreach (string fdDir in Array.FindAll(Directory.GetDirectories("/proc"), d => int.TryParse(Path.GetFileName(d), out int pid)))
            {
                try
                {
                    foreach (string fd in Directory.GetFiles(fdDir + "/fd"))
                        if (ReadLink(fd) == target) count++;
                }
                catch (Exception) { }
            }
            return count;
        }

        [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
        static extern int readlink(string path, byte[] buf, int len);

        [System.Runtime.InteropServices.DllImport("libc")]
        static extern IntPtr realpath(string path, IntPtr resolved);

        static string ReadLink(string path)
        {
            byte[] buf = new byte[4096];
            int n = readlink(path, buf, buf.Length);
            return n > 0 ? Encoding.UTF8.GetString(buf, 0, n) : null;
        }

        static string LocalPath(string p)
        {
            return p.Trim('"').Replace('\\', '/');
        }

        // Windows 的文件服务器不分大小写：逐级按不分大小写找
        static string FindIgnoreCase(string root, string relative)
        {
            string current = root;
            foreach (string part in relative.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string next = null;
                if (Directory.Exists(current))
                    foreach (string entry in Directory.GetFileSystemEntries(current))
                        if (string.Equals(Path.GetFileName(entry), part, StringComparison.OrdinalIgnoreCase)) { next = entry; break; }
                if (next == null) return null;
                current = next;
            }
            return File.Exists(current) ? current : null;
        }

        // 按空格分词，双引号内的空格不分
        static List<string> Split(string s)
        {
            var list = new List<string>();
            var sb = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in s)
            {
                if (c == '"') { quoted = !quoted; any = true; }
                else if (c == ' ' && !quoted) { if (any) list.Add(sb.ToString()); sb.Clear(); any = false; }
                else { sb.Append(c); any = true; }
            }
            if (any) list.Add(sb.ToString());
            return list;
        }

        static void Log(string line)
        {
            lock (logLock)
                File.AppendAllText(log, DateTime.Now.ToString("HH:mm:ss ") + line + Environment.NewLine);
        }
    }
}
