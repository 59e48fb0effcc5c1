/*
 * Copies patch files from a temporary directory into the install, system and Windows directories
 * on a client, then re-registers the changed components. CopyUnableInterceptFiles drives the run.
 * It sets a registry flag to "0", ends related processes and reads the PatchFilesInfo.xml
 * manifest. It then stops the monitor service around the copy, restarts it, registers files, and
 * only after all of that sets the flag to "1". The copy and registration methods both map each
 * manifest row's cPath prefix to a real directory, and IsPathUnder drops rows that resolve outside
 * those three roots. After failed copies the user can retry once through a dialog, and failures
 * that remain skip registration.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Windows.Forms;
using peldavik.U8.IntelInstall.Patchsync.Common;
using peldavik.U8.SmartClient.Handle;
using Microsoft.VisualBasic;

namespace UnableInterceptFilesSync
{
    /// <summary>
    /// 复制无法拦截的文件至客户端处理类
    /// </summary>
    class CopyUnableInterceptFilesSrv
    {
        #region 公有方法与属性
        public CopyUnableInterceptFilesSrv()
        {
        }

        /// <summary>
        /// args[1] is passed on as the parent window handle for the retry dialog, so args needs at
        /// least two elements; with fewer, the index throws and the outer catch only logs it.
        /// </summary>
        internal void CopyUnableInterceptFiles(string[] args)
        {
            #region 同步打补丁时客户端需要重新拦截的文件
            //同步打补丁时客户端需要重新拦截的文件
            Trace.WriteLine("开始同步无法拦截的文件......");
            try
            {
                string strTempDir = Functions.TempDir;
                if (!Directory.Exists(strTempDir))
                {
                    Trace.WriteLine(string.Format("没有找到存放补丁文件的临时目录：{0}。", strTempDir));
                    return;
                }

                string errMsg;
                // The flag is set to "0" before any file is touched and back to "1" only at the
                // very end. Any return or exception in between leaves it at "0", and if this write
                // itself fails nothing else runs.
                bool success = ServiceCallSrv.WriteRegistry(@"SOFTWARE\Selsaro\WF\V8.700\Install\SmartGuid", "patchFileCopySuccess", "0", out errMsg);
                if (!success)
                {
                    Trace.WriteLine("patchFileCopySuccess写入异常：" + errMsg);
                    return;
                }

                // Processes are ended before the copy loop; a target still held open would make
                // File.Copy throw and put that file on the retry list.
                Functions.KillU8RelationProcesses();

                string strPatchFileList = strTempDir + @"\PatchFilesInfo.xml";
                DataSet ds = new DataSet();
                // Only the first table of the manifest is used, and each row must carry the cPath,
                // cFileName, cType, cIsNewAdd and cIsInerfaceChange columns read below; a missing
                // manifest throws to the outer catch.
                ds.ReadXml(strPatchFileList);

                //停止智能客户端监控服务
                Functions.StopService("u8smartclientmonitor");

                //HP取得U8安装目录
                string strU8InstallPath = Functions.GetU8InstallPath();
                // On failure the monitor service is restarted and the method returns before
                // registration, the message box and the success flag.
                success = SyncUnableInterceptFiles(ds.Tables[0], strTempDir, strU8InstallPath, args[1]);
                if (!success)
                {
                    Functions.StartService("u8smartclientmonitor");
                    return;
                }

                // RegisterUnableInterceptFiles catches its own exceptions, so the success message
                // and the "1" flag follow even if some files fail to register.
                Functions.StartService("u8smartclientmonitor");

                //重新注册无法拦截的文件
                RegisterUnableInterceptFiles(ds.Tables[0], strTempDir, strU8InstallPath);

                System.Windows.Forms.MessageBox.Show("客户端与服务端的补丁已经同步成功，请重新启动U8使用。", "peldavik U8");

                Trace.WriteLine("补丁同步成功");
                Functions.WriteLog();
                Functions.SetRegistryValue(@"SOFTWARE\Selsaro\WF\V8.700\Install\SmartGuid", "patchFileCopySuccess", "1");
            }
            catch (Exception exp)
            {
                Trace.WriteLine("无法拦截的文件同步失败：" + exp.Message + exp.StackTrace);
                Functions.WriteLog();
            }
            #endregion 同步打补丁时客户端需要重新拦截的文件
        }
        #endregion 公有方法与属性

        #region 类内部方法
        /// <summary>
        /// 重新注册无法拦截的文件
        /// </summary>
        /// <param name="dt">补丁文件清单</param>
        /// <param name="strTempDir">临时目录</param>
        /// <param name="strU8InstallPath">U8系统安装路径</param>
        private void RegisterUnableInterceptFiles(DataTable dt, string strTempDir, string strU8InstallPath)
        {
            string strSourceFilePath = string.Empty;
            string strTargetFilePath = string.Empty;
            try
            {
                Trace.WriteLine("开始注册无法拦截的文件");
                string strFilesType = string.Empty;
                Boolean isNewAdd, isInterfaceChanged;
                string strtResultMsg = string.Empty;
                string SystemDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System);
                // Cuts the system path at "WINDOWS" and appends it again, for example
                // "C:\Windows\system32" becomes "C:\WINDOWS\SYSTEM32", splits into "C:\" and
                // "\SYSTEM32", and gives "C:\WINDOWS".
                string WindowsDirectory = SystemDirectory.ToUpper().Split(new string[] { @"WINDOWS" }, StringSplitOptions.None)[0] + @"WINDOWS";
                // The client service is started and Begin is called before the loop, with End
                // after it, so every RegisterFile call falls between the two.
                Functions.StartService("U8SmartClient");
                ServiceCallSrv.Begin();
                foreach (DataRow dr in dt.Rows)
                {
                    // No source-file check is made here, so every manifest row is considered,
                    // including rows that had no file in the temporary directory.
                    strTargetFilePath = dr["cPath"].ToString().ToLower();//补丁文件的相对路径
                    // cPath is lowercased first so the prefixes match in any case;
                    // "Target\Bin\a.dll" becomes "target\bin\a.dll" and then installdir\bin\a.dll.
                    // Replace acts on every occurrence, not only a leading one.
                    strTargetFilePath = strTargetFilePath.Replace("target\\", strU8InstallPath + "\\");
                    strTargetFilePath = strTargetFilePath.Replace("systemfolder\\", SystemDirectory + "\\");
                    strTargetFilePath = strTargetFilePath.Replace("windowsfolder\\", WindowsDirectory + "\\");
                    // As in the copy step, a row whose resolved path leaves the three allowed
                    // roots, for example through "..", is skipped.
                    if (!IsTargetPathAllowed(strTargetFilePath, strU8InstallPath, SystemDirectory, WindowsDirectory))
                    {
                        Trace.WriteLine("目标路径不在允许的目录内，跳过：" + strTargetFilePath);
                        continue;
                    }
                    Trace.WriteLine("开始处理：" + dr["cFileName"].ToString() + " strTargetFilePath:" + strTargetFilePath);
                    strFilesType = dr["cType"].ToString();

                    // Convert.ToBoolean accepts "True" or "False" in any case; other text throws,
                    // which ends the whole loop through the catch below and leaves later rows
                    // unregistered.
                    isNewAdd = System.Convert.ToBoolean(dr["cIsNewAdd"]);
                    Trace.WriteLine("RegisterFile---isNewAdd=" + isNewAdd);
                    isInterfaceChanged = System.Convert.ToBoolean(dr["cIsInerfaceChange"]);
                    Trace.WriteLine("RegisterFile---isInterfaceChanged=" + isInterfaceChanged);

                    // Registration needs a non-empty type other than "others" and a row marked new
                    // or interface-changed; a failed RegisterFile is only logged and the loop
                    // continues.
                    if (!string.IsNullOrEmpty(strFilesType) && !(strFilesType.ToLower() == "others"))
                    {
                        if (isNewAdd || isInterfaceChanged) //增加或改变过接口才重新注册
                        {
                            if (!ServiceCallSrv.RegisterFile(strTargetFilePath, strFilesType, false, out strtResultMsg))
                                Trace.WriteLine("SyncUnableInterceptFiles---RegisterFile:" + strtResultMsg);
                        }
                    }

                    Trace.WriteLine(dr["cFileName"].ToString() + "处理结束");
                }
                ServiceCallSrv.End();
                Trace.WriteLine("注册无法拦截的文件完成");
            }
            catch (Exception exp)
            {
                Trace.WriteLine("RegisterUnableInterceptFiles发生错误：" + exp.Message);
            }
        }

        /// <summary>
        /// 同步文件
        /// </summary>
        /// <param name="dt">补丁文件清单</param>
        /// <param name="strTempDir">临时目录</param>
        /// <param name="strU8InstallPath">U8系统安装路径</param>
        /// <returns>同步文件成功标志</returns>
        private Boolean SyncUnableInterceptFiles(DataTable dt, string strTempDir, string strU8InstallPath, string strParentHandle)
        {
            string strSourceFilePath = string.Empty;
            string strTargetFilePath = string.Empty;
            // Kept across retry passes, so an executable copied in either pass is started.
            List<string> startupFileList = new List<string>();
            try
            {
                Trace.WriteLine("开始复制无法拦截的文件");
                string strCopyErrorMessages = string.Empty;
                string strExistsFilesMessage = string.Empty;

                string SystemDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System);
                string WindowsDirectory = SystemDirectory.ToUpper().Split(new string[] { @"WINDOWS" }, StringSplitOptions.None)[0] + @"WINDOWS";

                DialogResult result;
                // Counts passes: a second pass runs only if the first had failures and the dialog
                // returned OK, so there are at most two passes.
                int copyPass = 0;
                while (true)
                {
                    copyPass++;
                    // Reset on each pass so the failure list reflects only the latest pass. Files
                    // copied and deleted earlier fail the File.Exists check, so a retry reattempts
                    // only the failures.
                    strExistsFilesMessage = string.Empty;
                    foreach (DataRow dr in dt.Rows)
                    {
                        strTargetFilePath = dr["cPath"].ToString().ToLower();//补丁文件的相对路径
                        // "target\bin\a.dll" gives tempdir\bin\a.dll, while "systemfolder\x.dll"
                        // keeps its prefix and gives tempdir\systemfolder\x.dll.
                        strSourceFilePath = strTempDir + @"\" + strTargetFilePath.Replace("target\\", "");
                        // Checked before File.Exists, so a cPath containing ".." is not read from
                        // outside the temporary directory.
                        if (!IsPathUnder(strSourceFilePath, strTempDir))
                        {
                            Trace.WriteLine("源路径不在临时目录内，跳过：" + strSourceFilePath);
                            continue;
                        }
                        if (!File.Exists(strSourceFilePath))
                            continue;
                        strTargetFilePath = strTargetFilePath.Replace("target\\", strU8InstallPath + "\\");
                        // Must be read before the prefixes are replaced below, because after the
                        // replacement the markers are gone.
                        bool isSystemTarget = strTargetFilePath.Contains(@"systemfolder\") || strTargetFilePath.Contains(@"windowsfolder\");
                        strTargetFilePath = strTargetFilePath.Replace("systemfolder\\", SystemDirectory + "\\");
                        strTargetFilePath = strTargetFilePath.Replace("windowsfolder\\", WindowsDirectory + "\\");
                        if (!IsTargetPathAllowed(strTargetFilePath, strU8InstallPath, SystemDirectory, WindowsDirectory))
                        {
                            Trace.WriteLine("目标路径不在允许的目录内，跳过：" + strTargetFilePath);
                            continue;
                        }
                        // System and Windows targets get no directory creation; if one is missing,
                        // File.Copy throws and the file joins the retry list.
                        if (!isSystemTarget)
                            Functions.CreateFullFileNameDirectory(strTargetFilePath);

                        Trace.WriteLine("开始处理：" + dr["cFileName"].ToString() + " strTargetFilePath:" + strTargetFilePath);
                        try
                        {
                            // Overwrites an existing target. An exception from either this call or
                            // SetFileACL marks the file as failed, so a file can be copied but
                            // still be retried when setting its access rules fails.
                            File.Copy(strSourceFilePath, strTargetFilePath, true);
                            Functions.SetFileACL(strTargetFilePath);
                            // Only .exe targets whose path contains the
                            // "\startupaftercopytorightlocation______" marker are queued, and each
                            // only once even across passes.
                            if (strTargetFilePath.EndsWith(".exe") && strTargetFilePath.Contains("\\startupaftercopytorightlocation______"))
                            {
                                if (!startupFileList.Contains(strTargetFilePath))
                                    startupFileList.Add(strTargetFilePath);
                            }

                            // The temporary copy is removed only after a successful copy; if the
                            // delete fails, that is just logged, the file stays, and a retry pass
                            // copies it again.
                            try
                            {
                                //将临时目录里文件删除
                                File.Delete(strSourceFilePath);
                            }
                            catch (Exception exp)
                            {
                                Trace.WriteLine(string.Format("删除文件{0}错误。", exp.Message));
                            }
                        }
                        catch (Exception exp)  //复制文件错误.
                        {
                           // Failed targets are joined with "|" for the retry dialog. Files that
                           // still fail after the last pass make the copy fail, so neither
                           // registration nor the success flag follows.
                           if (string.IsNullOrEmpty(strExistsFilesMessage))
                               strExistsFilesMessage = strTargetFilePath;
                           else
                               strExistsFilesMessage = strExistsFilesMessage + "|" + strTargetFilePath;
                           Trace.WriteLine("复制文件发生错误（可能不影响结果，方便查错）：" + exp.Message);
                        }

                        Trace.WriteLine(dr["cFileName"].ToString() + "处理结束");
                    }

                    if (!string.IsNullOrEmpty(strExistsFilesMessage))
                    {
                        // An empty handle shows the dialog with no owner; otherwise the text is
                        // parsed as a 32-bit window handle.
                        if (string.IsNullOrEmpty(strParentHandle))
                            result = Handle.ShowHandle(strExistsFilesMessage, IntPtr.Zero);
                        else
                            result = Handle.ShowHandle(strExistsFilesMessage, (IntPtr)Int32.Parse(strParentHandle));
                        
                        if (result == DialogResult.OK)
                        {
                            // OK on the first pass retries; OK on the second pass or any other
                            // result falls through to break with the failures still recorded.
                            if (copyPass < 2)
                            {
                                //重试
                                continue;
                            }
                        }
                    }
                    break;
                }

                Trace.WriteLine("开始启动可执行文件");
                // Runs before the result check, so queued executables start even when some copies
                // failed.
                foreach (string startupFile in startupFileList)
                {
                    Trace.WriteLine("启动：" + startupFile);
                    Functions.StartProcess(startupFile, string.Empty);
                }
                Trace.WriteLine("启动可执行文件结束");

                // A non-empty list after the final pass means at least one copy still failed.
                if (!string.IsNullOrEmpty(strExistsFilesMessage))
                    return false;
                Trace.WriteLine("复制无法拦截的文件完成");
                return true;
            }
            catch (Exception exp)
            {
                // Unexpected errors, such as a handle that does not parse, also report failure to
                // the caller.
                Trace.WriteLine("SyncUnableInterceptFiles发生错误：" + exp.Message);
                return false;
            }
        }

        /// <summary>
        /// A path passes if it lies under any one of the three roots.
        /// </summary>
        private static bool IsTargetPathAllowed(string path, string installDir, string systemDir, string windowsDir)
        {
            return IsPathUnder(path, installDir) || IsPathUnder(path, systemDir) || IsPathUnder(path, windowsDir);
        }

        private static bool IsPathUnder(string path, string baseDir)
        {
            try
            {
                // An empty base becomes the current drive root. Appending one separator makes "C:\U8"
                // not match "C:\U81\x", and GetFullPath resolves ".." before the prefix test.
                string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "\\" : baseDir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                // A relative input resolves against the process's current directory; the prefix
                // test below ignores case, as Windows paths do.
                string fullPath = Path.GetFullPath(path);
                return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // Any path that GetFullPath rejects, such as one with invalid characters, counts
                // as outside, so callers skip that row.
                return false;
            }
        }
        #endregion 类内部方法
    }
}
