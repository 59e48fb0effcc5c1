/*
 * Registers the given directory as a smart-client install, calls SyncPatchFiles once, and prints
 * the result with any error message. The exit code is 0 when the call succeeds and 1 otherwise.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using peldavik.U8.IntelInstall.Patchsync;

// 015 的示例：像门户登录时那样调用 PatchsyncSrv.SyncPatchFiles，打印结果与 extendInfo["errmsg"]。
// 先把 U8 安装目录写入注册表（Install\CurrentInstPath，InstallType=SmartClient 即智能客户端）。
// 用法：mono Example015.exe <U8安装目录> [应用服务器] [账套] [用户] [密码] [日期] [语言]
static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Selsaro\WF\V8.700\Install\CurrentInstPath"))
            key.SetValue(string.Empty, args[0]);
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Selsaro\WF\V8.700\Install"))
            key.SetValue("InstallType", "SmartClient");

        string[] a = { "127.0.0.1", "001", "demo", "", DateTime.Today.ToString("yyyy-MM-dd"), "zh-CN" };
        // Arguments after the directory overwrite the defaults in order: server, account, user,
        // password, date, language. With only the directory given, nothing is copied, and
        // arguments beyond six are ignored.
        Array.Copy(args, 1, a, 0, Math.Min(args.Length - 1, a.Length));
        Dictionary<string, string> extendInfo = new Dictionary<string, string>();
        // The call takes the values in a different order: account, user, password, date, server,
        // then language.
        bool ok = PatchsyncSrv.SyncPatchFiles(a[1], a[2], a[3], a[4], a[0], a[5], extendInfo);
        string errMsg;
        // If the key is absent, TryGetValue leaves errMsg null, which prints as an empty value.
        extendInfo.TryGetValue("errmsg", out errMsg);
        Console.WriteLine("SyncPatchFiles: " + ok);
        Console.WriteLine("errmsg: " + errMsg);
        return ok ? 0 : 1;
    }
}
