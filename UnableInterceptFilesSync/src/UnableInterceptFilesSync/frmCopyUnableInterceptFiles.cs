/*
 * Copies patch files that could not be replaced in place from a temp directory into the install
 * and system folders, registers them, then starts the portal. On load, an empty temp directory
 * means the portal is started at once. Otherwise a background worker runs
 * CopyUnableInterceptFiles, which ends processes, reads PatchFilesInfo.xml, copies each listed
 * file with a retry prompt, and then registers the typed files. The worker thread reaches the
 * label and dialog only through Invoke and reports progress to the bar. The completion handler
 * starts the portal only on a true result and closes the form either way.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Security.Principal;
using System.IO;
using System.ServiceProcess;

namespace UnableInterceptFilesSync
{
    public partial class FrmCopyUnableInterceptFiles : Form
    {
        public FrmCopyUnableInterceptFiles(string[] args)
        {
            InitializeComponent();
            // Kept for later use: the load handler passes it to the worker, and both launch paths
            // decode its first element as the portal's command line, so it must hold at least one
            // element.
            _args = args;
        }
        //无法拦截的文件拷贝
        private bool CopyUnableInterceptFiles(string[] args)
        {
            ShowSyncInfo("开始同步无法拦截的文件......");
            System.Diagnostics.Trace.WriteLine("开始同步无法拦截的文件......");
            try
            {
                string strTempDir = peldavik.U8.IntelInstall.Patchsync.Common.Functions.TempDir;
                // A missing temp directory is only reported and execution continues; the XML read
                // below then throws into the catch, which returns false.
                if (!System.IO.Directory.Exists(strTempDir))
                {
                    ShowSyncInfo(String.Format("发生错误，没有找到存放补丁文件的临时目录：{0}。", strTempDir));
                    System.Diagnostics.Trace.WriteLine(String.Format("发生错误，没有找到存放补丁文件的临时目录：{0}。", strTempDir));
                }

                // The progress values 5, 10, 15, 20, 70, 75 and 100 are fixed milestones, not a
                // per-file count.
                backgroundWorker1.ReportProgress(5);

                //结束所有U8相关进程
                ShowSyncInfo("正在结束所有U8相关进程......");
                // This runs before any file is copied or registered.
                peldavik.U8.IntelInstall.Patchsync.Common.Functions.KillU8RelationProcesses();
                ShowSyncInfo("U8相关进程结束完毕");

                backgroundWorker1.ReportProgress(10);

                //读取XML文件
                string strFileName = strTempDir + "\\PatchFilesInfo.xml";
                DataSet ds = new DataSet();
                // Only the first table is used, and its rows must carry cPath, cFileName and cType
                // columns, which both the copy pass and the register pass read.
                ds.ReadXml(strFileName);

                backgroundWorker1.ReportProgress(15);

                //取得U8安装目录
                String strU8InstallPath = peldavik.U8.IntelInstall.Patchsync.Common.Functions.GetU8InstallPath();

                backgroundWorker1.ReportProgress(20);

                //同步无法拦截的文件
                if (!SyncUnableInterceptFiles(ds.Tables[0], strTempDir, strU8InstallPath))
                {
                    // A false copy result, from a declined retry or an unexpected error, resets
                    // the bar to 0 and skips registration.
                    backgroundWorker1.ReportProgress(0);
                    return false;
                }

                backgroundWorker1.ReportProgress(70);

                backgroundWorker1.ReportProgress(75);

                //注册无法拦截的文件
                this.RegisterUnableInterceptFiles(ds.Tables[0], strTempDir, strU8InstallPath);

                // RegisterUnableInterceptFiles catches its own errors, so once copying succeeds
                // the result is true however registration went.
                backgroundWorker1.ReportProgress(100);

                return true;
            }
            catch (Exception efinal)
            {
                // Any exception above, including a failed XML read, ends here with the bar reset
                // and false as the worker result.
                System.Diagnostics.Trace.WriteLine("无法拦截的文件同步失败：" + efinal.Message + efinal.StackTrace);
                peldavik.U8.IntelInstall.Patchsync.Common.Functions.WriteLog();
                backgroundWorker1.ReportProgress(0);
                return false;
            }
        }

        //在界面线程上显示同步信息
        private void ShowSyncInfo(string strInfo)
        {
            // Invoke blocks the worker until the UI thread has set the label, so the messages
            // appear in order.
            this.Invoke(new Action(() => lblSyncInfo.Text = strInfo));
        }

        //后台线程处理函数
        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs off the UI thread: the label and the retry dialog reach the UI thread through
            // Invoke.
            e.Result = CopyUnableInterceptFiles((string[])e.Argument);
        }

        private void backgroundWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // This runs on the UI thread, and every reported value lies within the bar's default
            // 0–100 range.
            progressBar1.Value = e.ProgressPercentage;
        }

        //后台线程完成响应函数
        //当全部完成的时候，如果完成成功了才会运行U8门户,完成这个方法中的其他消息
        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The result is the bool from CopyUnableInterceptFiles; false leaves the portal
            // unstarted and only closes the form.
            if (Convert.ToBoolean(e.Result))
            {
                // The first startup argument is Base64-decoded and passed to EnterprisePortal.exe
                // in the install directory, the same way the load handler does when there is
                // nothing to copy.
                string args = peldavik.U8.IntelInstall.Patchsync.Common.Functions.FromBase64String(_args[0]);
                System.Diagnostics.Process.Start(peldavik.U8.IntelInstall.Patchsync.Common.Functions.GetU8InstallPath() + "\\" + "EnterprisePortal.exe", args);
                System.Diagnostics.Trace.WriteLine("补丁同步成功");
                peldavik.U8.IntelInstall.Patchsync.Common.Functions.WriteLog();
            }
            this.Close();
        }
        //补偿位置：临时目录中的文件 + 路径解析结果
        //[目标路径\]error.log  
        //[目标路径\]systemfolder\[系统目录\]error.log  
        //[目标路径\]windowsfolder\[windows目录\]error.log  
        //注册无法拦截的文件
        private void RegisterUnableInterceptFiles(DataTable dt, string strTempDir, string strU8InstallPath)
        {
            string strSourceFilePath = string.Empty;
            string strTargetFilePath = string.Empty;
            try
            {
                ShowSyncInfo("开始注册无法拦截的文件");
                System.Diagnostics.Trace.WriteLine("开始注册无法拦截的文件");
                string strType = String.Empty;
                string strResult = String.Empty;
                string strSystemDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System);
                // The Windows directory is found by cutting the system directory at the first
                // "WINDOWS". For example, "C:\Windows\System32" is upper-cased to
                // "C:\WINDOWS\SYSTEM32", which gives "C:\" plus "WINDOWS", that is "C:\WINDOWS".
                string strWindowsDir = strSystemDir.ToUpper().Split(new string[] { "WINDOWS" }, StringSplitOptions.None)[0] + "WINDOWS";

                //开启服务进程
                peldavik.U8.IntelInstall.Patchsync.Common.Functions.StartService("U8SmartClient");
                // Every RegisterFile call falls between Begin and End, after the service has been
                // started.
                peldavik.U8.IntelInstall.Patchsync.Common.ServiceCallSrv.Begin();

                foreach (DataRow dr in dt.Rows)
                {
                    // Tokens are replaced on the lower-cased cPath, so "target\", "systemfolder\"
                    // and "windowsfolder\" match in any case.
                    strTargetFilePath = dr["cPath"].ToString().ToLower();
                    strTargetFilePath = strTargetFilePath.Replace("target\\", strU8InstallPath + "\\");
                    strTargetFilePath = strTargetFilePath.Replace(@"systemfolder\", strSystemDir + @"\");
                    strTargetFilePath = strTargetFilePath.Replace("windowsfolder\\", strWindowsDir + "\\");

                    ShowSyncInfo("开始处理：" + dr["cFileName"].ToString() + " strTargetFilePath:" + strTargetFilePath);
                    System.Diagnostics.Trace.WriteLine("开始处理：" + dr["cFileName"].ToString() + " strTargetFilePath:" + strTargetFilePath);

                    //取得文件的类型：32、64
                    strType = dr["cType"].ToString();
                    // Only rows with a non-empty cType other than "others" (in any case) are
                    // registered, and the type text is passed to RegisterFile unchanged.
                    if (!String.IsNullOrEmpty(strType) && strType.ToLower() != "others")
                    {
                        //注册文件
                        if (!peldavik.U8.IntelInstall.Patchsync.Common.ServiceCallSrv.RegisterFile(strTargetFilePath, strType, false, out strResult))
                        {
                            // A failed registration is only shown and traced, and the loop moves
                            // on to the next row.
                            ShowSyncInfo("SyncUnableInterceptFiles---RegisterFile:" + strResult);
                            System.Diagnostics.Trace.WriteLine("SyncUnableInterceptFiles---RegisterFile:" + strResult);
                        }
                    }

                    ShowSyncInfo(dr["cFileName"].ToString() + "处理结束");
                    System.Diagnostics.Trace.WriteLine(dr["cFileName"].ToString() + "处理结束");
                }
                peldavik.U8.IntelInstall.Patchsync.Common.ServiceCallSrv.End();
                ShowSyncInfo("注册无法拦截的文件完成");
                System.Diagnostics.Trace.WriteLine("注册无法拦截的文件完成");
            }
            catch (Exception efinal)
            {
                // An exception here stops registration of the remaining rows but is not rethrown.
                ShowSyncInfo("发生错误：" + efinal.Message);
                System.Diagnostics.Trace.WriteLine("RegisterUnableInterceptFiles发生错误：" + efinal.Message);
            }
        }
        //复制无法拦截的文件
        private bool SyncUnableInterceptFiles(DataTable dt, string strTempDir, string strU8InstallPath)
        {
            string strSourceFilePath = string.Empty;
            string strTargetFilePath = string.Empty;
            try
            {
                ShowSyncInfo("开始复制无法拦截的文件");
                System.Diagnostics.Trace.WriteLine("开始复制无法拦截的文件");
                string strType = String.Empty;
                string strResult = String.Empty;
                string strSystemDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System);
                // Tokens are resolved in the same order as in RegisterUnableInterceptFiles, so
                // both passes map a row to the same target path.
                string strWindowsDir = strSystemDir.ToUpper().Split(new string[] { "WINDOWS" }, StringSplitOptions.None)[0] + "WINDOWS";

                bool bContinue = false;
                string strFileFailed;

                // Each pass walks every row. If any file failed, the user is asked, and OK starts
                // another full pass.
                do
                {
                    bContinue = false;
                    // This is reset on each pass, so the prompt lists only the failures from the
                    // latest pass.
                    strFileFailed = string.Empty;

                    foreach (DataRow dr in dt.Rows)
                    {
                        strTargetFilePath = dr["cPath"].ToString().ToLower();
                        // For example, "target\bin\a.dll" is read from strTempDir + "\bin\a.dll"
                        // and later written to the install path + "\bin\a.dll".
                        strSourceFilePath = strTempDir + "\\" + strTargetFilePath.Replace("target\\", "");

                        //检查源文件是否已经存在
                        if (!System.IO.File.Exists(strSourceFilePath))
                        {
                            // A successful copy deletes its temp file, so a retry pass only
                            // re-copies rows whose temp file still exists.
                            continue;
                        }

                        strTargetFilePath = strTargetFilePath.Replace("target\\", strU8InstallPath + @"\");

                        // Target folders are created only for paths outside systemfolder and
                        // windowsfolder, and this is checked before those tokens are resolved.
                        if (!strTargetFilePath.Contains(@"systemfolder\") && !strTargetFilePath.Contains(@"windowsfolder\"))
                            peldavik.U8.IntelInstall.Patchsync.Common.Functions.CreateFullFileNameDirectory(strTargetFilePath);
                        //将“目标路径\”替换为U8安装目录
                        //将“目录\”中的目录解析为系统目录
                        strTargetFilePath = strTargetFilePath.Replace(@"systemfolder\", strSystemDir + @"\");
                        strTargetFilePath = strTargetFilePath.Replace("windowsfolder\\", strWindowsDir + "\\");

                        ShowSyncInfo("开始处理：" + dr["cFileName"].ToString() + " strTargetFilePath:" + strTargetFilePath);
                        System.Diagnostics.Trace.WriteLine("开始处理：" + dr["cFileName"].ToString() + " strTargetFilePath:" + strTargetFilePath);

                        try
                        {
                            //复制并重命名文件
                            System.IO.File.Copy(strSourceFilePath, strTargetFilePath, true);
                            // An exception from the ACL step counts the file as failed, the same
                            // as a copy error.
                            peldavik.U8.IntelInstall.Patchsync.Common.Functions.SetFileACL(strTargetFilePath);

                            try
                            {
                                // 完成覆盖后删除临时文件
                                File.Delete(strSourceFilePath);
                            }
                            catch (Exception ex)
                            {
                                // A failed delete is only traced, and the file still counts as
                                // copied; its temp file is copied again on any retry pass.
                                System.Diagnostics.Trace.WriteLine(String.Format("删除文件{0}错误。", ex.Message));
                            }
                        }
                        catch (Exception ex)
                        {
                            // Failed target paths are joined with "|", for example
                            // "<path1>|<path2>", and the joined string is handed to the retry
                            // dialog.
                            if (string.IsNullOrEmpty(strFileFailed)) strFileFailed = strTargetFilePath;
                            else strFileFailed += "|" + strTargetFilePath;
                            System.Diagnostics.Trace.WriteLine("复制文件发生错误（可能不影响结果，方便查错）：" + ex.Message);
                        }

                        ShowSyncInfo(dr["cFileName"].ToString() + "处理结束");
                        System.Diagnostics.Trace.WriteLine(dr["cFileName"].ToString() + "处理结束");
                    }

                    if (!string.IsNullOrEmpty(strFileFailed))
                    {
                        // The dialog runs on the UI thread with the form's handle. OK repeats the
                        // pass, and any other result abandons the copy with false.
                        if (DialogResult.OK == (DialogResult)this.Invoke(new Func<DialogResult>(() => peldavik.U8.SmartClient.Handle.Handle.ShowHandle(strFileFailed, this.Handle))))
                            bContinue = true;
                        else
                            return false;
                    }
                } while (bContinue);
                ShowSyncInfo("复制无法拦截的文件完成");
                System.Diagnostics.Trace.WriteLine("复制无法拦截的文件完成");
                return true;
            }
            catch (Exception efinal)
            {
                ShowSyncInfo("SyncUnableInterceptFiles发生错误：" + efinal.Message);
                System.Diagnostics.Trace.WriteLine("SyncUnableInterceptFiles发生错误：" + efinal.Message);
                // Errors outside the per-file try, such as a missing row column, return false
                // without a prompt.
                return false;
            }
        }

        private void FrmCopyUnableInterceptFiles_Load(object sender, EventArgs e)
        {
            //检查临时目录是否存在文件，不存在则直接可以运行U8
            if (!peldavik.U8.IntelInstall.Patchsync.Common.Functions.IsTempDirExistFiles())
            {
                // With nothing to copy, the portal in this session is ended and started again with
                // the decoded first argument, and the worker never runs.
                peldavik.U8.IntelInstall.Patchsync.Common.Functions.KillCurrentSessionEnterprisePortal();
                string args = peldavik.U8.IntelInstall.Patchsync.Common.Functions.FromBase64String(_args[0]);
                System.Diagnostics.Process.Start(peldavik.U8.IntelInstall.Patchsync.Common.Functions.GetU8InstallPath() + "\\EnterprisePortal.exe", args);
                this.Close();
            }
            else
            {
                // _args becomes the worker argument, and DoWork casts it back to string[].
                this.backgroundWorker1.RunWorkerAsync(_args);
            }
        }
    }
}
