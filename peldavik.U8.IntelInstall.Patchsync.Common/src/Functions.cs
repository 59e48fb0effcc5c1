/*
 * Static helpers for client patch sync. They read and write HKEY_LOCAL_MACHINE values under one
 * fixed install key to find the install path, the install type and the recorded patch guid. They
 * also manage a temp folder for downloaded patch files, end processes and start or stop services,
 * and hand downloads and program launches to ServiceCallSrv. Most helpers catch their own
 * exceptions and only trace them. SetRegistryValue also appends to the shared sbImportantError
 * buffer, which WriteLog flushes to a log file and then clears.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using Microsoft.Win32;

namespace peldavik.U8.IntelInstall.Patchsync.Common
{
    /// <summary>
    /// 补丁同步的公共函数：注册表、U8安装路径、临时目录、进程与服务、文件权限、下载与启动同步程序
    /// </summary>
    public class Functions
    {
        /// <summary>
        /// 补丁同步过程中的重要错误，由WriteLog写入日志文件
        /// </summary>
        public static StringBuilder sbImportantError = new StringBuilder();

        /// <summary>
        /// The registry path shared by the install-type reads; GetU8InstallPath appends
        /// \CurrentInstPath to it.
        /// </summary>
        private const string InstallKey = @"SOFTWARE\Selsaro\WF\V8.700\Install";
        private const string SmartGuidKey = @"SOFTWARE\Selsaro\WF\V8.700\Install\SmartGuid";

        //U8相关进程（补丁覆盖文件前要结束）
        private static readonly string[] U8RelationProcesses = { "EnterprisePortal" };

        #region 注册表
        /// <summary>
        /// 读HKEY_LOCAL_MACHINE下的注册表值，键或值不存在时返回null
        /// </summary>
        public static object GetRegistryValue(string subKey, string name)
        {
            try
            {
                // OpenSubKey opens the key read-only and returns null when it is missing, giving a
                // null result instead of an exception; a missing value also comes back null from
                // GetValue.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey))
                {
                    return key == null ? null : key.GetValue(name);
                }
            }
            catch (Exception e)
            {
                // Errors such as denied access return the same null as a missing key, so callers
                // cannot tell the two apart.
                Trace.WriteLine("GetRegistryValue--err:" + subKey + " " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// 写HKEY_LOCAL_MACHINE下的注册表值（键不存在时创建）
        /// </summary>
        public static void SetRegistryValue(string subKey, string name, string value)
        {
            try
            {
                // CreateSubKey opens the key for writing and creates any missing part of the path;
                // if the process lacks rights to write under HKEY_LOCAL_MACHINE, the failure lands
                // in the catch.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(subKey))
                {
                    key.SetValue(name, value);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("SetRegistryValue--err:" + subKey + " " + e.Message);
                // Unlike the read helpers, a failed write is also queued in sbImportantError, so
                // the next WriteLog call puts it in the log file.
                sbImportantError.AppendLine("SetRegistryValue--err:" + subKey + "\\" + name + " " + e.Message);
            }
        }

        /// <summary>
        /// U8安装路径（Install\CurrentInstPath的默认值，去掉末尾的\）
        /// </summary>
        public static string GetU8InstallPath()
        {
            // An empty value name reads the key's default value.
            object path = GetRegistryValue(InstallKey + @"\CurrentInstPath", string.Empty);
            if (path == null)
            {
                Trace.WriteLine("读取u8路径失败.");
                // Callers get an empty string rather than null, so they must check for it before
                // building paths.
                return string.Empty;
            }
            // Trailing backslashes are removed so callers can append paths that start with one,
            // e.g. C:\Apps\ becomes C:\Apps and then
            // C:\Apps\SmartClient\UnableInterceptFilesSync.exe.
            return path.ToString().TrimEnd('\\');
        }

        /// <summary>
        /// 客户端补丁guid（补丁同步成功后写入Install\SmartGuid的SmartClient值）
        /// </summary>
        public static string GetPatchGuid()
        {
            object guid = GetRegistryValue(SmartGuidKey, "SmartClient");
            // A missing value gives an empty string, the same as when no patch has been recorded.
            return guid == null ? string.Empty : guid.ToString();
        }

        /// <summary>
        /// 是否智能客户端（Install的InstallType值为SmartClient）
        /// </summary>
        public static bool IsSmartClient()
        {
            // Convert.ToString turns a missing value (null) into an empty string, so an absent
            // InstallType gives false rather than an exception; the comparison ignores case.
            return string.Equals(Convert.ToString(GetRegistryValue(InstallKey, "InstallType")), "SmartClient", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 是否传统纯客户端（Install的InstallType值为Client）
        /// </summary>
        public static bool IsOnlyClient()
        {
            // The same check as IsSmartClient, for the value Client; the two cannot both be true
            // at once.
            return string.Equals(Convert.ToString(GetRegistryValue(InstallKey, "InstallType")), "Client", StringComparison.OrdinalIgnoreCase);
        }
        #endregion

        #region 目录与文件
        /// <summary>
        /// 存放下载的补丁文件和PatchFilesInfo.xml的临时目录（其下按补丁文件的相对路径存放）
        /// </summary>
        public static string TempDir
        {
            // GetTempPath ends with a backslash, so plain concatenation gives e.g.
            // C:\Temp\U8PatchFiles for a temp path of C:\Temp\. The folder is not created here.
            get { return Path.GetTempPath() + "U8PatchFiles"; }
        }

        /// <summary>
        /// 临时目录里是否有补丁文件（补丁文件清单PatchFilesInfo.xml不算）
        /// </summary>
        public static bool IsTempDirExistFiles()
        {
            string strTempDir = TempDir;
            // Only the manifest directly in the temp folder is excluded; a PatchFilesInfo.xml
            // inside a subfolder counts as a patch file. A missing folder gives false without
            // listing anything.
            return Directory.Exists(strTempDir) && Array.Exists(Directory.GetFiles(strTempDir, "*", SearchOption.AllDirectories),
                f => !string.Equals(f, Path.Combine(strTempDir, "PatchFilesInfo.xml"), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// 创建目录（已存在时不处理）
        /// </summary>
        public static void CreatePathDirectory(string strPath)
        {
            // Directory.CreateDirectory also creates any missing parent folders.
            if (!Directory.Exists(strPath))
                Directory.CreateDirectory(strPath);
        }

        /// <summary>
        /// 创建文件全名所在的目录
        /// </summary>
        public static void CreateFullFileNameDirectory(string strFullFileName)
        {
            string strDir = Path.GetDirectoryName(strFullFileName);
            // GetDirectoryName returns null or empty for a bare file name or a root, and in that
            // case nothing is created.
            if (!string.IsNullOrEmpty(strDir))
                CreatePathDirectory(strDir);
        }

        /// <summary>
        /// 给文件加上Everyone完全控制的权限，失败只记跟踪
        /// </summary>
        public static void SetFileACL(string strFileName)
        {
            try
            {
                FileSecurity security = File.GetAccessControl(strFileName);
                // The rule uses the well-known World SID instead of the account name, so it works
                // whatever the system language.
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    FileSystemRights.FullControl, AccessControlType.Allow));
                // The changed rule only takes effect once it is written back. If the file is
                // missing or access is denied, the catch traces it and the file keeps its old
                // rights.
                File.SetAccessControl(strFileName, security);
            }
            catch (Exception e)
            {
                Trace.WriteLine("SetFileACL--err:" + strFileName + " " + e.Message);
            }
        }

        /// <summary>
        /// 把重要错误追加到日志文件（临时路径下的U8Patchsync.log）并清空
        /// </summary>
        public static void WriteLog()
        {
            try
            {
                // Nothing is written when no error is queued, so the log gets no empty timestamp
                // entries.
                if (sbImportantError.Length == 0)
                    return;
                // Each flush adds one local timestamp line followed by the queued lines;
                // AppendAllText creates the log file if it does not exist.
                File.AppendAllText(Path.GetTempPath() + "U8Patchsync.log",
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine + sbImportantError.ToString());
                // The buffer is cleared only after a successful append, so if the write fails the
                // errors stay queued for the next call.
                sbImportantError.Length = 0;
            }
            catch (Exception e)
            {
                Trace.WriteLine("WriteLog--err:" + e.Message);
            }
        }
        #endregion

        #region 数据转换
        /// <summary>
        /// Encodes to UTF-8 and then Base64, so non-ASCII text survives and the result holds only
        /// letters, digits, +, / and =; FromBase64String reverses this.
        /// </summary>
        public static string ConvertToBase64String(string str)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(str));
        }

        public static string FromBase64String(string str)
        {
            // Text that is not valid Base64 throws a FormatException, which is not caught here.
            return Encoding.UTF8.GetString(Convert.FromBase64String(str));
        }

        /// <summary>
        /// 把xml文本读成DataSet
        /// </summary>
        public static DataSet GetDataSetFromXml(string strXml)
        {
            DataSet ds = new DataSet();
            using (StringReader reader = new StringReader(strXml))
            {
                // When the text carries no schema, ReadXml infers tables and columns from the
                // elements, so each repeated element name becomes a table.
                ds.ReadXml(reader);
            }
            return ds;
        }

        /// <summary>
        /// 把行的两列转成字典（键不区分大小写，重复时后面的行为准）
        /// </summary>
        public static Dictionary<string, string> ConvertDataRowsToDic(DataRow[] rows, string keyColumn, string valueColumn)
        {
            Dictionary<string, string> dic = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow dr in rows)
            {
                // Indexing instead of Add lets a later row overwrite an earlier one with the same
                // key; a DBNull cell turns into an empty string through ToString.
                dic[dr[keyColumn].ToString()] = dr[valueColumn].ToString();
            }
            return dic;
        }

        /// <summary>
        /// 启动U8门户的命令行
        /// </summary>
        public static string GetStartU8CmdLine(string strAccId, string strUserID, string strPassword,
            string strDateTime, string strAppServer, string strLanguage)
        {
            // Every value is wrapped in double quotes so that a value containing spaces stays one
            // argument.
            return string.Format("-accid \"{0}\" -user \"{1}\" -password \"{2}\" -date \"{3}\" -server \"{4}\" -language \"{5}\"",
                strAccId, strUserID, strPassword, strDateTime, strAppServer, strLanguage);
        }
        #endregion

        #region 进程与服务
        public static int GetSessionId()
        {
            return Process.GetCurrentProcess().SessionId;
        }

        /// <summary>
        /// 通过U8SmartClient服务结束当前会话中指定名字的进程（不含自己）
        /// </summary>
        private static void KillCurrentSessionProcesses(string processName)
        {
            Process current = Process.GetCurrentProcess();
            // GetProcessesByName takes the name without the .exe extension.
            foreach (Process p in Process.GetProcessesByName(processName))
            {
                // Skipping the current process keeps the caller alive when it shares the name, and
                // the session check leaves copies running in other sessions untouched.
                if (p.Id != current.Id && p.SessionId == current.SessionId)
                {
                    Trace.WriteLine("kill " + processName + ":" + p.Id);
                    // Only the process id is passed to ServiceCallSrv.KillProcess; Process.Kill is
                    // not called here.
                    ServiceCallSrv.KillProcess(p.Id);
                }
            }
        }

        /// <summary>
        /// 结束U8相关进程
        /// </summary>
        public static void KillU8RelationProcesses()
        {
            // Ends each listed name in turn; the list holds only EnterprisePortal, so this does
            // the same as KillCurrentSessionEnterprisePortal.
            foreach (string name in U8RelationProcesses)
                KillCurrentSessionProcesses(name);
        }

        public static void KillCurrentSessionEnterprisePortal()
        {
            KillCurrentSessionProcesses("EnterprisePortal");
        }

        public static void KillUnableInterceptFilesSync()
        {
            KillCurrentSessionProcesses("UnableInterceptFilesSync");
        }

        /// <summary>
        /// 启动程序，失败只记跟踪
        /// </summary>
        public static void StartProcess(string strFileName, string strArgs)
        {
            try
            {
                // The call returns once the program is launched; it neither waits for the program
                // nor reads its exit code.
                Process.Start(strFileName, strArgs);
            }
            catch (Exception e)
            {
                Trace.WriteLine("StartProcess--err:" + strFileName + " " + e.Message);
            }
        }

        /// <summary>
        /// 启动Windows服务，失败只记跟踪
        /// </summary>
        public static void StartService(string serviceName)
        {
            try
            {
                using (ServiceController sc = new ServiceController(serviceName))
                {
                    // Start is only called when the service is not running, because starting a
                    // running service throws.
                    if (sc.Status != ServiceControllerStatus.Running)
                    {
                        sc.Start();
                        // Waits up to 30 seconds; if the service has not reached Running by then,
                        // WaitForStatus throws a timeout that the catch traces, so callers get no
                        // signal either way.
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("StartService--err:" + serviceName + " " + e.Message);
            }
        }

        /// <summary>
        /// 停止Windows服务，失败只记跟踪
        /// </summary>
        public static void StopService(string serviceName)
        {
            try
            {
                using (ServiceController sc = new ServiceController(serviceName))
                {
                    // Same pattern as StartService: skip when already stopped, otherwise stop and
                    // wait up to 30 seconds.
                    if (sc.Status != ServiceControllerStatus.Stopped)
                    {
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("StopService--err:" + serviceName + " " + e.Message);
            }
        }
        #endregion

        #region 补丁同步
        /// <summary>
        /// 通过U8SmartClient服务从应用服务器下载文件到U8安装目录的同名子目录
        /// </summary>
        /// <param name="strAppServer">应用服务器</param>
        /// <param name="strFolder">安装目录下的子目录，如SmartClient</param>
        /// <param name="errMsg">错误信息</param>
        /// <param name="fileNames">文件名</param>
        public static bool DownloadFiles(string strAppServer, string strFolder, out string errMsg, params string[] fileNames)
        {
            errMsg = string.Empty;
            // If the registry read fails, the install path is empty and each local target becomes
            // the bare relative path.
            string strInstallPath = GetU8InstallPath();
            bool bResult = true;
            // Begin and End bracket all downloads of one call, and End still runs after the loop
            // when a download failed.
            ServiceCallSrv.Begin();
            foreach (string fileName in fileNames)
            {
                // The same relative path names the file on the server and under the install
                // folder, e.g. folder SmartClient and file a.dll give \SmartClient\a.dll, saved to
                // the install path plus \SmartClient\a.dll.
                string strServerFilePath = "\\" + strFolder + "\\" + fileName;
                if (!ServiceCallSrv.DownloadFileFromU8AppServer(strAppServer, strServerFilePath, strInstallPath + strServerFilePath, false, out errMsg))
                {
                    bResult = false;
                    // The first failure stops the loop, so later files are not tried and errMsg
                    // keeps that failure's message.
                    break;
                }
            }
            ServiceCallSrv.End();
            return bResult;
        }

        /// <summary>
        /// 旧版本把NewOrInterfaceChangeRegistryFiles表建成了带主键的表（同一路径只能有一行注册信息），有主键时删掉，
        /// 按现在的结构（无主键）重建
        /// </summary>
        /// <param name="bDropped">是否删了表（删了要重启U8重新同步）</param>
        /// <param name="msg">出错消息</param>
        /// <returns>成功true失败false</returns>
        public static bool DropNewOrInterfaceChangeRegistryFilesTable(out bool bDropped, out string msg)
        {
            bDropped = false;
            msg = string.Empty;
            try
            {
                // InitDataSource runs first so that PatchSyncDataSource is set before the
                // primary-key check.
                DataAccess.InitDataSource();
                if (DataAccess.IsTableExistPK(DataAccess.PatchSyncDataSource, "NewOrInterfaceChangeRegistryFiles"))
                {
                    DataAccess.DropTable("NewOrInterfaceChangeRegistryFiles", DataAccess.PatchSyncDataSource);
                    // The drop comes before the create because the table keeps its name. bDropped
                    // is set only after both succeed, so a failure in the create returns false
                    // with bDropped still false.
                    DataAccess.CreateNewOrInterfaceChangeRegistryFilesTable();
                    bDropped = true;
                }
                return true;
            }
            catch (Exception e)
            {
                // Any failure is reported through msg and the trace instead of being thrown.
                msg = "修正补丁同步数据表NewOrInterfaceChangeRegistryFiles失败：" + e.Message;
                Trace.WriteLine(msg);
                return false;
            }
        }

        /// <summary>
        /// 通过U8SmartClient服务以当前用户启动UnableInterceptFilesSync.exe，把临时目录里的补丁文件复制到正确位置
        /// （参数：Base64编码的U8启动命令行、父窗口句柄）
        /// </summary>
        public static bool CopyUnableInterceptFilesToRightPath(string strAccId, string strUserID, string strPassword,
            string strDateTime, string strAppServer, string strLanguage, IntPtr parentHandle, out string errMsg)
        {
            // Base64 of the quoted command line contains no spaces or quotes, so it reaches the
            // launched program as a single argument.
            string strCmdLine = ConvertToBase64String(GetStartU8CmdLine(strAccId, strUserID, strPassword,
                strDateTime, strAppServer, strLanguage));
            string applyFilePath = GetU8InstallPath() + @"\SmartClient\UnableInterceptFilesSync.exe";
            // The parent window handle is passed as its decimal 64-bit value, which gives the same
            // text in 32-bit and 64-bit processes.
            return ServiceCallSrv.StartProgram(applyFilePath, out errMsg, strCmdLine, parentHandle.ToInt64().ToString());
        }
        #endregion
    }
}
