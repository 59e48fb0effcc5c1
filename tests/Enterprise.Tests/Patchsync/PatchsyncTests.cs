using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Microsoft.Win32;
using System.Data.SQLite;
using Xunit;

namespace Enterprise.Tests.Patchsync
{
    /// <summary>
    /// PatchsyncSrv.SyncPatchFiles：示例程序（门户登录时的调用）在子进程里运行，临时目录（TMPDIR）与客户端服务替身相同；
    /// 应用服务器替身在本进程内监听随机的 127.x.y.z:4522（多个测试进程互不冲突）。
    /// </summary>
    public class PatchsyncTests
    {
        /// <summary>
        /// Registry key holding the client guid under the value SmartClient and the copy flag under
        /// patchFileCopySuccess.
        /// </summary>
        const string SmartGuidKey = @"SOFTWARE\Selsaro\WF\V8.700\Install\SmartGuid";
        static readonly Random random = new Random();

        // Xvfb 在最后一个客户断开时重置，其间打开显示会失败：测试期间一直连着一个
        static IntPtr display;

        sealed class Env : IDisposable
        {
            public readonly SmartClientServiceFixture Svc = new SmartClientServiceFixture();
            public readonly string Inst = TestEnv.NewTempDir("u8install");
            /// <summary>
            /// The first octet 127 keeps the address on loopback. Next(1, 255) yields 1 to 254 and
            /// Next(0, 255) yields 0 to 254, so separate test processes rarely pick the same
            /// address.
            /// </summary>
            public readonly string Server = "127." + random.Next(1, 255) + "." + random.Next(0, 255) + "." + random.Next(1, 255);
            readonly ServiceHost host;

            public Env(string clientGuid, string serverGuid, bool pending = false)
            {
                // bin is the test output folder, the source of every assembly copied below.
                string bin = AppDomain.CurrentDomain.BaseDirectory, sc = Path.Combine(Inst, "SmartClient");
                Directory.CreateDirectory(sc);
                // 代码里既有 SmartClient 也有 smartclient：用链接让两者是同一目录
                Process.Start("ln", "-s SmartClient \"" + Path.Combine(Inst, "smartclient") + "\"").WaitForExit();
                Directory.CreateDirectory(Path.Combine(Svc.Files, "SmartClient"));
                foreach (string f in new[] { "peldavik.U8.IntelInstall.Patchsync.dll", "peldavik.U8.IntelInstall.Patchsync.Common.dll", "System.Data.SQLite.dll",
                    "System.Data.SQLite.dll.config", "UnableInterceptFilesSync.exe", "peldavik.U8.SmartClient.Handle.dll" })
                {
                    File.Copy(Path.Combine(bin, f), Path.Combine(sc, f));
                    // Of the six names, only UnableInterceptFilesSync.exe and the one ending in
                    // Handle.dll match. Those two are also placed in the server file folder's
                    // SmartClient subfolder.
                    if (f.StartsWith("Unable") || f.EndsWith("Handle.dll"))
                        File.Copy(Path.Combine(bin, f), Path.Combine(Svc.Files, "SmartClient", f));
                }
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SmartGuidKey))
                {
                    key.SetValue("SmartClient", clientGuid);
                    // The copy flag is removed without throwing when absent, so every Env starts
                    // with no flag whatever an earlier test left behind.
                    key.DeleteValue("patchFileCopySuccess", false);
                }
                // These settings are static and are read when the host opens, so they must be set
                // before Open. Tests may change PatchGuid later to simulate a new server patch.
                AppServer.AppServerSettings.Host = Server;
                AppServer.AppServerSettings.FileFolder = Svc.Files;
                AppServer.AppServerSettings.PatchGuid = serverGuid;
                AppServer.AppServerSettings.PendingFileRenameOperations = pending;
                host = AppServer.Program.Open();
            }

            /// <summary>
            /// Lives under the service's Tmp, which is the TMPDIR of both child processes, so the
            /// sample and the service see the same folder.
            /// </summary>
            public string TempDir => Path.Combine(Svc.Tmp, "U8PatchFiles");
            public string Db(string name) => "data source=" + Path.Combine(Inst, "SmartClient", name);

            /// <summary>运行示例（SyncPatchFiles），返回它打印的结果与错误消息</summary>
            public string Sync()
            {
                // The sample receives the install folder and the server address as its two
                // arguments.
                var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Example015.exe") + "\" \"" + Inst + "\" " + Server)
                { UseShellExecute = false, RedirectStandardOutput = true };
                psi.EnvironmentVariables["TMPDIR"] = Svc.Tmp;
                // Lets Mono resolve paths regardless of case and backslashes, matching the
                // mixed-case paths in the patch lists.
                psi.EnvironmentVariables["MONO_IOMAP"] = "all";
                using (Process p = Process.Start(psi))
                {
                    // All output is read before waiting, so a full output pipe cannot block the
                    // child while the test waits for it.
                    string output = p.StandardOutput.ReadToEnd();
                    Assert.True(p.WaitForExit(120000));
                    // Drops anything printed before the marker and flattens lines. For example,
                    // "log\nSyncPatchFiles: True errmsg:\n" becomes "SyncPatchFiles: True
                    // errmsg:". If the marker is missing, IndexOf gives -1, Max turns it into 0,
                    // and the whole output is kept.
                    return output.Substring(Math.Max(0, output.IndexOf("SyncPatchFiles: "))).Replace("\n", " ").Trim();
                }
            }

            /// <summary>等 001 复制结束（成功标志为 1），其间确认它的提示框</summary>
            public void WaitCopied()
            {
                // At most 60 rounds of one second. Each round presses Return at the dialog and
                // stops as soon as the flag reads "1". On failure the service log becomes the
                // assertion message.
                for (int i = 0; i < 60 && CopyFlag != "1"; i++)
                {
                    SmartClientServiceFixture.X11.PressKey("peldavik U8", 0xff0d);
                    System.Threading.Thread.Sleep(1000);
                }
                Assert.True(CopyFlag == "1", Svc.Log);
            }

            public string CopyFlag => Value("patchFileCopySuccess");
            public string ClientGuid => Value("SmartClient");

            // 每次重新打开键（Mono 的注册表在键关闭后才会重读别的进程写入的值）
            static string Value(string name)
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SmartGuidKey))
                    return Convert.ToString(key?.GetValue(name));
            }

            public void Dispose()
            {
                // The host is closed first, then the service, which removes its own root. The
                // install folder is deleted last, and an IOException there is ignored.
                host.Close();
                Svc.Dispose();
                try { Directory.Delete(Inst, true); } catch (IOException) { }
            }
        }

        static Env NewEnv(string clientGuid, string serverGuid, bool pending = false)
        {
            TestEnv.Init();
            // The display is opened only once per process and only when DISPLAY is set, so
            // headless runs skip it.
            if (display == IntPtr.Zero && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
                display = SmartClientServiceFixture.X11.XOpenDisplay(IntPtr.Zero);
            return new Env(clientGuid, serverGuid, pending);
        }

        static void Write(string path, string text)
        {
            // Parent folders are created first, so callers can write into nested paths that do not
            // exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// Each statement runs on one connection without a transaction, so statements that ran
        /// before a failing one stay applied.
        /// </summary>
        static void Execute(string conn, params string[] sqls)
        {
            using (var c = new SQLiteConnection(conn))
            {
                c.Open();
                foreach (string sql in sqls)
                    using (var cmd = new SQLiteCommand(sql, c)) cmd.ExecuteNonQuery();
            }
        }

        static string[] Rows(string conn, string sql)
        {
            var dt = new DataTable();
            using (var c = new SQLiteConnection(conn))
            {
                c.Open();
                using (var cmd = new SQLiteCommand(sql, c)) using (var reader = cmd.ExecuteReader()) dt.Load(reader);
            }
            // Each row becomes its values joined by "|" and the rows are sorted, so comparisons do
            // not depend on SQLite's row order. For example, ('target\b.txt', '3', 'false')
            // becomes "target\b.txt|3|false".
            return dt.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)).OrderBy(s => s).ToArray();
        }

        [Fact]
        public void SameGuid_NoSync_LeftOverTempCopiedWithFlag0_ClearedWithFlag1()
        {
            using (Env env = NewEnv("g1", "g1"))
            {
                // With equal client and server guids the sync reports success and the service log
                // shows no download.
                Assert.Equal("SyncPatchFiles: True errmsg:", env.Sync());
                Assert.DoesNotContain("download", env.Svc.Log);

                // 上次复制没完成（标志0）：启动 001 把临时目录里的文件复制到位
                Write(Path.Combine(env.TempDir, "smartclient", "left.dll"), "left");
                // Writes PatchFilesInfo.xml as a DataSet with one PatchFiles table listing
                // left.dll. This is the same list format the full-sync test reads back after a
                // real sync.
                new DataSet { Tables = { new DataTable("PatchFiles") { Columns = { "cFileName", "cPath", "cType", "cIsNewAdd", "cIsInerfaceChange" }, Rows = { { "left.dll", @"target\smartclient\left.dll", "", "false", "false" } } } } }
                    .WriteXml(Path.Combine(env.TempDir, "PatchFilesInfo.xml"));
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SmartGuidKey))
                    key.SetValue("patchFileCopySuccess", "0");
                Assert.Equal("SyncPatchFiles: True errmsg:", env.Sync());
                env.WaitCopied();
                Assert.Equal("left", File.ReadAllText(Path.Combine(env.Inst, "SmartClient", "left.dll")));

                // 复制已完成（标志1）却还有残留：清空临时目录（之后照常同步）
                Write(Path.Combine(env.TempDir, "smartclient", "stale.dll"), "stale");
                Assert.Equal("SyncPatchFiles: True errmsg:", env.Sync());
                // With the flag at 1, the leftover file is removed from the temporary folder and
                // never reaches the install folder.
                Assert.False(File.Exists(Path.Combine(env.TempDir, "smartclient", "stale.dll")));
                Assert.False(File.Exists(Path.Combine(env.Inst, "SmartClient", "stale.dll")));
            }
        }

        [Fact]
        public void PendingRenamesOnServer_Refused()
        {
            // The guids differ, so a sync would normally run, but the pending-rename setting makes
            // the sync fail with the restart message and leaves the client guid unchanged.
            using (Env env = NewEnv("g1", "g2", pending: true))
            {
                string result = env.Sync();
                Assert.StartsWith("SyncPatchFiles: False errmsg: 应用服务器更新了U8的补丁，但是还没有重新启动", result);
                Assert.Equal("g1", env.ClientGuid);
            }
        }

        [Fact]
        public void FullSync_DownloadsUnableInterceptFiles_UpdatesDatabases_WritesGuid_CopiesThroughProgram001()
        {
            using (Env env = NewEnv("g1", "g2"))
            {
                Write(Path.Combine(env.Svc.Files, "SmartClient", "sub", "new.dll"), "new");
                Write(Path.Combine(env.Svc.Files, "SmartClient", "InstalledState.db"), "server copy");
                Write(Path.Combine(env.Svc.Files, "b.txt"), "b");
                // The header is followed by rows: new.dll listed twice, the client's own
                // InstalledState.db and UnableInterceptFilesSync.exe, then b.txt (new) and com.dll
                // (COM, interface change), both with the not-intercept flag false.
                string[] lines =
                {
                    "cFileName\tcPath\tcType\tcDeployType\tcPatchVersion\tcIsNotIntercept\tcIsNewAdd\tcIsInerfaceChange",
                    "new.dll\ttarget\\SmartClient\\sub\\new.dll\tNET\tClient\t2\ttrue\ttrue\tfalse",
                    "new.dll\ttarget\\SmartClient\\sub\\new.dll\tNET\tClient\t2\ttrue\ttrue\tfalse",
                    "InstalledState.db\ttarget\\smartclient\\installedstate.db\t\tClient\t2\ttrue\tfalse\tfalse",
                    "UnableInterceptFilesSync.exe\ttarget\\smartclient\\unableinterceptfilessync.exe\t\tClient\t2\ttrue\tfalse\tfalse",
                    "b.txt\ttarget\\b.txt\t\tClient\t3\tfalse\ttrue\tfalse",
                    "com.dll\ttarget\\smartclient\\com.dll\tCOM\tClient\t3\tfalse\tfalse\ttrue",
                };
                File.WriteAllLines(Path.Combine(env.Svc.Files, "PatchFiles.txt"), lines);
                // 客户端原有记录：old.dll 服务端已卸载；智能客户端的安装状态库
                Execute(env.Db("PatchInstalledInfos.db"),
                    "CREATE TABLE PatchInstalledFiles (cPath nvarchar(500), cPatchVersion text, cIsNotIntercept integer);",
                    @"INSERT INTO PatchInstalledFiles VALUES ('target\old.dll','1','true');");
                // The installed-state table lists b.txt, which is in the server list, old.dll,
                // which is no longer installed, and keep.dll, which is neither. Only keep.dll
                // survives the sync.
                Execute(env.Db("InstalledState.db"),
                    "CREATE TABLE InstalledFiles (cPath nvarchar(500));",
                    @"INSERT INTO InstalledFiles VALUES ('target\b.txt'),('target\old.dll'),('target\keep.dll');");
                // 客户端补丁目录里手动放的文件
                Write(Path.Combine(env.TempDir, "smartclient", "hand.dll"), "hand");

                Assert.Equal("SyncPatchFiles: True errmsg:", env.Sync());
                Assert.Equal("g2", env.ClientGuid);
                env.WaitCopied();

                DataSet list = new DataSet();
                list.ReadXml(Path.Combine(env.TempDir, "PatchFilesInfo.xml"));
                // The copy list holds the hand-placed file and new.dll once despite the duplicate
                // line. b.txt, com.dll, InstalledState.db and the executable are absent.
                Assert.Equal(new[] { @"target\smartclient\hand.dll", @"target\SmartClient\sub\new.dll" },
                    list.Tables[0].Rows.Cast<DataRow>().Select(r => r["cPath"].ToString()).OrderBy(s => s).ToArray());
                Assert.Equal("new", File.ReadAllText(Path.Combine(env.Inst, "SmartClient", "sub", "new.dll")));
                Assert.Equal("hand", File.ReadAllText(Path.Combine(env.Inst, "SmartClient", "hand.dll")));
                Assert.False(File.Exists(Path.Combine(env.TempDir, "smartclient", "installedstate.db")));

                // The flag is cast to text so the comparison works on strings. new.dll is recorded
                // with the lower-case path target\smartclient\sub\new.dll, and old.dll is gone.
                Assert.Equal(new[] { @"target\b.txt|3|false", @"target\smartclient\com.dll|3|false", @"target\smartclient\sub\new.dll|2|true" },
                    Rows(env.Db("PatchInstalledInfos.db"), "SELECT cPath,cPatchVersion,CAST(cIsNotIntercept AS TEXT) FROM PatchInstalledFiles"));
                // b.txt (new) and com.dll (interface change) are listed. new.dll is not, although
                // it is marked new, because its not-intercept flag is true.
                Assert.Equal(new[] { @"target\b.txt", @"target\smartclient\com.dll" },
                    Rows(env.Db("PatchInstalledInfos.db"), "SELECT cPath FROM NewOrInterfaceChangeFiles"));
                // Only the COM entry reaches the registration table.
                Assert.Equal(new[] { @"target\smartclient\com.dll|COM" },
                    Rows(env.Db("PatchInstalledInfos.db"), "SELECT cPath,cType FROM NewOrInterfaceChangeRegistryFiles"));
                Assert.Equal(new[] { @"target\keep.dll" }, Rows(env.Db("InstalledState.db"), "SELECT cPath FROM InstalledFiles"));

                // 同一 guid 再同步（临时目录里只剩补丁文件清单）：什么也不做
                string log = env.Svc.Log;
                Assert.Equal("SyncPatchFiles: True errmsg:", env.Sync());
                Assert.Equal(log, env.Svc.Log);

                // 服务端又换了 guid，客户端已是同版本、也没有手动放的文件：已装补丁的记录保留（含大小写混合的路径），
                // 不再注册，001 没有要复制的文件，直接重启门户
                string portal = Path.Combine(env.Inst, "EnterprisePortal.exe");
                File.WriteAllText(portal, "#!/bin/sh\ntouch \"$0.started\"\n");
                Process.Start("chmod", "+x \"" + portal + "\"").WaitForExit();
                AppServer.AppServerSettings.PatchGuid = "g3";
                Assert.Equal("SyncPatchFiles: True errmsg:", env.Sync());
                // Waits up to 60 seconds for the portal marker.
                for (int i = 0; i < 60 && !File.Exists(portal + ".started"); i++)
                    System.Threading.Thread.Sleep(1000);
                Assert.True(File.Exists(portal + ".started"), env.Svc.Log);
                Assert.Equal("g3", env.ClientGuid);
                // The three records from the previous sync are still there.
                Assert.Equal(3, Rows(env.Db("PatchInstalledInfos.db"), "SELECT cPath FROM PatchInstalledFiles").Length);
                // Only the log written after the snapshot is checked for "register".
                Assert.DoesNotContain("register", env.Svc.Log.Substring(log.Length));

                // 服务端清单里的无法拦截文件下载不到：同步失败，不写新的 guid
                File.WriteAllLines(Path.Combine(env.Svc.Files, "PatchFiles.txt"), new[] { lines[0], "gone.dll\ttarget\\smartclient\\gone.dll\tNET\tClient\t4\ttrue\ttrue\tfalse" });
                AppServer.AppServerSettings.PatchGuid = "g4";
                Assert.StartsWith("SyncPatchFiles: False errmsg: strMsg:download", env.Sync());
                Assert.Equal("g3", env.ClientGuid);
            }
        }
    }
}
