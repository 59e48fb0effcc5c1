/*
 * Replaces the updater executable and then hands control back to it. When launched with arguments,
 * it stops the updater and task processes and rejoins the arguments. It splits them on a custom
 * separator into connection text, a base directory and a download address. It downloads the new
 * updater into that directory, grants read-and-execute rights on it, and when a fourth flag equals
 * "1" empties the DLLs section of the upload config. Whatever happens, the finally block restarts
 * the updater with the connection text, the directory and an OVER marker, and the static fields
 * carry the parsed values from Main to the helpers.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Diagnostics;
using System.Threading;

namespace U8UploadUpdaterSelf
{
    class Program
    {
        /// <summary>
        /// 数据连接
        /// </summary>
        private static string xmlConn;

        /// <summary>
        /// 路径
        /// </summary>
        private static string u8MarkPath;

        /// <summary>
        /// 自更新文件下载地址
        /// </summary>
        private static string updaterURL;

        /// <summary>
        /// U8UpLoad版本更新
        /// </summary>
        private static string updateExe = "U8UpLoadUpdater.exe";

        /// <summary>
        /// 配置文件
        /// </summary>
        private static string upconfig = "UploadConfig.config";
        static void Main(string[] args)
        {
            try
            {
                //防止updateLoadUpdater在更新自身
                if (args.Length > 0)
                {
                    //结束Updater
                    KillProcess("U8UpLoadUpdater");
                    // Kill does not wait for the process to exit, so the sleep below gives both
                    // processes time to end before the updater executable is overwritten.
                    KillProcess("U8UpLoadTask");
                    //休眠2秒
                    Thread.Sleep(2000);

                    // The shell splits the command line on spaces, so the pieces are rejoined with
                    // single spaces to restore values that contained spaces; the trailing space is
                    // trimmed before splitting.
                    StringBuilder strBuld = new StringBuilder();
                    foreach (string str in args)
                    {
                        strBuld.Append(str).Append(" ");
                    }
                    // Example: args {"conn", "text&%*@$#dir\&%*@$#addr&%*@$#1"} become strArr
                    // {"conn text", "dir\", "addr", "1"}.
                    string[] strArr = strBuld.ToString().Trim().Split(new string[] {"&%*@$#"}, StringSplitOptions.None);
                    // Split never returns an empty array here, so this check passes; with fewer
                    // than three segments the indexing below throws, the catch logs it, and the
                    // restart still runs.
                    if (strArr.Length > 0)
                    {
                        xmlConn = strArr[0];
                        // This directory is joined to file names without adding a separator, so it
                        // must end with one.
                        u8MarkPath = strArr[1];
                        updaterURL = strArr[2];
                        // A missing fourth segment counts as "0", which skips the config cleanup.
                        string udIdentifier = strArr.Length > 3 ? strArr[3] : "0";
                        U8UpLoadUtils.Loga.WriteFile("--测试下载自更新文件，" + "标识：" + udIdentifier);
                        // The download target is the updater executable itself, which is why its
                        // processes were stopped first.
                        U8UpLoadUtils.HttpHelper.DownLoad(updaterURL, u8MarkPath + updateExe);
                        SetRule(u8MarkPath + updateExe);
                        if (udIdentifier == "1")
                        {
                            U8UpLoadUtils.Loga.WriteFile("--测试处理自12.1的自升级");
                            DeleConfigAllNode();
                        }
                        U8UpLoadUtils.Loga.WriteFile("--测试完成自更新");
                    }
                }
            }
            catch (Exception ex)
            {
                U8UpLoadUtils.Loga.WriteFile("--测试升级错误:" + ex.Message);
            }
            finally
            {
                // Also runs when there were no arguments or parsing failed; then xmlConn and
                // u8MarkPath can be null, which concatenate as empty, leaving arguments of only
                // the separators plus OVER and a file name with no directory.
                ProcessStart(updateExe, xmlConn + "&%*@$#" + u8MarkPath + "&%*@$#OVER");
            }
        }

        /// <summary>
        /// 移除DLLs节点的所有节点
        /// </summary>
        private static void DeleConfigAllNode()
        {
            try
            {
                string configPath = u8MarkPath + upconfig;
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(configPath);
                // If the DLLs node is missing, SelectSingleNode returns null and RemoveAll throws;
                // the catch logs it and the file is not saved.
                XmlNode dllsNode = xDoc.SelectSingleNode("UpLoadConfig/DLLs");
                // RemoveAll drops every child node and attribute of DLLs but keeps the element
                // itself.
                dllsNode.RemoveAll();
                xDoc.Save(configPath);
                U8UpLoadUtils.Loga.WriteFile("--测试移除DLLs节点的所有节点成功");
            }
            catch (Exception ex)
            {
                U8UpLoadUtils.Loga.WriteFile("--测试移除DLLs节点的所有节点错误:" + ex.ToString());
            }
        }


        /// <summary>
        /// 根据进程名称关闭所有进程
        /// </summary>
        /// <param name="processName">process name</param>
        /// <returns>isComplete</returns>
        private static bool KillProcess(string processName)
        {
            bool kill = true;
            try
            {
                // Processes are killed in turn; the first Kill that throws jumps to the catch, so
                // any later ones keep running and the method returns false.
                Process[] ps = Process.GetProcessesByName(processName);
                if (ps.Length > 0)
                {
                    for (int i = 0; i < ps.Length; i++)
                    {
                        ps[i].Kill();
                    }
                }
            }
            catch (Exception)
            {
                kill = false;
            }
            return kill;
        }


        /// <summary>
        /// 源文件或目标文件加权限
        /// </summary>
        /// <param name="u8FilePath"></param>
        private static void SetRule(string u8FilePath)
        {
            try
            {
                //为将要拷贝的地方附加everyone读取和执行的权限（不给写入：别的用户不能在启动前替换它）
                FileInfo fileInfo = new FileInfo(u8FilePath);
                //获取访问控制实例
                FileSecurity fSecurity = fileInfo.GetAccessControl();
                //添加 Users 读取和执行权限
                fSecurity.AddAccessRule(new FileSystemAccessRule("Users", FileSystemRights.ReadAndExecute, AccessControlType.Allow));
                //添加 "Everyone" 账号的读取和执行权限
                fSecurity.AddAccessRule(new FileSystemAccessRule("Everyone", FileSystemRights.ReadAndExecute, AccessControlType.Allow));
                // The added rules apply only once written back here; any failure, such as a
                // missing file, is swallowed without logging.
                fileInfo.SetAccessControl(fSecurity);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// 程序启动
        /// </summary>
        /// <param name="proName">程序名</param>
        /// <param name="args">参数</param>
        private static void ProcessStart(string proName, string args)
        {
            string proPath = u8MarkPath + proName;
            try
            {
                ProcessStartInfo processStartInfo = new ProcessStartInfo(proPath);
                string proEx = Path.GetExtension(proPath);
                // The comparison is case-sensitive, so only a lower-case ".exe" extension gets the
                // working directory and settings below.
                if (proEx == ".exe")
                {
                    processStartInfo.WorkingDirectory = Path.GetDirectoryName(proPath);
                    //不使用外壳运行程序
                    processStartInfo.UseShellExecute = false;
                    //错误对话框的父窗口句柄
                    processStartInfo.ErrorDialogParentHandle = new IntPtr();
                    processStartInfo.ErrorDialog = false;
                    //运行动作参数设置
                    processStartInfo.Verb = "open";
                    processStartInfo.RedirectStandardError = false;
                    processStartInfo.RedirectStandardInput = false;
                    processStartInfo.RedirectStandardOutput = false;
                }
                processStartInfo.Arguments = args;
                // The Process object is disposed at once; the started program keeps running and is
                // not waited on.
                using (Process process = Process.Start(processStartInfo))
                { }
            }
            catch (Exception ex)
            {
                // Both the error and the full path tried are logged, since the path depends on
                // u8MarkPath.
                U8UpLoadUtils.Loga.WriteFile("--测试打开" + proName + "错误:" + ex.Message);
                U8UpLoadUtils.Loga.WriteFile("--测试" + proName + "路径:" + proPath);
            }
        }
    }
}
