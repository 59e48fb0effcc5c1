/*
 * Helpers for GcRecordService: a key value built from process and thread identifiers, conversion
 * of an ADO record to a DataRow, finding an account's database for a year, and bracket quoting of
 * a database name.
 */
using System;
using System.Security.Cryptography;
using U8Login;
using ADODB;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using UFIDA.U8.UAP.Common;

namespace UFIDA.U8.UAP.GcRegister
{
    public class GcRegisterCommon
    {
        [DllImport("kernel32.dll")]
        private static extern int GetProcessHeap();
        [DllImport("kernel32.dll")]
        private static extern int GetCurrentThreadId();
        [DllImport("kernel32.dll")]
        private static extern int GetCurrentProcessId();
        /// <summary>
        /// 生成64位主键id
        /// </summary>
        /// <returns></returns>
        public static  long GenerateKeyEx()
        {
            // Example: process id 100, heap handle 1, thread id 5 gives 100 << 2 = 400, OR 1 << 16
            // = 65936, plus 5 = 65941, plus 100 >> 2 = 25, returning 65966; one thread gets the
            // same value each call.
            int processHeap = GetProcessHeap();
            int currentThreadId = GetCurrentThreadId();
            int currentProcessId = GetCurrentProcessId();
            long key = currentProcessId << 2;
            key = key | (processHeap << 0x10);
            key += currentThreadId;
            return (key + (currentProcessId >> 2));
        }

        /// <summary>
        /// 将ADO数据集中当前行记录转成.net的dataRow
        /// </summary>
        /// <param name="recordset"></param>
        /// <returns></returns>
        public static  DataRow ChangeVBRecordToMSDataRow(Recordset recordset)
        {
            // NewRow gives the row the table's columns, but the row is never added, so table.Rows
            // stays empty; only the current record is read and the cursor does not move.
            DataTable table = new DataTable("RefReturnData");
            for (int i = 0; i <= (recordset.Fields.Count - 1); i++)
            {
                table.Columns.Add(recordset.Fields[i].Name);
            }
            DataRow row = table.NewRow();
            for (int j = 0; j <= (recordset.Fields.Count - 1); j++)
            {
                row[recordset.Fields[j].Name] = recordset.Fields[j].Value;
            }
            return row;            
        }

        public static  string GetAccountDataName(string account, string beginYear, string conn)
        {
           
                // Stripped here too, so callers may pass a string with or without the provider
                // clause.
                string connStr = conn.Replace("PROVIDER=SQLOLEDB;", "");
               // Of the account's rows with a begin year not after the one asked for, the newest
               // wins.
               string strAccount = "SELECT TOP 1 cDatabase FROM UFSystem.dbo.UA_AccountDatabase WITH (NOLOCK) WHERE cAcc_ID=@account"
                   + " AND iBeginYear<=@beginYear"
                   + " ORDER BY iBeginYear DESC";               

                object database = UFIDA.U8.UAP.Common.SqlHelper.ExecuteScalar(connStr, CommandType.Text, strAccount,
                    new SqlParameter("@account", (object)account ?? string.Empty),
                    new SqlParameter("@beginYear", (object)beginYear ?? string.Empty));
                // No matching row gives null, returned as "", which callers treat as no period for
                // that year.
                return database == null ? "" : database.ToString();
        }

        internal static string QuoteDatabaseName(string dbName)
        {
            // Closing brackets are doubled so the name stays one identifier: a]b becomes [a]]b].
            return "[" + dbName.Replace("]", "]]") + "]";
        }
    }
}
