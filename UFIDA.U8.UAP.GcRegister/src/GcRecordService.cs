/*
 * Reads group-registration data for a U8 login from the year database of the designated main
 * account. Every public method repeats one path. It loads the first row of UFSystem's
 * GC_MainAccount over the login's own connection, then builds a connection string for that row's
 * data source. It then finds which database holds that row's account for the login's year through
 * GcRegisterCommon.GetAccountDataName, and runs one query against a GC_ table there. The only
 * shared state is the login given to the constructor, which supplies both the first connection
 * string and the year.
 */
using System;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using UFIDA.U8.UAP.Common;

namespace UFIDA.U8.UAP.GcRegister
{
    /// <summary>
    /// Holds nothing but the login, so each call repeats the main-account lookup and a change to
    /// GC_MainAccount takes effect on the next call.
    /// </summary>
    public class GcRecordService
    {
        /// <summary>
        /// Must be non-null before any method runs: every query reads UFDataConnstringForNet and
        /// cIYear from it.
        /// </summary>
        private U8Login.clsLogin login = null;

        //构造函数
        public GcRecordService(U8Login.clsLogin login)
        {
            this.login = login;
        }

        /// <summary>
        ///  根据appServer, datasource,account，查询gcCode
        /// </summary>
        /// <param name="appServer"></param>
        /// <param name="datasource"></param>
        /// <param name="account"></param>
        /// <returns></returns>
        public string GetGcCode(string appServer, string datasource, string account)
        {
            // Only the first returned row is used; the query has no ORDER BY, so if the table
            // holds several rows the server decides which one counts as the main account.
            string sql = "select * from [UFSystem].[dbo].[GC_MainAccount] ";
            DataSet ds = UFIDA.U8.UAP.Common.SqlHelper.ExecuteDataset(login.UFDataConnstringForNet, CommandType.Text, sql);
            // An empty table means no main account has been set, and the caller gets the exception
            // asking for one to be set first.
            if (ds.Tables[0].Rows.Count == 0)
            {
                throw new Exception("请先设置主账套");
            }
            DataRow dr = ds.Tables[0].Rows[0];
            string appServer_main = dr["nAppServer"].ToString();
            string datasource_main = dr["nDataSource"].ToString();
            string account_main = dr["nAccount"].ToString();

            // The connection-string lookup is given the main account's application server joined
            // by a tab to the value from GenerateKeyEx, and the data source from the same row.
            string key = appServer_main + "\t" + GcRegisterCommon.GenerateKeyEx();
            string conn = new UFSoft.U8.Framework.Login.UI.clsLogin().GetDataSourceConnstring(key, datasource_main);
            // The provider clause is removed because SqlClient, used by SqlHelper, does not accept
            // a PROVIDER keyword in a connection string.
            conn = conn.Replace("PROVIDER=SQLOLEDB;", "");
            // Picks the database with the latest begin year not after login.cIYear; an empty
            // result means the account has no period for that year and becomes the exception
            // below, naming server, account and year.
            string dbName = GcRegisterCommon.GetAccountDataName(account_main, login.cIYear, conn);
            if ( dbName == "" )
            {
                throw new Exception( "应用服务器(" + appServer_main + ")上的账套(" + account_main + ")没有" + login.cIYear + "年的会计期间" );
            }
            // A database name cannot be a parameter, so it is bracket-quoted and joined into the
            // text while the three filter values go as parameters; a null argument is sent as an
            // empty string and then only matches rows whose column is empty.
            string strSql = "SELECT  gcCode  from  " + GcRegisterCommon.QuoteDatabaseName(dbName) + @"..GC_AccountRegister where appServer=@appServer AND nDatasource =@datasource  AND account =@account";
            object objCode = UFIDA.U8.UAP.Common.SqlHelper.ExecuteScalar(conn, CommandType.Text, strSql,
                new SqlParameter("@appServer", (object)appServer ?? string.Empty),
                new SqlParameter("@datasource", (object)datasource ?? string.Empty),
                new SqlParameter("@account", (object)account ?? string.Empty));
            // ExecuteScalar yields the first column of the first row; no matching row gives null
            // and so "", and a NULL gcCode also becomes "" through DBNull.ToString.
            if (objCode == null)
                return "";
           return objCode.ToString();
        }

        /// <summary>
        /// 根据gcCode查询注册成功账套信息
        /// </summary>
        /// <param name="gcCode"></param>
        /// <returns></returns>
        public DataSet GetGcInfo(string gcCode)
        {
            // Same main-account lookup and year-database resolution as GetGcCode, with the same
            // two exceptions.
            string sql = "select * from [UFSystem].[dbo].[GC_MainAccount] ";
            DataSet ds = UFIDA.U8.UAP.Common.SqlHelper.ExecuteDataset(login.UFDataConnstringForNet, CommandType.Text, sql);
            if (ds.Tables[0].Rows.Count == 0)
            {
                throw new Exception("请先设置主账套");
            }
            DataRow dr = ds.Tables[0].Rows[0];
            string appServer_main = dr["nAppServer"].ToString();
            string datasource_main = dr["nDataSource"].ToString();
            string account_main = dr["nAccount"].ToString();

            string key = appServer_main + "\t" + GcRegisterCommon.GenerateKeyEx();
            string conn = new UFSoft.U8.Framework.Login.UI.clsLogin().GetDataSourceConnstring(key, datasource_main);
            conn = conn.Replace("PROVIDER=SQLOLEDB;", "");
            string dbName = GcRegisterCommon.GetAccountDataName(account_main, login.cIYear, conn);
            if (dbName == "")
            {
                throw new Exception("应用服务器(" + appServer_main + ")上的账套(" + account_main + ")没有" + login.cIYear + "年的会计期间");
            }
            // Returns every column of each registration row carrying this gcCode; an unknown code
            // gives a DataSet whose first table has no rows.
            string strSql = "SELECT  *  from  " + GcRegisterCommon.QuoteDatabaseName(dbName) + @"..GC_AccountRegister where gcCode =@gcCode";
            return UFIDA.U8.UAP.Common.SqlHelper.ExecuteDataset(conn, CommandType.Text, strSql,
                new SqlParameter("@gcCode", (object)gcCode ?? string.Empty));
        }

        /// <summary>
        /// 查询主账套信息
        /// </summary>
        /// <returns></returns>
        public DataSet GetMainGcInfo()
        {
            // Same main-account lookup and year-database resolution as GetGcCode, with the same
            // two exceptions.
            string sql = "select * from [UFSystem].[dbo].[GC_MainAccount] ";
            DataSet ds = UFIDA.U8.UAP.Common.SqlHelper.ExecuteDataset(login.UFDataConnstringForNet, CommandType.Text, sql);
            if (ds.Tables[0].Rows.Count == 0)
            {
                throw new Exception("请先设置主账套");
            }
            DataRow dr = ds.Tables[0].Rows[0];
            string appServer_main = dr["nAppServer"].ToString();
            string datasource_main = dr["nDataSource"].ToString();
            string account_main = dr["nAccount"].ToString();

            string key = appServer_main + "\t" + GcRegisterCommon.GenerateKeyEx();
            string conn = new UFSoft.U8.Framework.Login.UI.clsLogin().GetDataSourceConnstring(key, datasource_main);
            conn = conn.Replace("PROVIDER=SQLOLEDB;", "");
            string dbName = GcRegisterCommon.GetAccountDataName(account_main, login.cIYear, conn);
            if (dbName == "")
            {
                throw new Exception("应用服务器(" + appServer_main + ")上的账套(" + account_main + ")没有" + login.cIYear + "年的会计期间");
            }
            // Every row flagged bMainAccount = 1 is returned, so several flagged rows all come
            // back and none gives an empty table.
            string strSql = "SELECT  *  from  " + GcRegisterCommon.QuoteDatabaseName(dbName) + @"..GC_AccountRegister where bMainAccount = 1";
            return UFIDA.U8.UAP.Common.SqlHelper.ExecuteDataset(conn, CommandType.Text, strSql);
        }
        /// <summary>
        /// Looks up customer data by gcStart in the main account's year database, after the same
        /// lookup and year resolution as the methods above.
        /// </summary>
        public DataSet GetGcCustomerInfo(string gcStart)
        {
            string sql = "select * from [UFSystem].[dbo].[GC_MainAccount] ";
            DataSet ds = UFIDA.U8.UAP.Common.SqlHelper.ExecuteDataset(login.UFDataConnstringForNet, CommandType.Text, sql);
            if (ds.Tables[0].Rows.Count == 0)
            {
                throw new Exception("请先设置主账套");
            }
            DataRow dr = ds.Tables[0].Rows[0];
            string appServer_main = dr["nAppServer"].ToString();
            string datasource_main = dr["nDataSource"].ToString();
            string account_main = dr["nAccount"].ToString();

            string key = appServer_main + "\t" + GcRegisterCommon.GenerateKeyEx();
            string conn = new UFSoft.U8.Framework.Login.UI.clsLogin().GetDataSourceConnstring(key, datasource_main);
            conn = conn.Replace("PROVIDER=SQLOLEDB;", "");
            string dbName = GcRegisterCommon.GetAccountDataName(account_main, login.cIYear, conn);
            if (dbName == "")
            {
                throw new Exception("应用服务器(" + appServer_main + ")上的账套(" + account_main + ")没有" + login.cIYear + "年的会计期间");
            }
            string quotedDbName = GcRegisterCommon.QuoteDatabaseName(dbName);
            // The inner join on U870_0015_E001_PK yields one row per sub row of each header whose
            // gcStart matches; a header with no sub rows is left out, and both tables are read
            // from the same quoted database.
            string strSql = "SELECT  *  from " + quotedDbName+ @"..GC_AccountCustomer a INNER JOIN "+quotedDbName+ @"..GC_AccountCustomerSub b on a.U870_0015_E001_PK =b.U870_0015_E001_PK 
                                         WHERE a.gcStart =@gcStart";
            return UFIDA.U8.UAP.Common.SqlHelper.ExecuteDataset(conn, CommandType.Text, strSql,
                new SqlParameter("@gcStart", (object)gcStart ?? string.Empty));
        }
        /// <summary>
        /// Vendor counterpart of GetGcCustomerInfo, reaching the year database the same way.
        /// </summary>
        public DataSet GetGcVendorInfo(string gcStart)
        {
            string sql = "select * from [UFSystem].[dbo].[GC_MainAccount] ";
            DataSet ds = UFIDA.U8.UAP.Common.SqlHelper.ExecuteDataset(login.UFDataConnstringForNet, CommandType.Text, sql);
            if (ds.Tables[0].Rows.Count == 0)
            {
                throw new Exception("请先设置主账套");
            }
            DataRow dr = ds.Tables[0].Rows[0];
            string appServer_main = dr["nAppServer"].ToString();
            string datasource_main = dr["nDataSource"].ToString();
            string account_main = dr["nAccount"].ToString();

            string key = appServer_main + "\t" + GcRegisterCommon.GenerateKeyEx();
            string conn = new UFSoft.U8.Framework.Login.UI.clsLogin().GetDataSourceConnstring(key, datasource_main);
            conn = conn.Replace("PROVIDER=SQLOLEDB;", "");
            string dbName = GcRegisterCommon.GetAccountDataName(account_main, login.cIYear, conn);
            if (dbName == "")
            {
                throw new Exception("应用服务器(" + appServer_main + ")上的账套(" + account_main + ")没有" + login.cIYear + "年的会计期间");
            }
            string quotedDbName = GcRegisterCommon.QuoteDatabaseName(dbName);
            // Joined on U870_0016_E001_PK, so each matching header appears once per vendor sub row
            // and headers without sub rows are dropped.
            string strSql = "SELECT  *  from " + quotedDbName+ @"..GC_AccountVendor a INNER JOIN "+quotedDbName+ @"..GC_AccountVendorSub b   on a.U870_0016_E001_PK =b.U870_0016_E001_PK 
                                         WHERE a.gcStart =@gcStart";
            return UFIDA.U8.UAP.Common.SqlHelper.ExecuteDataset(conn, CommandType.Text, strSql,
                new SqlParameter("@gcStart", (object)gcStart ?? string.Empty));
        }


        /// <summary>
        /// Like GetGcCustomerInfo, but the filter is on the sub table's gcReceive.
        /// </summary>
        public DataSet GetGcCustomerInfoByReceive(string gcReceive)
        {
            string sql = "select * from [UFSystem].[dbo].[GC_MainAccount] ";
            DataSet ds = UFIDA.U8.UAP.Common.SqlHelper.ExecuteDataset(login.UFDataConnstringForNet, CommandType.Text, sql);
            if (ds.Tables[0].Rows.Count == 0)
            {
                throw new Exception("请先设置主账套");
            }
            DataRow dr = ds.Tables[0].Rows[0];
            string appServer_main = dr["nAppServer"].ToString();
            string datasource_main = dr["nDataSource"].ToString();
            string account_main = dr["nAccount"].ToString();

            string key = appServer_main + "\t" + GcRegisterCommon.GenerateKeyEx();
            string conn = new UFSoft.U8.Framework.Login.UI.clsLogin().GetDataSourceConnstring(key, datasource_main);
            conn = conn.Replace("PROVIDER=SQLOLEDB;", "");
            string dbName = GcRegisterCommon.GetAccountDataName(account_main, login.cIYear, conn);
            if (dbName == "")
            {
                throw new Exception("应用服务器(" + appServer_main + ")上的账套(" + account_main + ")没有" + login.cIYear + "年的会计期间");
            }
            string quotedDbName = GcRegisterCommon.QuoteDatabaseName(dbName);
            // Each returned row is a sub row whose gcReceive matches, joined to its header; other
            // sub rows of the same header do not appear.
            string strSql = "SELECT  *  from " + quotedDbName+ @"..GC_AccountCustomer a INNER JOIN "+quotedDbName+ @"..GC_AccountCustomerSub b on a.U870_0015_E001_PK =b.U870_0015_E001_PK 
                                         WHERE b.gcReceive =@gcReceive";
            return UFIDA.U8.UAP.Common.SqlHelper.ExecuteDataset(conn, CommandType.Text, strSql,
                new SqlParameter("@gcReceive", (object)gcReceive ?? string.Empty));
        }

        /// <summary>
        /// Vendor counterpart of GetGcCustomerInfoByReceive, reaching the year database the same
        /// way.
        /// </summary>
        public DataSet GetGcVendorInfoByReceive(string gcReceive)
        {
            string sql = "select * from [UFSystem].[dbo].[GC_MainAccount] ";
            DataSet ds = UFIDA.U8.UAP.Common.SqlHelper.ExecuteDataset(login.UFDataConnstringForNet, CommandType.Text, sql);
            if (ds.Tables[0].Rows.Count == 0)
            {
                throw new Exception("请先设置主账套");
            }
            DataRow dr = ds.Tables[0].Rows[0];
            string appServer_main = dr["nAppServer"].ToString();
            string datasource_main = dr["nDataSource"].ToString();
            string account_main = dr["nAccount"].ToString();

            string key = appServer_main + "\t" + GcRegisterCommon.GenerateKeyEx();
            string conn = new UFSoft.U8.Framework.Login.UI.clsLogin().GetDataSourceConnstring(key, datasource_main);
            conn = conn.Replace("PROVIDER=SQLOLEDB;", "");
            string dbName = GcRegisterCommon.GetAccountDataName(account_main, login.cIYear, conn);
            if (dbName == "")
            {
                throw new Exception("应用服务器(" + appServer_main + ")上的账套(" + account_main + ")没有" + login.cIYear + "年的会计期间");
            }
            string quotedDbName = GcRegisterCommon.QuoteDatabaseName(dbName);
            // Only vendor sub rows whose gcReceive matches come back, each joined to its header.
            string strSql = "SELECT  *  from " + quotedDbName+ @"..GC_AccountVendor a INNER JOIN "+quotedDbName+ @"..GC_AccountVendorSub b   on a.U870_0016_E001_PK =b.U870_0016_E001_PK 
                                         WHERE b.gcReceive =@gcReceive";
            return UFIDA.U8.UAP.Common.SqlHelper.ExecuteDataset(conn, CommandType.Text, strSql,
                new SqlParameter("@gcReceive", (object)gcReceive ?? string.Empty));
        }

    }
}
