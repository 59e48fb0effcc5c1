/*
 * Runs SQL Server queries on a connection string given per call and turns their results into a
 * DataTable or a single value. FillDataTable opens a fresh connection for each call, runs the
 * command and loads every row before the connection is disposed, so the returned table no longer
 * needs the database. GetSqlCommand turns a Hashtable, a DbParameter array or any object's public
 * properties into command parameters, and expands collection properties into IN lists in the SQL
 * text. It leaves the connection unset, so the caller must attach one before running the command.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections;
using System.Data.Common;
using System.Reflection;
using System.Text.RegularExpressions;

namespace UFIDA.U8.Portal.GarmeTor.DataService
{
    public class DbHelper
    {
        /// <summary>
        /// Builds parameters from param through GetSqlCommand, so any collection-valued property
        /// other than a byte array also rewrites the SQL text before it runs.
        /// </summary>
        internal static DataTable FillDataTable(string strCon, string strSQL, Object param)
        {
                // A new connection is made for each call, and the using block closes it after Load
                // has read all rows, or when the query throws.
                using (SqlConnection conn = new SqlConnection(strCon))
                {
                    // Both the parameters and the possibly rewritten text come from GetSqlCommand,
                    // which leaves Connection empty, so the next line must set it.
                    SqlCommand cmd = DbHelper.GetSqlCommand(strSQL, param);
                    cmd.Connection = conn;
                    if (conn.State != ConnectionState.Open)
                        conn.Open();
                    SqlDataReader reader = cmd.ExecuteReader();
                    DataSet ds = new DataSet();
                    // With the table inside a DataSet whose EnforceConstraints is false, Load does
                    // not check the keys and null rules it takes from the reader's schema, so rows
                    // that break them do not throw.
                    ds.EnforceConstraints = false;
                    DataTable dt = new System.Data.DataTable("_tb");
                    ds.Tables.Add(dt);
                    dt.Load(reader);
                    return dt;
                }
          
        }

        public static DataTable FillDataTable(string strCon, string strSQL)
        {
            using (SqlConnection conn = new SqlConnection(strCon))
            {
                // The SQL runs exactly as given with no parameters, so any value it needs must
                // already be written into the text.
                SqlCommand cmd = new SqlCommand(strSQL);
                cmd.Connection = conn;
                if (conn.State != ConnectionState.Open)
                    conn.Open();
                SqlDataReader reader = cmd.ExecuteReader();
                DataSet ds = new DataSet();
                ds.EnforceConstraints = false;
                DataTable dt = new System.Data.DataTable("_tb");
                ds.Tables.Add(dt);
                dt.Load(reader);
                return dt;

            }
        }

        /// <summary>
        /// Runs strSQL as given and returns the first column of the first row: null when there is no
        /// row, DBNull when the value is NULL.
        /// </summary>
        public static object ExecuteScalar(string strCon, string strSQL)
        {
            using (SqlConnection conn = new SqlConnection(strCon))
            {
                SqlCommand cmd = new SqlCommand(strSQL, conn);
                conn.Open();
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Returns a command whose CommandText is strSQL after any collection expansion; a null
        /// argsObject yields a command with no parameters and the text unchanged.
        /// </summary>
        public static SqlCommand GetSqlCommand(string strSQL, Object argsObject)
        {
            SqlCommand sqlCommand = new SqlCommand();
            if (argsObject != null)
            {
                if (argsObject is Hashtable)
                {
                    // HashTable
                    Hashtable hashTb = argsObject as Hashtable;

                    Object objvalue = null;
                    // Each key is cast to string as it is read, so a non-string key throws
                    // InvalidCastException. The key is used unchanged as the parameter name, and a
                    // null value is bound as DBNull.
                    foreach (string key in hashTb.Keys)
                    {
                        objvalue = hashTb[key];
                        if (objvalue == null || objvalue == DBNull.Value)
                            sqlCommand.Parameters.AddWithValue(key, DBNull.Value);
                        else
                            sqlCommand.Parameters.AddWithValue(key, objvalue);

                    }

                }
                else if (argsObject is DbParameter[])
                {
                    DbParameter[] parameters = argsObject as DbParameter[];
                    // SqlParameterCollection accepts only SqlParameter items, so every element of
                    // the array must be one; each is added with its own name and type.
                    sqlCommand.Parameters.AddRange(parameters);
                }
                else
                {
                    // Only public instance properties are read, and each is bound as @ plus its
                    // name; fields are ignored.
                    PropertyInfo[] infoCol = argsObject.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
                    foreach (PropertyInfo info in infoCol)
                    {
                        Object objValue = info.GetValue(argsObject, null);
                        string key = "@" + info.Name;
                        if (objValue == null || objValue == DBNull.Value)
                            sqlCommand.Parameters.AddWithValue(key, DBNull.Value);
                        else if (objValue is ICollection && !(objValue is byte[]))
                        {
                            // 是一个集合类型
                            // 支持在SQL IN语句所使用的集合
                            StringBuilder builder = new StringBuilder(128);
                            builder.Append("(");
                            bool first = true;
                            int index = 0;
                            // For a property Ids holding 3 and 5, this binds @Ids_0 = 3 and @Ids_1
                            // = 5 and builds (@Ids_0,@Ids_1), which then replaces @Ids in the
                            // text. A null element is bound as DBNull.
                            foreach (object obj in objValue as ICollection)
                            {
                                string val = null;
                                if (obj is DateTime)
                                    throw new InvalidOperationException("不支持在IN条件中使用DateTime类型");
                                else
                                {
                                    val = key + "_" + index++;
                                    sqlCommand.Parameters.AddWithValue(val, obj ?? DBNull.Value);
                                }

                                if (first)
                                {
                                    builder.Append(val);
                                    first = false;
                                }
                                else
                                    builder.AppendFormat(",{0}", val);
                            }
                            // An empty collection gives (NULL), so an IN test matches no rows
                            // rather than leaving an empty pair of brackets, which SQL Server
                            // rejects.
                            if (builder.Length == 1)
                                builder.Append("NULL");
                            builder.Append(")");
                            string newVal = builder.ToString();
                            // Only the whole name is replaced, so @Id leaves @IdList alone.
                            strSQL = Regex.Replace(strSQL, Regex.Escape(key) + @"\b", newVal);
                        }
                        else
                        {
                            // A property that holds a SqlParameter is added as that object, under
                            // its own name rather than @ plus the property name.
                            SqlParameter sp = objValue as SqlParameter;
                            if (sp != null)
                                sqlCommand.Parameters.Add(sp);
                            else
                                sqlCommand.Parameters.AddWithValue(key, objValue);
                        }
                    }
                }

            }
            // The text is set last so that it includes every IN-list rewrite made above.
            sqlCommand.CommandText = strSQL;
            return sqlCommand;
        }
    }
}
