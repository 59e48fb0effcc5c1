/*
 * Maintains a grid of accounts for group control, where each row holds an application server, an
 * account id, its data source and a default operator. GetButtonEventHandler routes button keys to
 * handler objects. The data-source XML of a row's server maps account ids to data sources, and
 * each data source's UFSystem tables are queried over a connection string fetched for that server
 * and data source. ReferOpening builds lookup lists from these, CellChanging validates edits, and
 * CellChanged fills the dependent cells. After a save, the save handler rewrites GC_MainAccount in
 * each distinct server and data-source pair of the grid so it records the logged-in account. The
 * add handler first makes sure a main-account row exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using UFIDA.U8.UAP.UI.Runtime.Common;
using UFIDA.U8.UAP.UI.Runtime.Model;
using UFIDA.U8.UAP.Common;

using System.Data;
using System.Data.SqlClient;

namespace UFIDA.U8.UAP.GcRegister
{
	/// <summary>
	/// Form plugin; every override below works on the row selected by CurrentPKValue or by the
	/// event's RowKey.
	/// </summary>
	public class GcRegister : ReceiptPluginBase
	{
		/// <summary>
		/// Maps a button key to a new handler instance; each call creates a fresh object, so
		/// handlers keep no state between clicks.
		/// </summary>
		[IsImplement(true)]
		public override IButtonEventHandler GetButtonEventHandler(VoucherButtonArgs ButtonArgs, VoucherProxy voucherObject)
		{
			switch (ButtonArgs.ButtonKey)
			{
				case "btnCloseMainacc":
					return new GcRegisterBtnCloseMainAcc();
				case "btnSaveVoucher":
					return new GcRegisterBtnSave();
                case "btnAddVoucher":
                    return new GcRegisterBtnAdd();
                case "btnDelVoucher":
                    return new GcRegisterBtnDelete();

			}
			// Any key not listed above returns null.
			return null;
		}

		/// <summary>
		/// For the account and defaultOperator columns this shows its own drop-list lookup, copies
		/// the picked values into the current row and returns false; every other column returns
		/// true.
		/// </summary>
		[IsImplement(true)]
		public override bool ReferOpening(ReferOpenEventArgs para, BusinessProxy businessObject, VoucherProxy voucherObject)
		{
			if (para.Column.ColumnName == "account")
			{
                // The list of accounts depends on the server, so an empty appServer aborts the
                // lookup with an exception.
                if (businessObject.Rows[businessObject.CurrentPKValue].Cells["appServer"].Value == "")
                {
                    throw new Exception("请填写应用服务器");
                }
                string appServer = businessObject.Rows[businessObject.CurrentPKValue].Cells["appServer"].Value;
                // Snapshot of the grid rows, used below to hide accounts that are already
                // registered under the same data source.
                DataSet ds= voucherObject.GetData(false, false);
                EnumerableRowCollection<DataRow> existsrow = ds.Tables[0].AsEnumerable();
                
                string dataSourceXml = "";
                try
                {
                    // A failure while fetching the data-source list is shown in a message box and
                    // ends the lookup with false instead of propagating.
                    dataSourceXml = voucherObject.NetLoginObject.GetDataSource(appServer);
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(ex.Message, "peldavik U8");
                    return false;
                }
                // Expected shape: a root element whose data child holds DataSource elements with
                // code and name attributes.
                XElement xe = XElement.Parse(dataSourceXml);
                IEnumerable<XElement> xes = xe.Element("data").Elements("DataSource");
                List<string> datasources = new List<string>();
                List<AccountInfo> list = new List<AccountInfo>();
                foreach (XElement x in xes)
                {
                    string code = x.Attribute("code").Value;
                    string name = x.Attribute("name").Value;
                    // code is split as dataSource@accountId, e.g. "DS1@001" gives dataSource "DS1"
                    // and accountID "001"; a code without '@' makes codeArr[1] throw.
                    string[] codeArr = code.Split('@');
                    string dataSource = codeArr[0];
                    string accountID = codeArr[1];
                    // The display name has "[accountID]dataSource" removed wherever it occurs,
                    // e.g. name "Demo[001]DS1" becomes "Demo".
                    string accountName = name.Replace("[" + accountID + "]" + dataSource,"");
                    // Distinct data sources are collected so each database is queried only once in
                    // the loop below.
                    if (!datasources.Contains(dataSource))
                    {
                        datasources.Add(dataSource);
                    }

                    // EnableGC starts false and is set only when the account's own data source
                    // lists it as enabled.
                    list.Add(new AccountInfo() { Datasource = dataSource, AccountId = accountID, AccountName = accountName,EnableGC=false });

                }


                // Connection strings are requested with a key made of the server name, a tab and
                // GenerateKeyEx(); the same key is built in every method that connects.
                string conStrKey = appServer + '\t' + GcRegisterCommon.GenerateKeyEx();
                foreach(string datasource in datasources)
                {

                    string conStr = voucherObject.NetLoginObject.GetDataSourceConnstring(conStrKey, datasource);
                    // The OLE DB provider clause is stripped because SqlClient, which SqlHelper
                    // takes a connection string for, does not accept a Provider keyword.
                    conStr = conStr.Replace("PROVIDER=SQLOLEDB;", "");
                    //取出启用集团管控的账套
                    string gcAccountSql = "SELECT DISTINCT cAcc_ID FROM UFSystem..UA_Account_sub WITH (NOLOCK) WHERE cSub_ID='gc' AND  iYear='9999' AND NOT dSubSysUsed IS NULL";
                    DataSet dtgc = SqlHelper.ExecuteDataset(conStr, CommandType.Text, gcAccountSql);
                    EnumerableRowCollection<DataRow> gcAccountRows = dtgc.Tables[0].AsEnumerable();
                    //标记启用了集团管控的账套
                    foreach (AccountInfo accountInfo in list)
                    {
                        // The match needs both the data source and the id, because the same
                        // account id can exist under different data sources.
                        if (accountInfo.Datasource == datasource && gcAccountRows.Count(dr => dr["cAcc_ID"].ToString() == accountInfo.AccountId) > 0)
                        {
                            accountInfo.EnableGC = true;
                        }
                    }
                    
                }

                // Built up as one constant SELECT per eligible account joined by UNION; the lookup
                // control runs this text as its query.
                string sql = "";

                foreach (AccountInfo item in list)
                {
                    if (!item.EnableGC)
                    {
                        continue;
                    }
                    // Accounts already present in the grid with the same data source and id are
                    // left out, so a row cannot pick a duplicate.
                    int count = existsrow.Count(datarow => datarow["nDatasource"].ToString() == item.Datasource && datarow["account"].ToString()==item.AccountId);
                    if (count !=0)
                    {
                        continue;
                    }
                    
                    // UNION goes only between selects, so the first account starts the text; UNION
                    // also drops identical rows.
                    if (sql != "")
                    {
                        sql += "union" + Environment.NewLine;
                    }

                    // Single quotes are doubled so the values stay string literals; the column
                    // aliases are read back by name once a row is picked.
                    sql += "select '" + item.AccountId.Replace("'", "''") + "' as 账套编号, '" + item.AccountName.Replace("'", "''") + "' as 账套名称, '" + item.Datasource.Replace("'", "''") + "' as 数据源" + Environment.NewLine;




                }
                // When no account qualifies, a query with the same three columns and no rows keeps
                // the lookup's SQL valid.
                if (sql == "")
                {
                    sql += "select '' as 账套编号, '' as 账套名称, '' as 数据源 where  1=2";
                
                }



				
				// After Show, recmx holds the picked record, or null when nothing was chosen,
				// which leaves the row unchanged.
				UFReferC.UFReferClient rc = new UFReferC.UFReferClientClass();
                rc.m_bColSet = false;
                object vbloginobj = voucherObject.VBLoginObject;
                
				rc.SetLogin(ref vbloginobj);
				rc.SetReferDisplayMode(UFReferC.DisplayMode.rdmDropList, false);
				rc.SetReferSQLString(sql);
				rc.Show();
               if (rc.recmx == null) return false;
				// Converted to a DataRow so the picked values can be read by the alias names used
				// in the query.
				DataRow dr = GcRegisterCommon.ChangeVBRecordToMSDataRow (rc.recmx);
				businessObject.Rows[businessObject.CurrentPKValue].Cells["account"].Value = dr["账套编号"].ToString();
                businessObject.Rows[businessObject.CurrentPKValue].Cells["accountName"].Value = dr["账套名称"].ToString();
                businessObject.Rows[businessObject.CurrentPKValue].Cells["nDatasource"].Value = dr["数据源"].ToString();
				return false;
			}
            else if (para.Column.ColumnName == "defaultOperator")
            {
                // The operator list is read from the account's data source, so an account must be
                // chosen first.
                if (businessObject.Rows[businessObject.CurrentPKValue].Cells["account"].Value == "")
                {
                    throw new Exception("请先选择账套");
                }
                string appServer = businessObject.Rows[businessObject.CurrentPKValue].Cells["appServer"].Value;
                string nDatasource = businessObject.Rows[businessObject.CurrentPKValue].Cells["nDatasource"].Value;
                string conStrKey = appServer + '\t' + GcRegisterCommon.GenerateKeyEx();

                // Uses the data source stored in the row by the account lookup or by CellChanged.
                string conStr = voucherObject.NetLoginObject.GetDataSourceConnstring(conStrKey, nDatasource);
                conStr = conStr.Replace("PROVIDER=SQLOLEDB;", "");

                // Only non-admin users whose nState is not 1 are offered; a null nState counts as
                // 0.
                string sql = "select cuser_id ,cuser_name ,cdept  from UFSystem..UA_User WHERE iAdmin=0 AND  isnull(nState,0) != 1";
                
                DataSet dt = SqlHelper.ExecuteDataset(conStr, CommandType.Text, sql);
                sql = "";
                foreach (DataRow dr in dt.Tables[0].Rows)
                {
                    if (sql != "")
                    {
                        sql += "union" + Environment.NewLine;
                    }
                    // Same UNION-building pattern as the account lookup, with quotes doubled in
                    // each value.
                    sql += "select '" + dr["cuser_id"].ToString().Replace("'", "''") + "' as 操作员编码, '" + dr["cuser_name"].ToString().Replace("'", "''") + "' as 操作员名称, '" + dr["cdept"].ToString().Replace("'", "''") + "' as 部门" + Environment.NewLine;
                
                
                }
                if (sql == "")
                {
                    // Keeps a valid, empty, three-column query when no user qualifies.
                    sql += "select '' as 操作员编码, '' as 操作员名称, '' as 部门 where  1=2";
                }
                UFReferC.UFReferClient rc = new UFReferC.UFReferClientClass();
                rc.m_bColSet = false;
                object vbloginobj = voucherObject.VBLoginObject;

                rc.SetLogin(ref vbloginobj);
                rc.SetReferDisplayMode(UFReferC.DisplayMode.rdmDropList, false);
                rc.SetReferSQLString(sql);
                rc.Show();
                if (rc.recmx == null) return false;
                DataRow dr1 = GcRegisterCommon.ChangeVBRecordToMSDataRow(rc.recmx);
                businessObject.Rows[businessObject.CurrentPKValue].Cells["defaultOperator"].Value = dr1["操作员编码"].ToString();
                businessObject.Rows[businessObject.CurrentPKValue].Cells["defaultOperatorName"].Value = dr1["操作员名称"].ToString();
                return false;
            }
				// Columns without a custom lookup return true.
				return true;
		}

		/// <summary>
		/// Validates a new cell value; it rejects a value only by throwing an exception and
		/// otherwise returns true.
		/// </summary>
		[IsImplement(true)]
		public override bool CellChanging(CellChangeEventArgs para, BusinessProxy businessObject, VoucherProxy voucherObject)
		{
			// The comparison ignores case, so "LOCALHOST" is rejected too; RowAdded replaces a
			// loopback name with the host name.
			if (para.ColumnName == "appServer" && para.NewValue.ToLower() == "localhost")
            {
                throw new Exception("应用服务器不能填写localhost");
            }
			// Only non-empty account values are checked; clearing the cell passes here and is
			// handled in CellChanged.
			if (para.ColumnName == "account" && para.NewValue != "")
			{
                if (businessObject.Rows[businessObject.CurrentPKValue].Cells["appServer"].Value == "")
                {
                    throw new Exception("请填写应用服务器");
                }
                string appServer = businessObject.Rows[para.RowKey].Cells["appServer"].Value;
                string dataSourceXml = voucherObject.NetLoginObject.GetDataSource(appServer);
				XElement xe = XElement.Parse(dataSourceXml);
				IEnumerable<XElement> xes = xe.Element("data").Elements("DataSource");

                // Matches on the id part only, across all data sources of the server; two or more
                // matches mean the typed id is ambiguous and must be chosen through the lookup,
                // which carries the data source.
                int count = xes.Count(item => item.Attribute("code").Value.Split('@')[1] == para.NewValue);
                if(count>1)
                {
                    throw new Exception("账套号"+para.NewValue+"有多个,请参照选择");
                }
				// With the ambiguity ruled out, the first match is the only one, and no match
				// means the id is unknown on this server.
				XElement de = xes.FirstOrDefault(item => item.Attribute("code").Value.Split('@')[1] == para.NewValue);
				if (de == null)
                {
                    throw new Exception("账套号" + para.NewValue + "不存在");
                }
                string dataSource = de.Attribute("code").Value.Split('@')[0];
                string conStrKey = appServer + '\t' +  GcRegisterCommon.GenerateKeyEx();

                string conStr = voucherObject.NetLoginObject.GetDataSourceConnstring(conStrKey, dataSource);
                conStr = conStr.Replace("PROVIDER=SQLOLEDB;", "");
                //取出启用集团管控的账套
                string gcAccountSql = "SELECT DISTINCT cAcc_ID FROM UFSystem..UA_Account_sub WITH (NOLOCK) WHERE cSub_ID='gc' AND  iYear='9999' AND NOT dSubSysUsed IS NULL";
                DataSet ds = SqlHelper.ExecuteDataset(conStr, CommandType.Text, gcAccountSql);
                EnumerableRowCollection<DataRow> existsrow = ds.Tables[0].AsEnumerable();
                int gcCount =existsrow.Count(dr => dr["cAcc_ID"].ToString() == para.NewValue);
                if (gcCount == 0)
                {
                    throw new Exception("账套号" + para.NewValue + "没有启用集团管控");
                }

                // The duplicate check runs on the grid's current data; each stored account is
                // lower-cased before it is compared with the new value.
                ds = voucherObject.GetData(false, false);
                 existsrow = ds.Tables[0].AsEnumerable();
                 int sameAccountCount = existsrow.Count(dr => dr["account"].ToString().ToLower() == para.NewValue);
                 if (sameAccountCount > 0)
                 {
                     throw new Exception("账套号不能重复");
                 }
			}
            else if (para.ColumnName == "defaultOperator" && para.NewValue != "")
            {
                if (businessObject.Rows[businessObject.CurrentPKValue].Cells["account"].Value == "")
                {
                    throw new Exception("请先选择账套");
                }
                string appServer = businessObject.Rows[businessObject.CurrentPKValue].Cells["appServer"].Value;
                string nDatasource = businessObject.Rows[businessObject.CurrentPKValue].Cells["nDatasource"].Value;
                string conStrKey = appServer + '\t' + GcRegisterCommon.GenerateKeyEx();

                string conStr = voucherObject.NetLoginObject.GetDataSourceConnstring(conStrKey, nDatasource);
                conStr = conStr.Replace("PROVIDER=SQLOLEDB;", "");

                // Looks up a single user by id with the quotes doubled; users whose nState is 1
                // are filtered out, so a missing user and a stopped user both give the same error.
                string sql = "select cuser_id,cuser_name,iAdmin  from UFSystem..UA_User WHERE cuser_id='" + para.NewValue.Replace("'", "''") + "' and isnull(nState,0) != 1";

                DataSet ds = SqlHelper.ExecuteDataset(conStr, CommandType.Text, sql);
                if (ds.Tables[0].Rows.Count == 0)
                {
                    throw new Exception("该操作员不存在,或者已停用");
                }
                // Administrator accounts are rejected even though they exist.
                if (ds.Tables[0].Rows[0]["iAdmin"].ToString()=="1")
                {
                    throw new Exception("不能使用系统管理员");
                }
                // The operator name is filled here, during validation, because CellChanged only
                // handles the case where the operator is cleared.
                businessObject.Rows[para.RowKey].Cells["defaultOperatorName"].Value = ds.Tables[0].Rows[0]["cuser_name"].ToString();
            }
            else if (para.ColumnName == "bUsed")
            {
                // Setting the flag to true always passes; only clearing it is checked.
                if(para.NewValue.ToLower()=="true")
                   return true ;
                string gcCode = businessObject.Rows[businessObject.CurrentPKValue].Cells["gcCode"].Value;
                if (gcCode == "")
                    return true ;
                // Any GC_SynergismTaskLog row for this gcCode with cStatus -1, 0 or 1 blocks the
                // change; an empty gcCode has already skipped the check.
                string sql = "select * from ufsystem..GC_SynergismTaskLog where cpk = '"+ gcCode.Replace("'", "''") +"' and cStatus in ('-1','0','1')";
                       
                // This query uses the logged-in account's own connection string, not the row's
                // data source.
                DataSet ds = SqlHelper.ExecuteDataset(((U8Login._clsLogin)voucherObject.VBLoginObject).UFDataConnstringForNet, CommandType.Text, sql);
                if(ds.Tables[0].Rows.Count >0)
                {
                    throw new Exception("该账套存在未处理的协同任务,不能取消关闭");
                }
            }
			return true;
		}

		/// <summary>
		/// Keeps the dependent cells in step with account and defaultOperator after an edit has
		/// been accepted.
		/// </summary>
		[IsImplement(true)]
		public override void CellChanged(CellChangeEventArgs para, BusinessProxy businessObject, VoucherProxy voucherObject)
		{
            if (para.ColumnName == "account")
            {
                // Clearing the account also clears its name and data source so the row holds no
                // stale values.
                if (para.NewValue == "")
                {
                    businessObject.Rows[para.RowKey].Cells["accountName"].Value = "";
                    businessObject.Rows[para.RowKey].Cells["nDatasource"].Value = "";
                }
                else
                {
                    string appServer = businessObject.Rows[para.RowKey].Cells["appServer"].Value;
                    string dataSourceXml = voucherObject.NetLoginObject.GetDataSource(appServer);
                    XElement xe = XElement.Parse(dataSourceXml);
                    IEnumerable<XElement> xes = xe.Element("data").Elements("DataSource");

                    // CellChanging has already rejected a missing or ambiguous id, so the first
                    // entry with this id is the one that was validated.
                    XElement de = xes.FirstOrDefault(item => item.Attribute("code").Value.Split('@')[1] == para.NewValue);
                    string code = de.Attribute("code").Value;
                    string dataName = de.Attribute("name").Value;
                    string[] codeArr = code.Split('@');
                    string dataSource = codeArr[0];
                    string id = codeArr[1];
                    // Same name cleanup as in the lookup, removing "[id]dataSource" from the
                    // display name.
                    string accountName = dataName.Replace("[" + id + "]" + dataSource,"");
                    businessObject.Rows[para.RowKey].Cells["accountName"].Value = accountName;
                    businessObject.Rows[para.RowKey].Cells["nDatasource"].Value = dataSource;
                }
            }
            else if (para.ColumnName == "defaultOperator")
            {
                // A non-empty operator name is set in CellChanging; here only a cleared operator
                // is handled.
                if (para.NewValue == "")
                {
                    businessObject.Rows[para.RowKey].Cells["defaultOperatorName"].Value = "";
                }
            }
		}

		/// <summary>
		/// With no rows in the first business, the print, preview, export, close-main-account and
		/// modify buttons are disabled.
		/// </summary>
		[IsImplement(true)]
		public override void ReceiptLoaded(VoucherProxy ReceiptObject)
		{
            int count = ReceiptObject.Businesses[0].Rows.Count;
            if(count ==0)
            {
                ReceiptObject.SetPortalButtonEnable("btnPrint", false);
                ReceiptObject.SetPortalButtonEnable("btnPreview", false);
                ReceiptObject.SetPortalButtonEnable("btnExport", false);
                ReceiptObject.SetPortalButtonEnable("btnCloseMainacc", false);
                ReceiptObject.SetPortalButtonEnable("btnModifyVoucher", false);
            }
		}

		/// <summary>
		/// No work is done on state changes.
		/// </summary>
		[IsImplement(true)]
		public override void StateChanged(VoucherStateChangeEventArgs para, VoucherProxy voucherObject)
		{
		}

		/// <summary>
		/// Rows whose bMainAccount cell reads exactly "True" lock appServer and account; returning
		/// false refuses the edit, while all other cells stay editable.
		/// </summary>
		[IsImplement(true)]
		public override bool CellEditing(CellSelectEventArgs para, BusinessProxy businessObject, VoucherProxy voucherObject)
		{
			if (businessObject.Rows[para.RowKey].Cells["bMainAccount"].Value == "True" )
            {
                if (para.ColumnName == "appServer" || para.ColumnName == "account")
                {
                    return false;
                }
            }
            return true;
		}


        [IsImplement(true)]
        public override void RowAdded(RowChangeEventArgs para, BusinessProxy businessObject, VoucherProxy voucherObject)
        {
            string appServer = ((U8Login._clsLogin)voucherObject.VBLoginObject).cServer.ToString();
            if (appServer.ToLower() == "localhost" || appServer == "127.0.0.1")
            {
                appServer = System.Net.Dns.GetHostName();
            }
            
            businessObject.Rows[para.RowKey].Cells["appServer"].Value = appServer;
            

        }


	}
	/// <summary>
	/// Excuting always returns a true result and Excute returns null; the actual work happens in
	/// Excuted, after the form's own save.
	/// </summary>
	public class GcRegisterBtnSave : IButtonEventHandler
	{

		public string Excute(VoucherProxy ReceiptObject, string PreExcuteResult)
		{

			return null;

		}
		public string Excuted(VoucherProxy ReceiptObject, string PreExcuteResult)
		{
		    LoginInfo loginInfo = ReceiptObject.LoginInfo;
            // Loopback server names are replaced with the host name, as in RowAdded.
            string appServer = ((U8Login._clsLogin)ReceiptObject.VBLoginObject).cServer.ToString();
            if (appServer.ToLower() == "localhost" || appServer == "127.0.0.1")
            {
                appServer = System.Net.Dns.GetHostName();
            }
            // Only the part before '@' of the login's DataSource is kept, matching the nDatasource
            // values stored in the grid.
            string nDataSource = ((U8Login._clsLogin)ReceiptObject.VBLoginObject).DataSource.Split('@')[0];
		    string nAccount = loginInfo.AccID;
            // If no UA_Account row matches, ExecuteScalar returns null and ToString throws, so
            // nothing is written.
            String iSysID = SqlHelper.ExecuteScalar(((U8Login._clsLogin)ReceiptObject.VBLoginObject).UFDataConnstringForNet, CommandType.Text, "select  iSysID from [UFSystem].[dbo].[UA_Account] where cAcc_Id='" + nAccount.Replace("'", "''") + "'").ToString();
            
            // One batch deletes every existing row and then inserts one, so after it runs
            // GC_MainAccount holds only the logged-in account.
            string sql = "delete from [UFSystem].[dbo].[GC_MainAccount];";
            sql += string.Format("insert into [UFSystem].[dbo].[GC_MainAccount] (nAppServer,nDataSource,nAccount,iSysID) values('{0}','{1}','{2}','{3}')", appServer.Replace("'", "''"), nDataSource.Replace("'", "''"), nAccount.Replace("'", "''"), iSysID.Replace("'", "''"));

            DataSet ds = ReceiptObject.GetData(false, false);
            // Distinct works on the anonymous type's value equality, so each server and
            // data-source pair is written once even if many rows share it.
            var list =  ds.Tables[0].AsEnumerable().Select(dr => new { appServer=dr["appServer"].ToString() ,dataSource = dr["nDatasource"].ToString() }).Distinct();
            foreach (var item in list)
            {
                // Each pair gets its own connection string, built with the same key form as the
                // plugin methods.
                string conStr = ReceiptObject.NetLoginObject.GetDataSourceConnstring(item.appServer + '\t' + GcRegisterCommon.GenerateKeyEx(), item.dataSource);
                conStr = conStr.Replace("PROVIDER=SQLOLEDB;", "");
                SqlHelper.ExecuteNonQuery(conStr, CommandType.Text, sql);
            }

            return "";
		}
		public string Excuting(VoucherProxy ReceiptObject)
		{
            return "<result><system result=\"true\" errinfo=\"\"/></result>";

		}
	}

    /// <summary>
    /// Guards adding a row: until the grid has a main-account row, the current login's account is
    /// made the main account first.
    /// </summary>
    public class GcRegisterBtnAdd : IButtonEventHandler
    {
       


        public string Excute(VoucherProxy ReceiptObject, string PreExcuteResult)
        {
            return null;
        }
        public string Excuted(VoucherProxy ReceiptObject, string PreExcuteResult)
        {

            

            
            return "";
        }
        public string Excuting(VoucherProxy ReceiptObject)
        {
            
            // Excuting runs before the add and inspects the grid for a row whose bMainAccount
            // reads "True".
            DataSet ds=ReceiptObject.GetData(false,false);
            EnumerableRowCollection<DataRow> existsrow = ds.Tables[0].AsEnumerable();
            DataRow isMainDR = existsrow.FirstOrDefault(dr => dr["bMainAccount"].ToString() == "True");
            if(isMainDR==null)
            {
                System.Windows.Forms.MessageBox.Show("将设置当前账套为主账套", "peldavik U8", System.Windows.Forms.MessageBoxButtons.OK);
                // The login's account is matched case-insensitively against the account ids
                // already in the grid.
                DataRow isThisDR = existsrow.FirstOrDefault(dr => dr["account"].ToString().ToLower() == ReceiptObject.LoginInfo.AccID.ToLower());
                if (isThisDR == null)
                {
                    string datasource = ((U8Login._clsLogin)ReceiptObject.VBLoginObject).DataSource.Split('@')[0];
                    // A data source of "#" stops the add with a message asking the user to log in
                    // again.
                    if (datasource == "#")
                    {
                        throw new Exception("客户已自动更新,需要重新登录");
                    }
                    
                    
                    // Adds a new row to the business with this key and fills it with the login's
                    // server, account, name and data source, marked as the main account.
                    string rowkey = ReceiptObject.Businesses["U870_0014_E001"].AddRow();
                    BusinessRow br = ReceiptObject.Businesses["U870_0014_E001"].Rows[rowkey];
                    br.Cells["appServer"].Value = ((U8Login._clsLogin)ReceiptObject.VBLoginObject).cServer.ToString();
                    // Here both loopback comparisons ignore case before the host name replaces
                    // them.
                    if (br.Cells["appServer"].Value.ToLower() == "localhost" || br.Cells["appServer"].Value.ToLower() == "127.0.0.1")
                    {
                        br.Cells["appServer"].Value = System.Net.Dns.GetHostName();
                    }
                    br.Cells["account"].Value = ReceiptObject.LoginInfo.AccID;
                    br.Cells["accountName"].Value = ReceiptObject.LoginInfo.AccName;
                    br.Cells["nDatasource"].Value = datasource;
                    br.Cells["bMainAccount"].Value = "True";
                }
                else
                {
                    // An existing row for the login account is flagged in the DataSet, its row
                    // state is set, and Refresh pushes the edited data back into the form.
                    isThisDR["bMainAccount"] = true;
                    isThisDR["UAPRuntime_rowstate"] = 3;
                    ReceiptObject.Refresh(ds);
                
                }


                // The form is put into ModifyState and a false result is returned; a true result
                // is returned only when a main-account row already exists.
                ReceiptObject.VoucherState = VoucherStateEnum.ModifyState;
                return "<result><system result=\"false\" errinfo=\"\"/></result>";
            }
            
            return "<result><system result=\"true\" errinfo=\"\"/></result>";
        }
    }
}
