using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Enterprise.Tests
{
    /// <summary>
    /// 启动客户端服务替身（stubs/SmartClientService，与测试同目录）：根目录下 files（应用服务器文件目录）、
    /// tmp（子进程的 TMPDIR：管道套接字与补丁临时目录在此）、work（子进程的当前目录）、service.log。
    /// serviceRegistry 另给服务一个注册表目录（MONO_REGISTRY_PATH）。Dispose 时停止并删除目录。
    /// </summary>
    public sealed class SmartClientServiceFixture : IDisposable
    {
        readonly Process service;
        public string Root { get; }
        public string Files => Path.Combine(Root, "files");
        public string Tmp => Path.Combine(Root, "tmp");
        public string Work => Path.Combine(Root, "work");
        public string LogFile => Path.Combine(Root, "service.log");
        /// <summary>
        /// Returns an empty string until the service has written its log.
        /// </summary>
        public string Log => File.Exists(LogFile) ? File.ReadAllText(LogFile) : string.Empty;

        public SmartClientServiceFixture(string serviceRegistry = null)
        {
            TestEnv.Init();
            Root = TestEnv.NewTempDir("smartclient");
            Directory.CreateDirectory(Files); Directory.CreateDirectory(Tmp); Directory.CreateDirectory(Work);
            // The service receives the file folder and log path as arguments. Its output is
            // redirected so the ready line can be read.
            service = Start("SmartClientService.exe", "folder=\"" + Files + "\" log=\"" + LogFile + "\"", true, serviceRegistry);
            // A null line means the service's output closed before printing anything, for example
            // because it exited on start.
            if (service.StandardOutput.ReadLine() == null) throw new InvalidOperationException("客户端服务替身没有启动");
        }

        Process Start(string exe, string args, bool redirect, string registry = null)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = redirect,
                WorkingDirectory = Work,
            };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["TMPDIR"] = Tmp;
            // Without an override the child inherits this process's environment, including the
            // registry folder set by TestEnv, so it shares the tests' registry.
            if (registry != null) psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            return Process.Start(psi);
        }

        /// <summary>
        /// 运行 UnableInterceptFilesSync.exe；运行中每秒向标题为 peldavik U8 的窗口发一次 key（X11 键符，
        /// Return=0xff0d 即确定/重试，Escape=0xff1b 即取消），超时则结束它并报错。
        /// </summary>
        public void Run001(uint key, params string[] args)
        {
            using (Process p = Start("UnableInterceptFilesSync.exe", string.Join(" ", args), false))
            {
                // Waits up to 60 times for one second each and sends the key after every second
                // the program is still running. An exit during a wait ends the loop early.
                for (int i = 0; i < 60 && !p.WaitForExit(1000); i++)
                    X11.PressKey("peldavik U8", key);
                // The process is killed before throwing, so a hung dialog does not outlive the
                // test.
                if (!p.HasExited) { p.Kill(); throw new TimeoutException("UnableInterceptFilesSync 60 秒未结束"); }
            }
        }

        public void Dispose()
        {
            // Killing an already exited service throws InvalidOperationException, which is ignored
            // so Dispose still removes the root.
            try { service.Kill(); service.WaitForExit(5000); } catch (InvalidOperationException) { }
            service.Dispose();
            try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>向显示器上按标题找到的顶层窗口发送一次按键（DISPLAY 未设时什么也不做）</summary>
        internal static class X11
        {
            [DllImport("libX11.so.6")] internal static extern IntPtr XOpenDisplay(IntPtr name);
            [DllImport("libX11.so.6")] static extern IntPtr XDefaultRootWindow(IntPtr d);
            [DllImport("libX11.so.6")] static extern int XQueryTree(IntPtr d, IntPtr w, out IntPtr root, out IntPtr parent, out IntPtr children, out int n);
            [DllImport("libX11.so.6")] static extern int XFetchName(IntPtr d, IntPtr w, out IntPtr name);
            [DllImport("libX11.so.6")] static extern byte XKeysymToKeycode(IntPtr d, IntPtr keysym);
            [DllImport("libX11.so.6")] static extern int XSendEvent(IntPtr d, IntPtr w, bool propagate, IntPtr mask, ref XKeyEvent e);
            [DllImport("libX11.so.6")] static extern int XFree(IntPtr p);
            [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr d);

            /// <summary>
            /// Fields follow the X11 XKeyEvent order, and sequential layout keeps that order for
            /// marshalling.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            struct XKeyEvent
            {
                public int type; public IntPtr serial; public bool send_event; public IntPtr display;
                public IntPtr window, root, subwindow, time; public int x, y, x_root, y_root;
                public uint state, keycode; public bool same_screen;
            }

            public static void PressKey(string title, uint keysym)
            {
                if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) return;
                IntPtr d = XOpenDisplay(IntPtr.Zero);
                if (d == IntPtr.Zero) return;
                IntPtr root = XDefaultRootWindow(d), r, parent, children;
                // Fills children with n top-level window handles of the root window.
                XQueryTree(d, root, out r, out parent, out children, out int n);
                byte code = XKeysymToKeycode(d, (IntPtr)keysym);
                for (int i = 0; i < n; i++)
                {
                    // The handle array is read one pointer at a time at offset i times the pointer
                    // size.
                    IntPtr w = Marshal.ReadIntPtr(children, i * IntPtr.Size);
                    // Windows without a name are skipped.
                    if (XFetchName(d, w, out IntPtr name) == 0 || name == IntPtr.Zero) continue;
                    string text = Marshal.PtrToStringAnsi(name);
                    // The native name is freed after it has been copied into a managed string.
                    XFree(name);
                    if (text != title) continue;
                    foreach (int type in new[] { 2, 3 }) // KeyPress, KeyRelease
                    {
                        var e = new XKeyEvent { type = type, display = d, window = w, root = root, keycode = code, same_screen = true };
                        // The event mask matches the event type: 1 for press and 2 for release.
                        XSendEvent(d, w, true, (IntPtr)(type == 2 ? 1 : 2), ref e);
                    }
                }
                // The children array is freed and the display closed, since each call opens its
                // own connection.
                if (children != IntPtr.Zero) XFree(children);
                XCloseDisplay(d);
            }
        }
    }
}
