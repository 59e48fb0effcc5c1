/*
 * Reads and updates the service id kept in the OMI_Customer table of the UFSystem database,
 * through the static DbHelperSQL helper. The constructor sets that helper's static connection
 * string, so the instance constructed last decides the connection for every user of the helper.
 * GetServiceId builds on GetCustomerInfo.
 */
using System;
using System.Data;
using U8UpLoadUtils;

namespace U8UpLoadAlert
{
    public class CustomerOpt
    {
        public CustomerOpt(string connstring)
        {
            DbHelperSQL.connectionString = connstring;
        }
        /// <summary>
        /// 获取客户信息
        /// </summary>
        /// <returns></returns>
        public DataTable GetCustomerInfo()
        {
            DataTable dtReturn = new DataTable();
            DataSet ds = new DataSet();
            // The use prefix switches the batch to UFSystem, whatever database the connection
            // string names.
            ds = DbHelperSQL.Query("use[UFSystem]; select  * from OMI_Customer");
            // If no result set comes back, the empty table created above is returned.
            if (ds.Tables.Count > 0)
                dtReturn = ds.Tables[0];
            return dtReturn;
        }
        /// <summary>
        /// 获取serviceId号
        /// </summary>
        public string GetServiceId()
        {
            string returnStr = string.Empty;
            DataTable dtReader = GetCustomerInfo();
            if (dtReader.Rows.Count > 0 )
            {
                // Only the first row is read. A DBNull value becomes an empty string.
                returnStr =   dtReader.Rows[0]["chrServiceId"].ToString();
            }
            return returnStr;
        }
        /// <summary>
        /// 更新客户端的serviceId
        /// </summary>
        /// <param name="ServiceId"></param>
        /// <returns></returns>
        public int UpdateCustomerInfo(string ServiceId)
        {
            // Doubling single quotes keeps the value inside the SQL string literal. A null id is
            // written as an empty string.
            string safeServiceId = (ServiceId ?? string.Empty).Replace("'", "''");
            // There is no WHERE clause, so every row in OMI_Customer gets the same id.
            string sql = string.Format("use[UFSystem]; update OMI_Customer set chrServiceId='{0}'", safeServiceId);

            return DbHelperSQL.ExecuteSql(sql);
        }
    }
}
