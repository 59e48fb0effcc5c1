/*
 * Resets the U8_Org_UploadDate value in AccInformation to January 1 of a given year. It works as
 * an update-or-insert on a single connection.
 */
using System;
using System.Collections;
using System.Data.SqlClient;

namespace UFIDA.U8.Portal.GarmeTor.DataService
{
    /// <summary>
    /// 组织数据上传的设置。
    /// </summary>
    public static class SqlConnHelper
    {
        /// <summary>
        /// 关闭主账套后重置上传时间（AccInformation 的 U8_Org_UploadDate）为年度 year 的年初，
        /// 下次上传从年初重新开始；IncomeRankGetData.GetDataTime 读的就是它。server 为登录的应用服务器。
        /// </summary>
        public static void SetIniUploadTime(string connStr, string year, string server)
        {
            Hashtable param = new Hashtable();
            // For example, year "2024" gives "2024-01-01 00:00:00". A non-numeric year makes
            // int.Parse throw before the database is touched.
            param["@value"] = new DateTime(int.Parse(year), 1, 1).ToString("yyyy-MM-dd HH:mm:ss");
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                conn.Open();
                SqlCommand cmd = DbHelper.GetSqlCommand("UPDATE AccInformation SET cValue = @value WHERE cName = 'U8_Org_UploadDate'", param);
                cmd.Connection = conn;
                // If no rows were affected, the setting row is missing. The same command and
                // @value parameter are then reused as an INSERT. The two statements do not run in
                // a transaction.
                if (cmd.ExecuteNonQuery() == 0)
                {
                    cmd.CommandText = "INSERT INTO AccInformation (cName, cValue) VALUES ('U8_Org_UploadDate', @value)";
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
