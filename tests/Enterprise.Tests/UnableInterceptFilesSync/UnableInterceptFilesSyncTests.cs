using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Xunit;

namespace Enterprise.Tests.UnableInterceptFilesSync
{
    /// <summary>
    /// 001 UnableInterceptFilesSync.exe 在客户端服务替身旁运行（mono，子进程）：安装目录由注册表 CurrentInstPath 指定，
    /// 补丁临时目录是子进程临时目录下的 U8PatchFiles；Windows 目录在 Mono 下是当前目录里的 WINDOWS。
    /// </summary>
    public class UnableInterceptFilesSyncTests
    {
        /// <summary>
        /// Keys passed to Run001 as the answer to dialogs; the locked-file test shows Return leads
        /// to one retry and Escape to none.
        /// </summary>
        const uint Return = 0xff0d, Escape = 0xff1b;
        const string Guid = @"SOFTWARE\Selsaro\WF\V8.700\Install\SmartGuid";
        static readonly string Cmd = Convert.ToBase64String(Encoding.UTF8.GetBytes("-accid \"001\""));

        static string Install(SmartClientServiceFixture s, string installType = "SmartClient")
        {
            string inst = Path.Combine(s.Root, "inst");
            // 代码里既有 SmartClient 也有 smartclient：区分大小写的文件系统上用链接让两者是同一目录
            Directory.CreateDirectory(Path.Combine(inst, "SmartClient"));
            // The link target is relative, so smartclient resolves to the SmartClient directory
            // next to it.
            Process.Start("ln", "-s SmartClient \"" + Path.Combine(inst, "smartclient") + "\"").WaitForExit();
            Script(Path.Combine(inst, "EnterprisePortal.exe"), "portal.txt");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Selsaro\WF\V8.700\Install\CurrentInstPath"))
                key.SetValue(string.Empty, inst);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Selsaro\WF\V8.700\Install"))
                key.SetValue("InstallType", installType);
            return inst;
        }

        // 替身程序：把命令行写到同目录的 output 文件
        static void Script(string path, string output)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/" + output + "\"\n");
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
        }

        // 001 启动程序后不等它：等脚本写出的内容（最多 10 秒）
        static string Output(string path)
        {
            // Polls every 100 ms up to 100 times until the file exists and is non-empty; returns
            // null if it never appears.
            for (int i = 0; i < 100 && !(File.Exists(path) && File.ReadAllText(path).Length > 0); i++) System.Threading.Thread.Sleep(100);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }

        static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        static object Sql(string db, string sql)
        {
            // Each call opens its own connection; SQLite creates the database file when it does
            // not exist yet, which the table-creating calls rely on.
            using (var conn = new SQLiteConnection("data source=" + db))
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                conn.Open();
                return cmd.ExecuteScalar();
            }
        }

        static object Reg(string key, string name)
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key))
                return k?.GetValue(name);
        }

        [Fact]
        public void ModifyClientEnvironment()
        {
            using (var s = new SmartClientServiceFixture())
            {
                // sc goes through the lowercase symlink, so its databases live in the SmartClient
                // directory.
                string inst = Install(s), sc = Path.Combine(inst, "smartclient");
                string dll = Path.Combine(inst, "SmartClient", "peldavik.U8.IntelInstall.Patchsync.dll");
                Write(dll, "old");
                // The installed copy is backdated so it counts as older than the one the service
                // offers.
                File.SetLastWriteTimeUtc(dll, new DateTime(2017, 1, 1));
                Write(Path.Combine(s.Files, "SmartClient", "peldavik.U8.IntelInstall.Patchsync.dll"), "new");
                Write(Path.Combine(s.Files, "UFCOMSQL", "U8AgreeSrv.dll"), "agree");
                Write(Path.Combine(s.Files, "U8M", "U8MAuthService.dll"), "auth");
                // Of these two rows only the one outside the WCF folder is expected to remain.
                Sql(sc + "/InstalledState.db", "create table InstalledFiles(cPath text); insert into InstalledFiles values('Target\\WCF\\a.dll'),('Target\\keep.dll');");
                // The registry-files table starts with a primary key so the test can see it
                // replaced by a table without one.
                Sql(sc + "/PatchInstalledInfos.db", "create table PatchInstalledFiles(cPath text, cPatchVersion text, cIsNotIntercept bit);" +
                    "create table NewOrInterfaceChangeFiles(cPath text, cDeployType text);" +
                    "create table NewOrInterfaceChangeRegistryFiles(cPath text primary key, cDeployType text);" +
                    "insert into PatchInstalledFiles(cPath) values('Target\\WCF\\b.dll'),('Target\\srv.dll'),('Target\\keep.dll');" +
                    "insert into NewOrInterfaceChangeFiles values('Target\\srv.dll','Server'),('Target\\keep.dll','Client');");

                s.Run001(Return, "modifyclientenvironment", Cmd, "127.0.0.1", "demo", "pwd", "2026-12-13", "127.0.0.1", "zh-CN");

                Assert.Equal("new", File.ReadAllText(dll));
                Assert.Equal("-accid 001", Output(Path.Combine(inst, "portal.txt")));
                // Registry key names are checked against their default values for the two
                // installed-product entries.
                Assert.Equal("PDM接口插件", Reg(@"SOFTWARE\Selsaro\WF\V8.700\Install\Installed\ER", ""));
                Assert.Equal("发票管理", Reg(@"SOFTWARE\Selsaro\WF\V8.700\Install\Installed\TI", ""));
                Assert.Equal("agree", File.ReadAllText(Path.Combine(inst, "UFCOMSQL", "U8AgreeSrv.dll")));
                // The DLL is registered as COM from the install directory's U8M folder, as
                // recorded in the fixture log.
                Assert.Contains("register COM " + inst + "/U8M/U8MAuthService.dll", s.Log);
                Assert.Equal(1L, Sql(sc + "/InstalledState.db", "select count(*) from InstalledFiles"));
                // b.dll (under WCF) and srv.dll (deployed to Server) are gone, leaving only
                // keep.dll.
                Assert.Equal("Target\\keep.dll", Sql(sc + "/PatchInstalledInfos.db", "select group_concat(cPath) from PatchInstalledFiles"));
                Assert.Equal(1L, Sql(sc + "/PatchInstalledInfos.db", "select count(*) from NewOrInterfaceChangeFiles"));
                // 带主键的注册文件表被删掉并按新结构（无主键）重建
                Assert.Equal(0L, Sql(sc + "/PatchInstalledInfos.db", "select count(*) from pragma_table_info('NewOrInterfaceChangeRegistryFiles') where pk>0"));
                // The rebuilt table has 12 columns.
                Assert.Equal(12L, Sql(sc + "/PatchInstalledInfos.db", "select count(*) from pragma_table_info('NewOrInterfaceChangeRegistryFiles')"));

                // 已安装的是约定日期之后的文件：不替换，也不重启门户
                File.WriteAllText(dll, "mine");
                // Deleted so that its absence after the second run shows the portal was not
                // started again.
                File.Delete(Path.Combine(inst, "portal.txt"));
                s.Run001(Return, "modifyclientenvironment", Cmd, "127.0.0.1", "demo", "pwd", "2026-12-13", "127.0.0.1", "zh-CN");
                Assert.Equal("mine", File.ReadAllText(dll));
                Assert.False(File.Exists(Path.Combine(inst, "portal.txt")));
            }
        }

        [Fact]
        public void CopiesRegistersSetsFlagAndStartsMarkedPrograms()
        {
            using (var s = new SmartClientServiceFixture())
            {
                string inst = Install(s), temp = Path.Combine(s.Tmp, "U8PatchFiles");
                // A unique name lets the test prove the file was not copied outside the fixture
                // root.
                string escape = "escape-" + System.Guid.NewGuid().ToString("N") + ".txt";
                Write(Path.Combine(temp, "smartclient", "a.dll"), "a");
                Write(Path.Combine(temp, "smartclient", "b.dll"), "b");
                Write(Path.Combine(temp, "c.txt"), "c");
                Write(Path.Combine(temp, "u8 m", "d.dll"), "d");
                Write(Path.Combine(temp, "windowsfolder", "w.txt"), "w");
                Write(Path.Combine(s.Root, escape), "x");
                Script(Path.Combine(temp, "smartclient", "startupaftercopytorightlocation______run.exe"), "run.txt");
                // Under Mono the Windows directory is the WINDOWS folder in the working directory,
                // so it must exist first.
                Directory.CreateDirectory(Path.Combine(s.Work, "WINDOWS"));
                File.WriteAllText(Path.Combine(temp, "PatchFilesInfo.xml"), "<NewDataSet>" +
                    Row("Target\\SmartClient\\a.dll", "COM", true, false) + Row("Target\\SmartClient\\b.dll", "COM", false, false) +
                    Row("Target\\c.txt", "others", true, true) + Row("Target\\U8 M\\d.dll", "NET", false, true) +
                    Row("WindowsFolder\\w.txt", "", true, false) + Row("Target\\SmartClient\\startupaftercopytorightlocation______run.exe", "", false, false) +
                    Row("Target\\..\\..\\" + escape, "COM", true, true) + "</NewDataSet>");

                s.Run001(Return, Cmd, "0");

                foreach (string f in new[] { "smartclient/a.dll", "smartclient/b.dll", "c.txt", "u8 m/d.dll" })
                    Assert.Equal(Path.GetFileName(f)[0].ToString(), File.ReadAllText(Path.Combine(inst, f)));
                // The source is gone after the copy, so patch files are moved rather than
                // duplicated.
                Assert.False(File.Exists(Path.Combine(temp, "smartclient", "a.dll")));
                Assert.Equal("w", File.ReadAllText(Path.Combine(s.Work, "WINDOWS", "w.txt")));
                Assert.NotNull(Output(Path.Combine(inst, "smartclient", "run.txt")));
                // Nothing was written two levels above the root, while the original file below
                // stays in place.
                Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(s.Root), "..", escape)));
                Assert.True(File.Exists(Path.Combine(s.Root, escape)));
                string log = s.Log;
                Assert.Contains("\"patchFileCopySuccess\" \"0\" => 0", log);
                // Only a.dll (COM, new) and d.dll (NET, interface changed) are registered; b.dll
                // has neither flag, and c.txt, w.txt and the escaping row are skipped.
                Assert.Equal(new[] { "COM " + inst + "/smartclient/a.dll", "NET " + inst + "/u8 m/d.dll" },
                    Regex.Matches(log, "register (.*)").Cast<Match>().Select(m => m.Groups[1].Value.Trim()).ToArray());
                // The success flag ends as "1" once every copy succeeded.
                Assert.Equal("1", Reg(Guid, "patchFileCopySuccess"));
            }
        }

        /// <summary>
        /// Builds one Files element; the file name is the last path segment after turning
        /// backslashes into slashes, and the flags are written as lowercase true or false.
        /// </summary>
        static string Row(string path, string type, bool isNew, bool changed) =>
            "<Files><cFileName>" + Path.GetFileName(path.Replace('\\', '/')) + "</cFileName><cPath>" + path + "</cPath><cType>" + type +
            "</cType><cIsNewAdd>" + isNew.ToString().ToLower() + "</cIsNewAdd><cIsInerfaceChange>" + changed.ToString().ToLower() + "</cIsInerfaceChange></Files>";

        [Theory]
        [InlineData(Return, 2)]
        [InlineData(Escape, 1)]
        public void LockedFile_RetryDialogOkCopiesAgainOnce(uint answer, int dialogs)
        {
            using (var s = new SmartClientServiceFixture())
            {
                string inst = Install(s), temp = Path.Combine(s.Tmp, "U8PatchFiles");
                Write(Path.Combine(temp, "windowsfolder", "blocker", "locked.dll"), "l");
                // A plain file where a directory is needed makes the copy to WINDOWS fail.
                Write(Path.Combine(s.Work, "WINDOWS", "blocker"), "a file, not a folder"); // 目标无法写入
                File.WriteAllText(Path.Combine(temp, "PatchFilesInfo.xml"), "<NewDataSet>" + Row("WindowsFolder\\blocker\\locked.dll", "COM", false, false) + "</NewDataSet>");

                s.Run001(answer, Cmd, "0");

                // Each handle lookup in the log stands for one dialog shown for the locked file,
                // so the count equals the dialogs expected.
                Assert.Equal(dialogs, Regex.Matches(s.Log, "gethandle \"WINDOWS\\\\blocker\\\\locked.dll\" => 0 0").Count);
                // 文件仍未复制：复制失败，不注册，成功标志保持 0
                Assert.DoesNotContain("register", s.Log);
                Assert.Equal("0", Reg(Guid, "patchFileCopySuccess"));
            }
        }

        [Fact]
        public void ServiceAnswersError_StopsBeforeCopying()
        {
            // 服务写不了注册表，回答错误文本（首字符不是 0）：ServiceCallSrv 判失败，001 不复制也不置成功标志
            string notAFolder = Path.Combine(Path.GetTempPath(), "not-a-registry-" + System.Guid.NewGuid().ToString("N"));
            File.WriteAllText(notAFolder, "");
            try
            {
                using (var s = new SmartClientServiceFixture(serviceRegistry: notAFolder))
                {
                    string inst = Install(s), temp = Path.Combine(s.Tmp, "U8PatchFiles");
                    // Removing any earlier value lets the Null assert prove nothing was written;
                    // false keeps DeleteValue from throwing when the value is absent.
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Guid)) key.DeleteValue("patchFileCopySuccess", false);
                    Write(Path.Combine(temp, "a.dll"), "a");
                    File.WriteAllText(Path.Combine(temp, "PatchFilesInfo.xml"), "<NewDataSet>" + Row("Target\\a.dll", "COM", true, false) + "</NewDataSet>");

                    s.Run001(Return, Cmd, "0");

                    // The service replied with error text instead of 0.
                    Assert.Contains("\"patchFileCopySuccess\" \"0\" => 错误：", s.Log);
                    Assert.False(File.Exists(Path.Combine(inst, "a.dll")));
                    Assert.Null(Reg(Guid, "patchFileCopySuccess"));
                }
            }
            finally { File.Delete(notAFolder); }
        }

        [Fact]
        public void NoPatchFiles_RestartsPortalOnSmartClient()
        {
            using (var s = new SmartClientServiceFixture())
            {
                string inst = Install(s);
                // No patch files were prepared, and with install type SmartClient the portal is
                // restarted with the decoded arguments.
                s.Run001(Return, Cmd, "0");
                Assert.Equal("-accid 001", Output(Path.Combine(inst, "portal.txt")));
            }
        }
    }
}
