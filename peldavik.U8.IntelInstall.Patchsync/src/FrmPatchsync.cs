/*
 * Shows a borderless progress form that brings this client's patch files in line with the
 * application server on a background thread, and then copies the downloaded files into place when
 * the form closes. The load handler starts the worker. The worker builds one table of file rows
 * from the server's XML reply plus files found on the client, then handles it in three passes:
 * downloading files that cannot be intercepted, queuing records for files that can be, and
 * removing records for patches the server no longer lists. The queued SQL is run against two data
 * sources, and the server's patch guid is written to the registry last. When the worker finishes,
 * the completion handler and the close handler set DialogResult and ErrMsg, which the caller reads
 * to learn the outcome.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using peldavik.U8.IntelInstall.Patchsync.Common;
using System.Data;
using UFSoft.U8.Framework.WCFClientConfiguration;
using peldavik.U8.IntelInstall.Patchsync.Service;
using System.Diagnostics;
using System.Security.Policy;



namespace peldavik.U8.IntelInstall.Patchsync
{
    /// <summary>
    /// 补丁同步窗体
    /// </summary>
    public class FrmPatchsync : Form
    {
		#region Windows 窗体设计器生成的代码

		private System.Windows.Forms.ProgressBar progressBar1;
		private System.ComponentModel.BackgroundWorker backgroundWorker1;
		private System.Windows.Forms.Label lblSyncInfo;
		private System.Windows.Forms.Label label1;

        private string _strAccId;
        /// <summary>
        /// This field, the account, password, date and language fields, and the app server field
        /// are kept only to be passed to the copy step in the close handler; the app server field
        /// also drives every download.
        /// </summary>
        private string _strUserID;
        private string _strPassword;
        private string _strDateTime;
        private string _strAppServer;
        private string _strLanguage;

		/// <summary> 
		/// 清理所有正在使用的资源。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows 窗体设计器生成的代码
		/// <summary>
		/// 设计器支持所需的方法 - 不要使用代码编辑器修改
		/// 此方法的内容。
		/// </summary>
		private void InitializeComponent()
		{
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.lblSyncInfo = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(12, 57);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(455, 23);
            this.progressBar1.TabIndex = 0;
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.WorkerReportsProgress = true;
            this.backgroundWorker1.WorkerSupportsCancellation = true;
            this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
            this.backgroundWorker1.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorker1_ProgressChanged);
            this.backgroundWorker1.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker1_RunWorkerCompleted);
            // 
            // lblSyncInfo
            // 
            this.lblSyncInfo.AutoSize = true;
            this.lblSyncInfo.Location = new System.Drawing.Point(14, 100);
            this.lblSyncInfo.Name = "lblSyncInfo";
            this.lblSyncInfo.Size = new System.Drawing.Size(0, 12);
            this.lblSyncInfo.TabIndex = 3;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.label1.Location = new System.Drawing.Point(16, 25);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(353, 12);
            this.label1.TabIndex = 4;
            this.label1.Text = "检测到U8服务器已更新，正在与服务器进行文件同步，请稍后……";
            // 
            // FrmPatchsync
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(479, 138);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.lblSyncInfo);
            this.Controls.Add(this.progressBar1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "FrmPatchsync";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "补丁同步-同步文件数据并下载文件到临时目录";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FrmPatchsync_FormClosed);
            this.Load += new System.EventHandler(this.FrmPatchsync_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion

        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Stays empty on success. It is set either from the worker's result or from a failed copy
        /// step in the close handler.
        /// </summary>
        private string _errMsg = string.Empty;

        /// <summary>
        /// Written to the registry only after both SQL batches succeed, so a failed sync leaves the
        /// previous guid in place.
        /// </summary>
        private string _strAppServerPatchGuid;
        private GetAppServerPatchFileInfoSrvClient _client;

        /// <summary>
        /// 补丁同步窗体
        /// </summary>
        /// <param name="strAccId">账套号</param>
        /// <param name="strUserID">用户id</param>
        /// <param name="strPassword">用户密码</param>
        /// <param name="strDateTime">操作时间</param>
        /// <param name="strAppServer">应用服务器地址</param>
        /// <param name="strLanguage">语言</param>
        /// <param name="client">应用服务器补丁信息服务客户端</param>
        /// <param name="strAppServerPatchGuid">应用服务器补丁guid</param>
        public FrmPatchsync(string strAccId, string strUserID, string strPassword, string strDateTime, string strAppServer, string strLanguage, GetAppServerPatchFileInfoSrvClient client, string strAppServerPatchGuid)
        {
            InitializeComponent();

            _strAccId = strAccId;
            _strUserID = strUserID;
            _strPassword = strPassword;
            _strDateTime = strDateTime;
            _strAppServer = strAppServer;
            _strLanguage = strLanguage;
            _client = client;
            _strAppServerPatchGuid = strAppServerPatchGuid;

        }

        /// <summary>
        /// 错误信息
        /// </summary>
        public string ErrMsg
        {
            get { return _errMsg; }
        }

        #endregion

        /// <summary>
        /// Runs on the UI thread. It sets up the form and then starts the sync on a worker thread
        /// so the form stays responsive.
        /// </summary>
        private void FrmPatchsync_Load(object sender, EventArgs e)
        {
            SkinSE.SkinSE_Net skinNet = new SkinSE.SkinSE_Net();
            skinNet.Init_NET(this, 1);

            backgroundWorker1.RunWorkerAsync();
        }

        /// <summary>
        /// Called from the worker thread. ReportProgress marshals the percent and text to the
        /// ProgressChanged handler on the UI thread, so controls are never touched from the worker.
        /// </summary>
        private void ShowSyncInfoAndReportProgress(string strInfo,int percent)
        {
            this.backgroundWorker1.ReportProgress(percent, strInfo);
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        /// <param name="value">值</param>
        /// <returns>转义后的字符串</returns>
        private static string SqlEscape(object value)
        {
            // Doubles every single quote so a value can sit inside a quoted SQL literal, for
            // example a'b.dll becomes a''b.dll. Null gives an empty string, and DBNull.Value also
            // gives an empty string through ToString.
            return value == null ? string.Empty : value.ToString().Replace("'", "''");
        }

        /// <summary>
        /// 得到补丁文件信息
        /// </summary>
        /// <param name="strAppServer">应用服务器地址</param>
        /// <param name="strAppServerPatchGuid">应用服务器补丁guid</param>
        /// <param name="errMsg">出错消息</param>
        /// <returns>成功true失败false</returns>
        public bool SyncPatchFiles(string strAppServer, string strAppServerPatchGuid,out string errMsg)
        {
   
            errMsg = string.Empty;
            try
            {
                // Progress moves from 15 to 35 across table creation and the service call, and the
                // private overload then takes it from 40 to 100.
                DataAccess.InitDataSource();

                System.Diagnostics.Trace.WriteLine("如果不存在，创建表PatchInstalledFiles");
                ShowSyncInfoAndReportProgress("如果不存在，创建表PatchInstalledFiles", 15);

                //如果不存在，创建表PatchInstalledFiles
                DataAccess.CreatePatchInstalledFilesTable();

                System.Diagnostics.Trace.WriteLine("如果不存在，创建表NewOrInterfaceChangeFiles");
                ShowSyncInfoAndReportProgress("如果不存在，创建表NewOrInterfaceChangeFiles", 20);

                //如果不存在，创建表NewOrInterfaceChangeFiles
                DataAccess.CreateNewOrInterfaceChangeFilesTable();

                System.Diagnostics.Trace.WriteLine("如果不存在，创建表NewOrInterfaceChangeRegistryFiles");
                ShowSyncInfoAndReportProgress("如果不存在，创建表NewOrInterfaceChangeRegistryFiles", 25);

                //如果不存在，创建表NewOrInterfaceChangeRegistryFiles
                DataAccess.CreateNewOrInterfaceChangeRegistryFilesTable();


                ShowSyncInfoAndReportProgress("开始调用wcf服务从服务端获取补丁文件信息", 30);
                System.Diagnostics.Trace.WriteLine("开始调用wcf服务从服务端获取补丁文件信息");

                // This is a blocking service call made on the worker thread. A null or empty reply
                // leads to an empty DataSet, so only files found on the client are synced.
                string strServerPatchFilesInfoXml = _client.GetServerPatchFilesInfo();

                System.Diagnostics.Trace.WriteLine("调用wcf服务从服务端获取补丁文件信息结束");

                ShowSyncInfoAndReportProgress("服务从服务端获取补丁文件信息结束", 35);

                DataSet ds = null;

                if (!string.IsNullOrEmpty(strServerPatchFilesInfoXml))//如果返回的补丁文件信息不为空
                {
                    ds = Functions.GetDataSetFromXml(strServerPatchFilesInfoXml);
                }
                else
                {
                    ds = new DataSet();
                }
 
                #region 如果客户端上有手动放的的文件，也要补充到要同步的文件数据中去
                //客户端文件路径集合
                Dictionary<string, string> clientFilesDictionary = new Dictionary<string, string>();
                //读取客户端文件信息
                DataTable clientDataTable = GetPatchFileInfoSrv.GetPatchFilesInfoFromClient(clientFilesDictionary);
                // Client files are merged into table 0 so that every later step works on a single
                // table.
                if (clientDataTable != null)
                {
                    if (ds.Tables.Count == 0)//如果服务端没有要求同步的任何补丁数据，直接把客户端数据new DataSet
                    {
                        // These columns are read by the later passes. On client rows they hold
                        // DBNull, whose ToString gives "", so such rows are never treated as new
                        // or interface-changed.
                        clientDataTable.Columns.Add("cPatchVersion");
                        clientDataTable.Columns.Add("cIsInerfaceChange");
                        clientDataTable.Columns.Add("cIsNewAdd");

                        ds.Tables.Add(clientDataTable);
                    }
                    else
                    {
                        // The server table gets a bFromClient column set to "false" on each of its
                        // rows. The unload pass selects on that value so that merged client rows
                        // are not counted as files the server still lists.
                        DataTable serverDataTable = ds.Tables[0];

                        serverDataTable.Columns.Add("bFromClient");
                        string path = string.Empty;

                        {
                            foreach (DataRow serverDr in serverDataTable.Rows)
                            {
                                path = serverDr["cPath"].ToString();

                                serverDr["bFromClient"] = "false";

                                if (clientFilesDictionary.ContainsKey(path))
                                {
                                    // Marking the row as not interceptable sends it down the
                                    // download path for smart clients and keeps it out of the
                                    // interceptable pass, which selects cIsNotIntercept<>'true'.
                                    serverDr["cIsNotIntercept"] = "true";

                                    // The "used" mark tells the loop below that this client file
                                    // is already covered by a server row, so it is not appended a
                                    // second time.
                                    clientFilesDictionary[path] = "used";
                                }
                            }
                        }

                        //将补丁目录下server端没有的文件添加到补丁同步序列中，如插入新的行
                        foreach (DataRow dr in clientDataTable.Rows)
                        {
                            // A client row is appended only when its lowercased path was not
                            // marked "used" above.
                            path = dr["cPath"].ToString().ToLower();
                            if (!clientFilesDictionary.ContainsKey(path) || clientFilesDictionary[path] != "used")
                            {
                                //添加行
                                DataRow dr1 = serverDataTable.NewRow();

                                foreach (DataColumn clientDC in clientDataTable.Columns)
                                {
                                    // Values are copied by column name, so the server table must
                                    // contain each client column. Otherwise the indexer throws and
                                    // the outer catch returns false.
                                    dr1[clientDC.ColumnName] = dr[clientDC];
                                }

                                serverDataTable.Rows.Add(dr1);
                            }
                        }
                    }
                }

                #endregion

                // Table 0 is the merged table here, whichever branch above built it.
                bool bResult = SyncPatchFiles(strAppServer, ds.Tables[0], strAppServerPatchGuid, out errMsg);

                if (!bResult)
                {
                    return false;
                }

                return bResult;
 
            }
            catch (Exception ex)
            {
                // Any exception from table creation, the service call, merging or the private
                // overload becomes a false result carrying the exception message.
                errMsg = ex.Message;
                return false;
            }
        }

 
 

        /// <summary>
        /// 同步补丁文件
        /// </summary>
        /// <param name="strAppServer">应用服务器地址</param>
        /// <param name="fileInfoData">文件信息数据</param>
        /// <param name="strAppServerPatchGuid">guid</param>
        /// <param name="errMsg">错误消息</param>
        /// <returns>成功true失败false</returns>
        private bool SyncPatchFiles(string strAppServer, DataTable fileInfoData,string strAppServerPatchGuid, out string errMsg)
        {
            // Builds two ordered SQL lists, one for the patch sync data source and one for the
            // installed-state data source. Nothing is executed until all three passes are done,
            // and the first failure returns false.
            errMsg = string.Empty;

      
            System.Diagnostics.Trace.WriteLine("获取客户端补丁文件信息字典");

            //获取客户端补丁文件列表
            Dictionary<string, string> clientPatchFileInfos = GetPatchFileInfoSrv.GetClientPatchFilesInfoDic();

            List<string> sbPatchSyncLastExecuteSql = new List<string>();
            List<string> sbInstalledStateLastExecuteSql = new List<string>();


            ShowSyncInfoAndReportProgress("处理无法拦截的文件", 40);

            // The download pass runs first. If a server file cannot be downloaded, the method
            // returns here and no SQL or registry write happens.
            bool bResult = SyncUnableInterceptPatchFiles(strAppServer, fileInfoData, clientPatchFileInfos, sbPatchSyncLastExecuteSql, out errMsg);
            if (!bResult)
            {
                return false;
            }

            // Interceptable rows are handled only on a smart client. On other clients the download
            // pass has already taken every row.
            if (Functions.IsSmartClient())
            {
                System.Diagnostics.Trace.WriteLine("开始处理可以拦截的文件");
                ShowSyncInfoAndReportProgress("开始处理可以拦截的文件", 50);

                DataRow[] rows = fileInfoData.Select("cIsNotIntercept<>'true'");

                if (rows.Count() == 0)
                {
                    System.Diagnostics.Trace.WriteLine("补丁同步时没有可以拦截的文件需要处理。");
                }
                else
                {

                    string strServerFilePath = string.Empty;
                    string strServerPatchVersion = string.Empty;
                    string strRegisterType = string.Empty;

                    // Used as a set of paths already handled in this pass. The first row for a
                    // path writes that path's records, and later rows with the same path only add
                    // registry rows.
                    Dictionary<string, string> needdealFileList = new Dictionary<string, string>();

                    // The full clear is queued before any insert, so the registry-file table ends
                    // up holding only rows queued by this run.
                    sbPatchSyncLastExecuteSql.Add(string.Format("DELETE FROM NewOrInterfaceChangeRegistryFiles;"));

                    List<string> needDealTypes = new List<string>();
                    needDealTypes.Add("COM");
                    needDealTypes.Add("COMPLUS");
                    needDealTypes.Add("NET");
                    needDealTypes.Add("NETREGASM");
                    needDealTypes.Add("NETBOTH");
                    needDealTypes.Add("REGSERVER");
                    needDealTypes.Add("REGSVR32");
                    needDealTypes.Add("NOTUNINSTALLCOM");


                    foreach (DataRow dr in rows)
                    {
                        strServerFilePath = dr["cPath"].ToString();
                        strServerPatchVersion = dr["cPatchVersion"].ToString();

                        System.Diagnostics.Trace.WriteLine("处理文件：" + strServerFilePath + "版本：" + strServerPatchVersion);
                        // For example, if the server row has version 3 and the client already
                        // records version 3 for the same path, the row adds no SQL at all.
                        if (clientPatchFileInfos.ContainsKey(strServerFilePath) && clientPatchFileInfos[strServerFilePath] == strServerPatchVersion)
                        {
                            System.Diagnostics.Trace.WriteLine("文件：" + strServerFilePath + "客户端已经存在相同版本");
                            //如果客户端补丁版本号和服务端一样，说明已经有了
                            continue;
                        }


                        //如果字典中不存在，说明是另一个需要操作的文件，所有字典中存在，说明是重复文件
                        if (!needdealFileList.ContainsKey(strServerFilePath))
                        {
                            sbPatchSyncLastExecuteSql.Add(string.Format("Delete from PatchInstalledFiles where cPath='{0}' COLLATE NOCASE;", SqlEscape(strServerFilePath)));
                            sbPatchSyncLastExecuteSql.Add(string.Format("Insert into PatchInstalledFiles(cPath,cPatchVersion,cIsNotIntercept) values('{0}','{1}','{2}');", SqlEscape(strServerFilePath), SqlEscape(strServerPatchVersion), SqlEscape(dr["cIsNotIntercept"])));
                            // This delete goes into the installed-state list, so that data source
                            // forgets the file's old installed state.
                            sbInstalledStateLastExecuteSql.Add(string.Format("Delete from InstalledFiles where cPath='{0}' COLLATE NOCASE;", SqlEscape(strServerFilePath)));
                        }

                        // The comparison is case-sensitive against the exact string "true", so a
                        // value such as "True" does not count.
                        if (dr["cIsNewAdd"].ToString() == "true" || dr["cIsInerfaceChange"].ToString() == "true")
                        {

                            //获取注册类型
                            strRegisterType = dr["cType"].ToString().Trim().ToUpper();

                            if (!needDealTypes.Contains(strRegisterType))
                            {
                                //如果字典中不存在，说明是另一个需要操作的文件，所有字典中存在，说明是重复文件
                                if (!needdealFileList.ContainsKey(strServerFilePath))
                                {
                                    sbPatchSyncLastExecuteSql.Add(string.Format("DELETE FROM NewOrInterfaceChangeFiles where cPath='{0}' COLLATE NOCASE;", SqlEscape(strServerFilePath)));

                                    sbPatchSyncLastExecuteSql.Add(string.Format("INSERT INTO NewOrInterfaceChangeFiles (cFileName,cPath,cType,cDeployType,cVersion,cFilesuffix,cFileVersion) VALUES('{0}','{1}','{2}','{3}','{4}','{5}','{6}');",
                                          SqlEscape(dr["cFileName"]), SqlEscape(dr["cPath"]), SqlEscape(dr["cType"]), SqlEscape(dr["cDeployType"]),
                                            SqlEscape(dr["cVersion"]), SqlEscape(dr["cFilesuffix"]), SqlEscape(dr["cFileVersion"])));
                                }
                            }
                            else
                            {
                                //如果字典中不存在，说明是另一个需要操作的文件，所有字典中存在，说明是重复文件
                                if (!needdealFileList.ContainsKey(strServerFilePath))
                                {
                                    sbPatchSyncLastExecuteSql.Add(string.Format("DELETE FROM NewOrInterfaceChangeFiles where cPath='{0}' COLLATE NOCASE;", SqlEscape(strServerFilePath)));

                                    sbPatchSyncLastExecuteSql.Add(string.Format("INSERT INTO NewOrInterfaceChangeFiles (cFileName,cPath,cType,cDeployType,cVersion,cFilesuffix,cFileVersion) VALUES('{0}','{1}','{2}','{3}','{4}','{5}','{6}');",
                                    SqlEscape(dr["cFileName"]), SqlEscape(dr["cPath"]), SqlEscape(dr["cType"]), SqlEscape(dr["cDeployType"]),
                                      SqlEscape(dr["cVersion"]), SqlEscape(dr["cFilesuffix"]), SqlEscape(dr["cFileVersion"])));
                                }

                                // Only types in the list get a registry row. This insert is not
                                // guarded by the path set, so it runs for every qualifying row,
                                // including repeated paths.
                                sbPatchSyncLastExecuteSql.Add(string.Format("INSERT INTO NewOrInterfaceChangeRegistryFiles (cFileName,cPath,cType,cDeployType,cProgID,cProgInterfaceClassID,cProgName,cInterfaceName,cVersion,cVersionID,cFilesuffix,cFileVersion) VALUES('{0}','{1}','{2}','{3}','{4}','{5}','{6}','{7}','{8}','{9}','{10}','{11}');",
                                   SqlEscape(dr["cFileName"]), SqlEscape(dr["cPath"]), SqlEscape(dr["cType"]), SqlEscape(dr["cDeployType"]),
                                    SqlEscape(dr["cProgID"]), SqlEscape(dr["cProgInterfaceClassID"]), SqlEscape(dr["cProgName"]), SqlEscape(dr["cInterfaceName"]),
                                     SqlEscape(dr["cVersion"]), SqlEscape(dr["cVersionID"]), SqlEscape(dr["cFilesuffix"]), SqlEscape(dr["cFileVersion"])));
                            }
                        }

                        // The path is added only after all checks for this row, so each check in
                        // the same iteration still sees it as new.
                        if (!needdealFileList.ContainsKey(strServerFilePath))
                            needdealFileList.Add(strServerFilePath, string.Empty);
                    }

                    System.Diagnostics.Trace.WriteLine("可以拦截的文件处理结束");
                }


            }


            ShowSyncInfoAndReportProgress("开始处理服务端卸载了补丁的情况", 60);
            System.Diagnostics.Trace.WriteLine("开始处理服务端卸载了补丁的情况");
            //如果服务端卸载了补丁，则客户端删掉数据库记录，并删掉对象安装状态库里的数据
            SyncUnloadPatch(fileInfoData, clientPatchFileInfos, sbPatchSyncLastExecuteSql, sbInstalledStateLastExecuteSql);
            System.Diagnostics.Trace.WriteLine("服务端卸载补丁的情况处理结束");

            ShowSyncInfoAndReportProgress("服务端卸载补丁的情况处理结束，开始更新客户端补丁同步数据", 70);

            System.Diagnostics.Trace.WriteLine("开始更新客户端补丁同步数据");
            // The lists are run in the order they were built, so each delete runs before the
            // insert queued after it for the same path.
            if (sbPatchSyncLastExecuteSql.Count > 0)
            {
                bResult = DataAccess.Excute(DataAccess.PatchSyncDataSource, sbPatchSyncLastExecuteSql);
                if (!bResult) return false;

            }

            System.Diagnostics.Trace.WriteLine("结束更新客户端补丁同步数据");
            ShowSyncInfoAndReportProgress("结束更新客户端补丁同步数据，开始更新已安装文件数据", 80);

            System.Diagnostics.Trace.WriteLine("开始更新已安装文件数据");
            // Only a smart client queues installed-state SQL, and this check skips the second data
            // source on other clients.
            if (sbInstalledStateLastExecuteSql.Count > 0 && Functions.IsSmartClient())
            {
                bResult = DataAccess.Excute(DataAccess.InstalledStateDataSource, sbInstalledStateLastExecuteSql);
                if (!bResult) return false;
            }

            System.Diagnostics.Trace.WriteLine("结束更新已安装文件数据");
            ShowSyncInfoAndReportProgress("结束更新已安装文件数据，将服务端补丁guid及应用服务器名写入到客户注册表中", 90);

            System.Diagnostics.Trace.WriteLine("将服务端补丁guid同步写入到客户注册表中");

            //通过servicecallsrv写入注册表一个值，vista下普通用户无权修改注册表
            string strRegGuidSubKey = @"SOFTWARE\Selsaro\WF\V8.700\Install\SmartGuid";
            // The message from a failed registry write replaces errMsg and is returned to the
            // worker.
            bResult = ServiceCallSrv.WriteRegistry(strRegGuidSubKey, "SmartClient", strAppServerPatchGuid, out errMsg);
            if (!bResult)
            {
                System.Diagnostics.Trace.WriteLine("写入注册表guid错误:" + errMsg);
                return false;
            }
            ShowSyncInfoAndReportProgress("将服务端补丁guid同步写入到客户注册表中结束", 100);
            return true;
        }

        /// <summary>
        /// 如果服务端卸载了补丁，则客户端删掉数据库记录，并删掉对象安装状态库里的数据
        /// </summary>
        /// <param name="fileInfoData">补丁信息</param>
        /// <param name="clientPatchFileInfos">客户端补丁文件信息</param>
        /// <param name="sbPatchSyncLastExecuteSql">补丁同步数据</param>
        /// <param name="sbInstalledStateLastExecuteSql">已安装状态数据</param>
        private void SyncUnloadPatch(DataTable fileInfoData, Dictionary<string, string> clientPatchFileInfos, List<string> sbPatchSyncLastExecuteSql, List<string> sbInstalledStateLastExecuteSql)
        {
            // Only rows that came from the server count as still-listed patches. A file the client
            // placed by hand does not keep its record alive.
            DataRow[] rows_FromServer = fileInfoData.Select("bFromClient='false'");

            Dictionary<string, string> serverPatchFileInfos = Functions.ConvertDataRowsToDic(rows_FromServer, "cPath", "cPatchVersion");

            // Each client path missing from the server's rows is assumed to belong to an
            // uninstalled patch, so its patch record is deleted and, on a smart client, its
            // installed-state record is too.
            foreach (string path in clientPatchFileInfos.Keys)
            {
                if (!serverPatchFileInfos.ContainsKey(path))
                {
                    sbPatchSyncLastExecuteSql.Add(string.Format("Delete from PatchInstalledFiles where cPath='{0}' COLLATE NOCASE;", SqlEscape(path)));
                    //只有在智能客户端，才需要修改安装状态数据库的记录
                    if (Functions.IsSmartClient())
                    {
                        sbInstalledStateLastExecuteSql.Add(string.Format("Delete from InstalledFiles where cPath='{0}' COLLATE NOCASE;", SqlEscape(path)));
                    }
                }
            }
        }

        /// <summary>
        /// 处理无法拦截的文件
        /// </summary>
        /// <param name="strAppServer">应用服务器地址</param>
        /// <param name="fileInfoData">文件信息数据</param>
        /// <param name="clientPatchFileInfos">客户端补丁文件信息</param>
        /// <param name="sbPatchSyncLastExecuteSql">补丁同步数据</param>
        /// <param name="errMsg">错误信息</param>
        /// <returns>处理成功true失败false</returns>
        private bool SyncUnableInterceptPatchFiles(string strAppServer, DataTable fileInfoData, Dictionary<string, string> clientPatchFileInfos, List<string> sbPatchSyncLastExecuteSql, out string errMsg)
        {
            // Downloads the chosen rows into the temp directory and queues PatchInstalledFiles
            // records for each success. It also writes PatchFilesInfo.xml there to list the rows
            // for the later copy step.
            errMsg = string.Empty;

            System.Diagnostics.Trace.WriteLine("SyncUnableInterceptPatchFiles begin");
            ShowSyncInfoAndReportProgress("SyncUnableInterceptPatchFiles begin", 40);

            DataRow[] rows;
            //如果是智能客户端，则只下载标记“无法拦截”的文件
            if (Functions.IsSmartClient())
                rows = fileInfoData.Select("cIsNotIntercept='true'");
            else
                rows = fileInfoData.Select("1=1");//否则下载全部文件

            List<DataRow> unableInterceptRows = new List<DataRow>();

            System.Diagnostics.Trace.WriteLine("服务端无法拦截的文件个数：" + rows.Count().ToString());

            ShowSyncInfoAndReportProgress("服务端无法拦截的文件个数：" + rows.Count().ToString(), 40);

            if (rows.Count() > 0)
            {
                List<string> needIgnoreServerFile = new List<string>();
                // Entries are lowercase and are compared with the lowercased row path, so these
                // three files are never downloaded.
                needIgnoreServerFile.Add(@"target\smartclient\installedstate.db");
                needIgnoreServerFile.Add(@"target\smartclient\peldavik.u8.smartclient.handle.dll");
                needIgnoreServerFile.Add(@"target\smartclient\unableinterceptfilessync.exe");

                string strServerFilePath = string.Empty;
                string strClientFilePath = Functions.TempDir;

                Functions.CreatePathDirectory(strClientFilePath);//创建目录

                string strServerPatchVersion = string.Empty;

                Dictionary<string, string> needdealFileList = new Dictionary<string, string>();

                System.Diagnostics.Trace.WriteLine("开始下载无法拦截的文件到临时目录");
                ShowSyncInfoAndReportProgress("开始下载无法拦截的文件到临时目录", 40);

                //调用ServiceCallSrv对文件进行断点下载
                ServiceCallSrv.Begin();
                foreach (DataRow dr in rows)//根据过滤结果，下载所有文件
                {
                    //如果是在忽略列表里面，则不下载
                    strServerFilePath = dr["cPath"].ToString().ToLower();

                    if (needIgnoreServerFile.Contains(strServerFilePath))
                        continue;

                    System.Diagnostics.Trace.WriteLine("strServerFilePath:" + strServerFilePath);
                    ShowSyncInfoAndReportProgress("strServerFilePath:" + strServerFilePath, 40);

                    //如果字典中存在，说明是重复文件
                    if (needdealFileList.ContainsKey(strServerFilePath))
                    {

                        continue;
                    }

                    needdealFileList.Add(strServerFilePath, "");


                    System.Diagnostics.Trace.WriteLine("strServerFilePath1:" + strServerFilePath);
                    strServerPatchVersion = dr["cPatchVersion"].ToString();

                    //如果相同版本，则说明客户端原生已经有了此文件，不需下载
                    if (clientPatchFileInfos.ContainsKey(strServerFilePath) && clientPatchFileInfos[strServerFilePath] == strServerPatchVersion)
                    {
                        continue;
                    }

                    // Every occurrence of target\ is removed, for example target\smartclient\a.dll
                    // becomes smartclient\a.dll, saved as TempDir\smartclient\a.dll.
                    string strDownloadFilePath = strServerFilePath.Replace(@"target\", "");

                    System.Diagnostics.Trace.WriteLine("strServerFilePath2:" + strServerFilePath);

                    string fullpath = strClientFilePath + "\\" + strDownloadFilePath;

                    int iTryTimes = 0;
                    bool bResult = false;
                    // Four attempts are made in total: failures raise the count to 1, 2, 3 and
                    // then 4, which is over 3 and stops the loop with the last errMsg.
                    while (true)
                    {
                        bResult = ServiceCallSrv.DownloadFileFromU8AppServer(strAppServer, strDownloadFilePath, fullpath, false, out errMsg);

                        if (bResult)
                            break;

                        iTryTimes++;

                        if (iTryTimes > 3)
                        {
                            System.Diagnostics.Trace.WriteLine("redownload:" + errMsg);
                            break;
                        }
                    }

                    //服务端的文件下载失败：同步失败，不记入补丁文件清单，也不写新的补丁guid（客户端手动放的文件已在临时目录）
                    if (!bResult && dr["bFromClient"].ToString() != "true")
                    {
                        ServiceCallSrv.End();
                        return false;
                    }

                    if (bResult)
                    {
                        sbPatchSyncLastExecuteSql.Add(string.Format("Delete from PatchInstalledFiles where cPath='{0}'  COLLATE NOCASE;", SqlEscape(strServerFilePath)));
                        sbPatchSyncLastExecuteSql.Add(string.Format("Insert into PatchInstalledFiles(cPath,cPatchVersion,cIsNotIntercept) values('{0}','{1}','{2}');", SqlEscape(strServerFilePath), SqlEscape(strServerPatchVersion), SqlEscape(dr["cIsNotIntercept"])));
                    }

                    unableInterceptRows.Add(dr);
                }
                ServiceCallSrv.End();

                System.Diagnostics.Trace.WriteLine("下载无法拦截的文件到临时目录结束");

                // Returning early here matters because CopyToDataTable throws on an empty
                // sequence. It also means no XML file is written.
                if (unableInterceptRows.Count == 0)
                {
                    System.Diagnostics.Trace.WriteLine("下载无法拦截的文件到临时目录后，发现没有需要同步的文件");
                    return true;//有可能是下拉不到文件，比如客户端已经存在，则不需要进行下位的步骤
                }

                System.Diagnostics.Trace.WriteLine("把补丁文件信息保存到临时目录");

                //注册时拷贝文件的对照表
                string strUnableInfoPath = strClientFilePath + "\\" + "PatchFilesInfo.xml"; ;

                DataSet setClientPatchFiles = new DataSet();
                // The copied table has the source table's columns, including the merged
                // bFromClient column.
                DataTable clientPatchFiles = unableInterceptRows.CopyToDataTable();
                setClientPatchFiles.Tables.Add(clientPatchFiles);
                setClientPatchFiles.WriteXml(strUnableInfoPath);

                Functions.WriteLog();


            }

            return true;
        }

        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            string strErrMsg = string.Empty;

            // Runs on the worker thread and hands back success or the error text through e.Result.
            if (!SyncPatchFiles(_strAppServer, _strAppServerPatchGuid, out strErrMsg))
            {
                //更新进度条为0，以便使用者知道失败
                backgroundWorker1.ReportProgress(0);


                e.Result = new Result()
                {
                    ErrMsg = strErrMsg,
                    IsSuccess = false
                };
            }
            else
            {
                e.Result = new Result()
                {
                    IsSuccess = true
                };
            }

        }

        private void backgroundWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Every reported percent lies between 0 and 100, which fits the progress bar's default
            // range.
            this.progressBar1.Value = e.ProgressPercentage;
            if (e.UserState != null) this.lblSyncInfo.Text = e.UserState.ToString();
        }

        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Result result = e.Result as Result;
            if (!result.IsSuccess)
            {
                // Setting No on failure makes the close handler skip the copy step.
                this.DialogResult = DialogResult.No;
                _errMsg = result.ErrMsg;
            }
            this.Close();
        }

        private void FrmPatchsync_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Any value other than No, including the one left by a plain Close, counts as success
            // here.
            if (this.DialogResult != DialogResult.No)//如果补丁同步没有失败的话
            {
                string strErrMsg = string.Empty;

                //拷贝文件到正确的目录
                if (!Functions.CopyUnableInterceptFilesToRightPath(this._strAccId, this._strUserID,
                    this._strPassword, this._strDateTime, this._strAppServer, this._strLanguage, new IntPtr(), out strErrMsg))
                {
                    _errMsg = strErrMsg;
                    this.DialogResult = DialogResult.No;
                }
                else
                    this.DialogResult = DialogResult.Yes;
            }
        }


    }
}
