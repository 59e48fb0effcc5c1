// 替身：应用服务器的设置（监听地址与端口、文件目录、补丁 guid、待重启改名标志）。
// 先取 AppServer.exe.config 的 appSettings，再由命令行 key=value 覆盖。
using System;
using System.Configuration;
using System.IO;

namespace AppServer
{
    public static class AppServerSettings
    {
        public static string Host = "127.0.0.1";
        public static int Port = 4522;
        /// <summary>文件目录：补丁清单与可下载的文件（客户端服务替身的 download 也从这里取）</summary>
        public static string FileFolder = "files";
        public static string ListFileName = "PatchFiles.txt";
        public static string PatchGuid = string.Empty;
        public static bool PendingFileRenameOperations;

        public static void Load(string[] args)
        {
            foreach (string key in ConfigurationManager.AppSettings.AllKeys)
                Set(key, ConfigurationManager.AppSettings[key]);
            foreach (string arg in args)
            {
                int i = arg.IndexOf('=');
                if (i > 0)
                    Set(arg.Substring(0, i), arg.Substring(i + 1));
            }
            FileFolder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileFolder));
        }

        private static void Set(string key, string value)
        {
            switch (key.ToLower())
            {
                case "host": Host = value; break;
                case "port": Port = int.Parse(value); break;
                case "folder": FileFolder = value; break;
                case "guid": PatchGuid = value; break;
                case "pending": PendingFileRenameOperations = value == "1" || value.ToLower() == "true"; break;
            }
        }
    }
}
