/*
 * Repairs a client installation or relaunches the client, depending on the first argument. In
 * repair mode it opens the pipe-based helper service and downloads a fresh copy of the patch-sync
 * library into the temp folder. It overwrites the installed copy only when that copy is not newer
 * than a fixed cutoff, then relaunches the portal. After that it restores two COM libraries if
 * they are missing, writes two registry markers, and purges patch-history rows from two SQLite
 * databases. In the other mode it either passes the arguments to the file-copy service when the
 * temp folder holds files, or restarts the portal on smart-client machines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using peldavik.U8.IntelInstall.Patchsync.Common;
using System.Diagnostics;

namespace UnableInterceptFilesSync
{
    class Program
    {
        /// <summary>
        /// MessageBox, used by the table helper below, needs a single-threaded apartment on the
        /// main thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // In this mode args[1] carries the base64 launch parameter for the portal and args[2]
            // the application server host. In the other mode args[0] itself is the base64
            // parameter.
            if (args[0] == "modifyclientenvironment")
            {
                #region 尝试使用人工方式下载文件不做处理

                string strInstallPath = Functions.GetU8InstallPath();

                string strAppServer = args[2];
                string strError = string.Empty;
                System.Diagnostics.Trace.WriteLine("==========开始修正客户端环境===========");
                System.Diagnostics.Trace.WriteLine("==========对补丁同步文件进行优先处理下载===========");
                // Opens the shared pipe connection once. The download below passes false, so it
                // reuses this connection instead of opening and closing its own.
                ServiceCallSrv.Begin();
                string strTempDir = Functions.TempDir;
                // The temp path and the install path end in the same relative path, so the copy
                // below overwrites the installed library in place.
                string tmpPatchSyncFilePath = strTempDir + "\\SmartClient\\peldavik.U8.IntelInstall.Patchsync.dll";
                string localPatchSyncFilePath = strInstallPath + "\\SmartClient\\peldavik.U8.IntelInstall.Patchsync.dll";

                string serverPatchSyncFilePath = "\\SmartClient\\peldavik.U8.IntelInstall.Patchsync.dll";

                System.Threading.Thread.Sleep(20);
                // The result is not checked. If nothing was downloaded, File.Copy below throws,
                // the empty catch absorbs it, and the installed file stays as it was.
                ServiceCallSrv.DownloadFileFromU8AppServer(strAppServer, serverPatchSyncFilePath, tmpPatchSyncFilePath, false, out strError);
                System.Threading.Thread.Sleep(20);

                System.Diagnostics.Trace.WriteLine("==========对补丁同步文件进行优先处理下载 比较文件是否相同===========");
                System.Diagnostics.Trace.WriteLine(tmpPatchSyncFilePath);
                System.Diagnostics.Trace.WriteLine(localPatchSyncFilePath);
                // DateTime comparison ignores Kind. The parsed literal (Unspecified) and the UTC
                // write time are therefore compared by raw ticks, with no time-zone shift.
                DateTime dtLimit = DateTime.Parse("2017-12-20 00:00:00");
                // For a missing file this returns a very early sentinel time. That sends control
                // to the replace branch, so a missing installed copy is also filled in.
                DateTime dtModify = File.GetLastWriteTimeUtc(localPatchSyncFilePath);

                // A newer installed copy is left alone, and in that case the portal is not
                // relaunched here.
                if (dtModify > dtLimit)
                {
                    System.Diagnostics.Trace.WriteLine("==========对补丁同步文件进行优先处理下载 大于约定时间，不做处理===========");
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine("==========对补丁同步文件进行优先处理下载 小于约定时间===========");
                    try
                    {
                        // Client processes are killed so the library is not locked while being
                        // overwritten. The 500 ms pause gives them time to exit.
                        Functions.KillU8RelationProcesses();

                        System.Threading.Thread.Sleep(500);

                        System.Diagnostics.Trace.WriteLine("==========对补丁同步文件进行优先处理 复制文件到u8路径===========");
                        File.Copy(tmpPatchSyncFilePath, localPatchSyncFilePath, true);

                        System.Diagnostics.Trace.WriteLine("==========对补丁同步文件进行优先处理 删除临时目录文件===========");
                        File.Delete(tmpPatchSyncFilePath);

                        System.Threading.Thread.Sleep(50);

                        System.Diagnostics.Trace.WriteLine("==========对补丁同步文件进行优先处理 复制文件到u8路径完成===========");
                    }
                    catch (Exception)
                    {
                    }

                    // Runs whether or not the copy succeeded, because any failure was swallowed
                    // above. The processes killed earlier are brought back with the decoded launch
                    // parameter.
                    string strParam = Functions.FromBase64String(args[1]);
                    Trace.WriteLine("start U8");
                    System.Diagnostics.Process.Start(Functions.GetU8InstallPath() + "\\EnterprisePortal.exe", strParam);
                    
                }

                // Cleans up when the replace branch was skipped or failed before its own delete,
                // so no stale download lingers in the temp folder.
                if (File.Exists(tmpPatchSyncFilePath))
                {
                    File.Delete(tmpPatchSyncFilePath);
                    System.Diagnostics.Trace.WriteLine("==========对补丁同步文件进行优先处理下载 存在文件 删除处理===========");
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine("==========对补丁同步文件进行优先处理下载 不存在文件===========");
                }

                #endregion

                #region 需要修正的补丁号数据处理

                // May kill and relaunch the client a second time if the registry-files table had
                // to be recreated.
                DropNewOrInterfaceChangeRegistryFilesTable(args);

                Functions.SetRegistryValue("SOFTWARE\\Selsaro\\WF\\V8.700\\Install\\Installed\\ER", "", "PDM接口插件");
                Functions.SetRegistryValue("SOFTWARE\\Selsaro\\WF\\V8.700\\Install\\Installed\\TI", "", "发票管理");

                //修订客户端补丁更新，丢失cmd,servercommon文件
                ServiceCallSrv.Begin();

                // Pairs of absolute local path and server-relative path. Each library is
                // downloaded and COM-registered only when it is absent from the install folder.
                string strU8AgreeSrvPath = strInstallPath + "\\UFCOMSQL\\U8AgreeSrv.dll";
                string strU8AgreeSrvUPath = "\\UFCOMSQL\\U8AgreeSrv.dll";
                string strU8MAuthServicePath = strInstallPath + "\\U8M\\U8MAuthService.dll";
                string strU8MAuthServiceUPath = "\\U8M\\U8MAuthService.dll";
                string strErr = string.Empty;
                if (!File.Exists(strU8AgreeSrvPath))
                {
                    ServiceCallSrv.DownloadFileFromU8AppServer(strAppServer, strU8AgreeSrvUPath, strU8AgreeSrvPath, false, out strError);
                    System.Threading.Thread.Sleep(50);
                    // Registration goes through the same open pipe, because false is passed. The
                    // 50 ms pause follows the download that produced the file.
                    ServiceCallSrv.RegisterFile(strU8AgreeSrvPath, "COM", false,out strErr);
                }

                if (!File.Exists(strU8MAuthServicePath))
                {
                    ServiceCallSrv.DownloadFileFromU8AppServer(strAppServer, strU8MAuthServiceUPath, strU8MAuthServicePath, false, out strError);
                    System.Threading.Thread.Sleep(50);
                    ServiceCallSrv.RegisterFile(strU8MAuthServicePath, "COM", false,out strErr);
                }


                // Closes the connection opened just above. All pipe work in this mode happens
                // before this point.
                ServiceCallSrv.End();

                //修正移除错误的补丁数据库文件,修正数据表结构
                DataAccess.InitDataSource();

                // The statements are grouped per database, and each group runs as a single
                // transaction in DataAccess.Excute. The connection strings come from
                // InitDataSource, which must run first.
                List<string> newSql = new List<string>();

                //移除U8错误安装历史
                newSql.Add("delete from InstalledFiles where cPath like'Target\\WCF\\%';");
                DataAccess.Excute(DataAccess.InstalledStateDataSource, newSql);

                newSql.Clear();
                //移除U8错误安装历史
                newSql.Add("delete from patchInstalledFiles where cpath like'Target\\WCF\\%';");

                //移除数据库中不存在的文件记录
                newSql.Add("delete from patchInstalledFiles where cpath in(select cpath from NewOrInterfaceChangeFiles  where cDeployType not in('Common','Client'));");
                // Order matters: these rows are matched through subqueries on the two change
                // tables, so they must be deleted before the two statements below empty those
                // tables.
                newSql.Add("delete from patchInstalledFiles where cpath in(select cpath from NewOrInterfaceChangeRegistryFiles where cDeployType not in('Common','Client'));");

                newSql.Add("delete from NewOrInterfaceChangeFiles  where cDeployType not in('Common','Client');");
                newSql.Add("delete from NewOrInterfaceChangeRegistryFiles  where cDeployType not in('Common','Client');");
                // All five statements commit together or roll back together. The boolean result is
                // not inspected.
                DataAccess.Excute(DataAccess.PatchSyncDataSource, newSql);

                System.Diagnostics.Trace.WriteLine("==========结束修正客户端环境===========");

                #endregion
            }
            else
            {
                // Pending files in the temp folder take priority over a plain portal restart.
                if (Functions.IsTempDirExistFiles())
                {
                    CopyUnableInterceptFilesSrv svr = new CopyUnableInterceptFilesSrv();
                    svr.CopyUnableInterceptFiles(args);
                }
                else
                {
                    if (Functions.IsSmartClient())
                    {
                        // Only the current session's portal is killed before it is restarted with
                        // the decoded args[0].
                        Functions.KillCurrentSessionEnterprisePortal();
                        string strParam = Functions.FromBase64String(args[0]);
                        System.Diagnostics.Process.Start(Functions.GetU8InstallPath() + "\\EnterprisePortal.exe", strParam);
                    }
                }
            }
        }

        /// <summary>
        /// Delegates the table drop and recreation to Functions. On failure it shows the message
        /// and stops. When the table was recreated it kills and relaunches the portal using
        /// args[1]. Any exception is only traced, so the repair steps in Main continue afterwards.
        /// </summary>
        private static void DropNewOrInterfaceChangeRegistryFilesTable(string[] args)
        {
            try
            {
                bool tableRecreated = false;
                string msg = string.Empty;
                bool success = Functions.DropNewOrInterfaceChangeRegistryFilesTable(out tableRecreated, out msg);
                if (!success)
                {
                    // The message box is modal, so the repair run waits here until the user
                    // dismisses it.
                    MessageBox.Show(msg,"peldavik U8");
                    return;
                }
                if(tableRecreated)
                {
                    System.Diagnostics.Trace.WriteLine("kill U8");
                    Functions.KillU8RelationProcesses();
                    string strParam = Functions.FromBase64String(args[1]);
                    System.Diagnostics.Trace.WriteLine("start U8");
                    System.Diagnostics.Process.Start(Functions.GetU8InstallPath() + "\\EnterprisePortal.exe", strParam);
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("UnableInterceptFilesSync--main:" + e.Message);
            }
        }
    }
}
