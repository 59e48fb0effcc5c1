/*
 * Decides whether this client must pull patches from an application server and, if so, runs the
 * sync. SyncPatchFiles gets the server's patch guid through a WCF client and compares it with the
 * local guid in IsNeedSyncPatch. When the guids match, it either finishes a pending copy of temp
 * files, or clears the temp directory and then falls through into a full sync. A full sync refuses
 * to run while the server has pending file renames. Otherwise it prepares the client with
 * ModifyClientEnvironment and shows FrmPatchsync modally. Each failure returns false and records
 * the reason under "errmsg" in extendInfo.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using peldavik.U8.IntelInstall.Patchsync.Common;
using peldavik.U8.IntelInstall.Patchsync.Service;

namespace peldavik.U8.IntelInstall.Patchsync
{
    public class PatchsyncSrv
    {
        /// <summary>
        /// Builds the start command line, stops any running helper, downloads the helper exe and
        /// its dll into the SmartClient folder, then starts it with the "modifyclientenvironment"
        /// verb. errMsg comes from whichever of these steps failed.
        /// </summary>
        private static bool ModifyClientEnvironment(string strAccId, string strUserID, string strPassword,  
            string strDateTime, string strAppServer, string strLanguage, out string errMsg)
        {
            string strCmdLine = Functions.GetStartU8CmdLine(strAccId, strUserID, strPassword,  
                strDateTime, strAppServer, strLanguage);
            // The helper gets the command line in Base64 form rather than as plain text.
            strCmdLine = Functions.ConvertToBase64String(strCmdLine);
            // Runs before the download, so any running helper is ended before its files are
            // fetched again.
            Functions.KillUnableInterceptFilesSync();
            Trace.WriteLine("开始同步无法拦截文件的exe");
            bool bResult = Functions.DownloadFiles(strAppServer, "SmartClient", out errMsg, "UnableInterceptFilesSync.exe", "peldavik.U8.SmartClient.Handle.dll");
            if (!bResult)
            {
                return false;
            }
            else
            {
                Trace.WriteLine("同步无法拦截文件的exe结束");
                string applyFilePath = Functions.GetU8InstallPath() + @"\SmartClient\UnableInterceptFilesSync.exe";
                // Both the encoded command line and the raw login values are passed, and
                // strAppServer appears twice, so keep the order of these trailing arguments as it
                // is.
                bResult = ServiceCallSrv.StartProgram(applyFilePath, out errMsg, "modifyclientenvironment", strCmdLine, strAppServer, strUserID, strPassword, strDateTime, strAppServer, strLanguage);
                if (!bResult)
                {
                    return false;
                }
                return true;
            }
        }



        /// <summary>
        /// Returns true when no sync is needed or the dialog succeeds. Otherwise it returns false
        /// with extendInfo["errmsg"] set, and any exception thrown inside is caught and reported
        /// the same way. Of the login values, only the password is left out of the trace.
        /// </summary>
        public static bool SyncPatchFiles(string strAccId, string strUserID, string strPassword, string strDateTime,
                                          string strAppServer, string strLanguage,
                                          Dictionary<string, string> extendInfo)
        {
            Trace.WriteLine("SyncPatchFiles begin");
            Trace.WriteLine("strAccId:" + strAccId);
            Trace.WriteLine("strUserID:" + strUserID);
            Trace.WriteLine("strDateTime:" + strDateTime);
            Trace.WriteLine("strAppServer:" + strAppServer);
            Trace.WriteLine("strLanguage:" + strLanguage);

            string errMsg = string.Empty;
            try
            {
                Trace.WriteLine("开始获取服务端打完补丁后的注册表guid");
                // The same client is used again for the pending-rename check and is handed to
                // FrmPatchsync.
                GetAppServerPatchFileInfoSrvClient srv = new GetAppServerPatchFileInfoSrvClient(strAppServer);
                string appServerGuid = srv.GetAppServerPatchGuid();
                Trace.WriteLine("获取服务端打完补丁后的注册表guid结束，guid=" + appServerGuid);

                String tempDir = peldavik.U8.IntelInstall.Patchsync.Common.Functions.TempDir;
                if (!IsNeedSyncPatch(appServerGuid))
                {
                    // An empty temp directory means no earlier sync was left half done, so there
                    // is nothing to do.
                    if (!Functions.IsTempDirExistFiles())
                    {
                        return true;
                    }
                    object copyFilesSuccessFlag = Functions.GetRegistryValue(@"SOFTWARE\Selsaro\WF\V8.700\Install\SmartGuid", "patchFileCopySuccess");
                    // A missing registry value counts as 0.
                    int iflag = copyFilesSuccessFlag == null ? 0 : Convert.ToInt32(copyFilesSuccessFlag);
                    if (iflag == 0)
                    {
                        // A flag of 0 with temp files present means the files still need copying
                        // into place; no window handle is given.
                        if (!Functions.CopyUnableInterceptFilesToRightPath(strAccId, strUserID, strPassword, strDateTime, strAppServer, strLanguage, IntPtr.Zero, out errMsg))
                        {
                            extendInfo.Add("errmsg", errMsg);
                            return false;
                        }
                        return true;
                    }
                    else
                    {
                        // Makes up to three attempts to delete the temp directory. After a
                        // successful delete, break leaves the loop and execution continues into
                        // the full sync below, even though the guids matched.
                        for (int i = 0; i < 3; i++)
                        {
                            try
                            {
                                Trace.WriteLine("补丁同步环境出现了问题，尝试恢复补丁同步的初始环境开始");
                                Trace.WriteLine("清除临时目录下及其所有文件");
                                if (System.IO.Directory.Exists(tempDir))
                                    System.IO.Directory.Delete(tempDir, true);
                                Trace.WriteLine("补丁同步环境出现了问题，尝试恢复补丁同步的初始环境结束");
                                break;
                            }
                            catch (Exception ex)
                            {
                                // On attempts i = 0 and 1 it waits 500 ms and retries; on the
                                // third failure (i = 2) it gives up and builds manual recovery
                                // steps.
                                if (i <= 1)
                                {
                                    System.Threading.Thread.Sleep(500);
                                }
                                else
                                {
                                    string regStep = string.Empty;
                                    // Writes a new random guid to the SmartClient value. If that
                                    // write fails, clearing the value by hand is added as the
                                    // first recovery step.
                                    if (!ServiceCallSrv.WriteRegistry(@"SOFTWARE\Selsaro\WF\V8.700\Install\SmartGuid",
                                        "SmartClient", Guid.NewGuid().ToString(), out errMsg))
                                    {
                                        Trace.WriteLine("恢复补丁同步的初始环境,写入注册表错误:" + errMsg);
                                        regStep = "清空注册表路径HKEY_LOCAL_MACHINE\\SOFTWARE\\Selsaro\\WF\\V8.700\\Install\\SmartGuid项SmartClient的值；\n";
                                    }

                                    errMsg = "补丁同步环境出现了问题，并且尝试恢复补丁同步的初始环境失败，请按以下步骤手工恢复：\n";
                                    errMsg += regStep;
                                    errMsg += string.Format("删除目录{0}下所有文件；\n", tempDir);
                                    errMsg += string.Format("删除文件{0}。", Functions.GetU8InstallPath() + "\\smartclient\\PatchInstalledInfos.db");

                                    extendInfo.Add("errmsg", errMsg);
                                    Trace.WriteLine("尝试恢复补丁同步的初始环境异常：" + ex.Message + ex.StackTrace);
                                    return false;
                                }
                            }
                        }
                    }
                }

                // Reached when the guids differ or after the reset. A second reply field of "1"
                // means the server still has file renames pending a restart, so sync is refused.
                if (srv.IsPendingFileRenameOperations())
                {
                    extendInfo.Add("errmsg", "应用服务器更新了U8的补丁，但是还没有重新启动，请联系管理员重启应用服务器。\n如果重启服务器后依然无法登录，请联系管理员清空应用服务器注册表HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Session Manager: PendingFileRenameOperations的值。");
                    return false;
                }


                if (!ModifyClientEnvironment(strAccId, strUserID, strPassword, strDateTime, strAppServer, strLanguage, out errMsg))
                {
                    extendInfo.Add("errmsg", errMsg);
                    return false;
                }

                FrmPatchsync frmPatchsync = new FrmPatchsync(strAccId, strUserID, strPassword, strDateTime, strAppServer, strLanguage, srv, appServerGuid);
                // Only DialogResult.No counts as failure, and then the form's ErrMsg is reported;
                // any other result is treated as success.
                if (DialogResult.No == frmPatchsync.ShowDialog())
                {
                    extendInfo.Add("errmsg", frmPatchsync.ErrMsg);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                extendInfo.Add("errmsg", ex.Message);
                return false;
            }
        }


        /// <summary>
        /// Sync is needed only on smart-client or client-only installs whose local guid differs
        /// from the server's. For example, a smart client whose local guid equals the server guid
        /// returns false. Any other install type also returns false.
        /// </summary>
        private static bool IsNeedSyncPatch(string appServerGuid)
        {
            if (Functions.IsSmartClient() || Functions.IsOnlyClient())
            {
                if (Functions.GetPatchGuid() == appServerGuid)
                {
                    Trace.WriteLine("服务端打完补丁后的guid和客户端的guid一致，不需要同步补丁");
                    return false;
                }
            }
            else
            {
                Trace.WriteLine("既不是智能客户端又不是传统纯客户端不需要补丁同步");
                return false;
            }
            return true;
        }
    }
}
