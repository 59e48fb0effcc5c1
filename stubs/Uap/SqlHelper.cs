// 替身：表单平台的数据访问帮助类 UFIDA.U8.UAP.Common.SqlHelper（外部代码），基于 SqlClient 的小替代。
// 只含插件调用的三个方法：连接串、命令类型、SQL 与参数。
using System.Data;
using System.Data.SqlClient;

namespace UFIDA.U8.UAP.Common
{
    public static class SqlHelper
    {
        static SqlCommand Command(SqlConnection conn, CommandType commandType, string commandText, SqlParameter[] commandParameters)
        {
            SqlCommand cmd = new SqlCommand(commandText, conn) { CommandType = commandType };
            if (commandParameters != null) cmd.Parameters.AddRange(commandParameters);
            return cmd;
        }

        /// <summary>执行查询，每个结果集一张表</summary>
        public static DataSet ExecuteDataset(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            using (SqlDataAdapter da = new SqlDataAdapter(Command(conn, commandType, commandText, commandParameters)))
            {
                DataSet ds = new DataSet();
                da.Fill(ds);
                return ds;
            }
        }

        /// <summary>第一行第一列；没有行时为 null</summary>
        public static object ExecuteScalar(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                return Command(conn, commandType, commandText, commandParameters).ExecuteScalar();
            }
        }

        public static int ExecuteNonQuery(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                return Command(conn, commandType, commandText, commandParameters).ExecuteNonQuery();
            }
        }
    }
}
