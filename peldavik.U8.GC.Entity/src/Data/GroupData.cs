/*
 * Reads group-consolidation registration data. GcRecordService, built from the passed clsLogin,
 * resolves a GC code and its record, and Dapper queries on a system connection string read the
 * main account and user names. GetGroupCode retries with names from DNS when the literal server
 * name finds nothing.
 */
namespace peldavik.U8.GC.Entity.Data
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Linq;
    using System.Net;
    using Dapper;
    using U8Login;
    using UFIDA.U8.UAP.GcRegister;

    public class GroupData
    {
        ///<summary>
        /// 根据应用服务器、数据源和账套，在常规GC登记表里获取到GC_Code
        /// </summary>
        public static string GetGroupCode(clsLogin login, string appServer, string dataServer, string account) {
            if (string.IsNullOrEmpty(appServer) || appServer.ToLower() == "localhost" || appServer == "127.0.0.1") appServer = Environment.MachineName;
            var s = new GcRecordService(login);
            var code = s.GetGcCode(appServer, dataServer, account);
            if (string.IsNullOrEmpty(code)) {
                // On a miss, the name is resolved through DNS; a name that cannot be resolved
                // makes GetHostEntry throw.
                var h = Dns.GetHostEntry(appServer);
                if(h != null) {
                    if(h.AddressList.SingleOrDefault(ip => ip.ToString() == appServer) != null) code = s.GetGcCode(h.HostName, dataServer, account);
                    else {
                        foreach (var ip in h.AddressList) {
                            if(ip.ToString().Contains("::")) continue;
                            code = s.GetGcCode(ip.ToString(), dataServer, account);
                            if (!string.IsNullOrEmpty(code)) return code;
                        }
                    }
                }
            }
            return code;
        }

        /// <summary>
        /// 根据GC_Code在GC_Record里获取到明细信息
        /// </summary>
        public static Group GetGroup(clsLogin login, string gccode = null) {
            var s = new GcRecordService(login);
            DataSet g = null;
            // A null or empty gccode reads the main GC record instead of a specific one.
            if (string.IsNullOrEmpty(gccode)) g = s.GetMainGcInfo();
            else g = s.GetGcInfo(gccode);
            // Only a first table with exactly one row yields a Group; no tables, no rows or
            // several rows give null. DbName and SaPwd stay null.
            if (g?.Tables?.Count > 0 && g.Tables[0].Rows.Count == 1) {
                var r = g.Tables[0].Rows[0];
                return new Group {
                    AccId = Utils.Get<string>(r, "account"),
                    AccName = Utils.Get<string>(r, "accountName"),
                    AppServer = Utils.Get<string>(r, "appServer"),
                    Code = Utils.Get<string>(r, "gcCode"),
                    DataSource = Utils.Get<string>(r, "nDatasource"),
                    DbServer = Utils.Get<string>(r, "dataServer"),
                    DefaultUser = Utils.Get<string>(r, "defaultOperator"),
                    Enabled = Utils.Get<bool>(r, "bUsed"),
                    Id = Utils.Get<string>(r, "U870_0014_E001_PK"),
                    IsMainAcc = Utils.Get<bool>(r, "bMainAccount"),
                    Name = Utils.Get<string>(r, "gcName"),
                    DbName = null,
                    SaPwd = null
                };
            }
            return null;
        }

        /// <summary>
        /// 获取到集团设置的主账套信息
        /// </summary>
        public static string GetMainAccount(string sysConnStr) {
            using(SqlConnection conn = new SqlConnection(sysConnStr)) {
                conn.Open();
                IDictionary<string, object> ma = conn.Query("select nDataSource,nAccount from [GC_MainAccount]").SingleOrDefault();
                // Example: data source 1 and account 001 give "1@001"; no row gives null, and more
                // than one row makes SingleOrDefault throw.
                if (ma != null) return $"{ma["nDataSource"]}@{ma["nAccount"]}";
                return null;
            }
        }

        /// <summary>
        /// 根据用户ID取得用户名
        /// 用户名在不同账套是不一样的
        /// </summary>
        public static string GetUserName(string userId, string sysConnStr) {
            using (SqlConnection conn = new SqlConnection(sysConnStr)) {
                conn.Open();
                // The three-part name reads ufsystem whatever catalog sysConnStr points to; a NULL
                // user name comes back as an empty string.
                IDictionary<string, object> ma = conn.Query("select cUser_Name from ufsystem..ua_user where cuser_id=@userId", new { userId }).SingleOrDefault();
                if (ma != null) return $"{ma["cUser_Name"]}";
                return null;
            }
        }
    }
}
