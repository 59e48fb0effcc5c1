/*
 * Static SQL Server helpers that open a new connection from the shared connectionString on each
 * call and dispose it when the call ends. Assign connectionString before the first call.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace U8UpLoadUtils
{
    /// <summary>
    /// 数据库访问帮助类（SQL Server）
    /// </summary>
    public abstract class DbHelperSQL
    {
        /// <summary>
        /// 数据库连接字符串
        /// </summary>
        public static string connectionString = string.Empty;

        /// <summary>
        /// 执行查询语句，返回DataSet
        /// </summary>
        public static DataSet Query(string SQLString)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                DataSet ds = new DataSet();
                connection.Open();
                using (SqlDataAdapter command = new SqlDataAdapter(SQLString, connection))
                {
                    // Fill loads the result set into a table named "ds" in the DataSet. The rows
                    // are held in the DataSet, so it can still be used after the connection is
                    // disposed.
                    command.Fill(ds, "ds");
                }
                return ds;
            }
        }

        /// <summary>
        /// 执行SQL语句，返回影响的记录数
        /// </summary>
        public static int ExecuteSql(string SQLString)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            using (SqlCommand cmd = new SqlCommand(SQLString, connection))
            {
                connection.Open();
                // Returns the affected-row count from ExecuteNonQuery. Because of the nested using
                // order, the command is disposed before the connection.
                return cmd.ExecuteNonQuery();
            }
        }
    }
}
