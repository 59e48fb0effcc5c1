/*
 * Extension helpers plus the write path into the target account database. Value turns the enums
 * into the integer text stored in task rows. Delete removes a task's archive row by code. Replace
 * deletes the target rows for a key and then inserts the source rows inside one transaction. On
 * failure, Delete and Replace return false and set err instead of throwing.
 */
namespace peldavik.U8.GC.ArchivesEntity
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Linq;

    /// <summary>
    /// 档案协同数据层的扩展接口
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// 状态存为整数文本，如 Success 为 "1"
        /// </summary>
        public static string Value(this TaskStatus status)
        {
            // Example: Aborted gives "-2" and Failed gives "2".
            return ((int)status).ToString();
        }

        /// <summary>
        /// "1" 新增，"2" 修改
        /// </summary>
        public static string Value(this StateType state)
        {
            return ((int)state).ToString();
        }

        /// <summary>
        /// 在目标账套删除任务的档案行
        /// </summary>
        public static bool Delete(GCTask task, string connStr, ref string err)
        {
            try
            {
                using (var conn = new SqlConnection(connStr))
                using (var cmd = new SqlCommand($"delete from [{task.cTableName}] where [{task.cIDFieldName}] = @code", conn))
                {
                    conn.Open();
                    cmd.Parameters.AddWithValue("@code", task.cCodeID);
                    // Deleting zero rows still counts as success.
                    cmd.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception ex)
            {
                err = $"[{task.cTableName}]删除失败：{ex.Message}";
                return false;
            }
        }

        /// <summary>
        /// 按主键逐行替换：rows 为一个档案表的来源行，主键取 rows.PrimaryKey
        /// </summary>
        internal static bool Replace(DataTable rows, string connStr, ref string err)
        {
            if (rows == null || rows.Rows.Count == 0) return true;
            // PrimaryKey must be set. Only the first key column and the first row's value are
            // used, so all rows are expected to share that key.
            DataColumn key = rows.PrimaryKey[0];
            return Replace(rows, key.ColumnName, rows.Rows[0][key], connStr, ref err);
        }

        /// <summary>
        /// 在目标账套的同名表中删去 keyField = key 的行，再写入 rows 的全部行（一个事务）
        /// </summary>
        internal static bool Replace(DataTable rows, string keyField, object key, string connStr, ref string err)
        {
            // Null means there is nothing to write. An empty non-null table still runs the delete,
            // which clears the target rows for the key.
            if (rows == null) return true;
            try
            {
                using (var conn = new SqlConnection(connStr))
                {
                    conn.Open();
                    using (var tran = conn.BeginTransaction())
                    {
                        var del = new SqlCommand($"delete from [{rows.TableName}] where [{keyField}] = @key", conn, tran);
                        del.Parameters.AddWithValue("@key", key ?? DBNull.Value);
                        del.ExecuteNonQuery();
                        var cols = rows.Columns.Cast<DataColumn>().ToList();
                        // Parameters are named by column ordinal, e.g. columns cCode and cName
                        // give insert into [T] ([cCode],[cName]) values (@p0,@p1), so column names
                        // never need to form valid parameter names.
                        string sql = $"insert into [{rows.TableName}] ({string.Join(",", cols.Select(c => "[" + c.ColumnName + "]"))}) values ({string.Join(",", cols.Select(c => "@p" + c.Ordinal))})";
                        foreach (DataRow r in rows.Rows)
                        {
                            // A new command per row keeps each row's parameters separate, and
                            // DBNull cells are sent as SQL NULL.
                            var ins = new SqlCommand(sql, conn, tran);
                            foreach (var c in cols) ins.Parameters.AddWithValue("@p" + c.Ordinal, r[c]);
                            ins.ExecuteNonQuery();
                        }
                        // The transaction is committed only after every insert succeeds. An
                        // exception leaves it uncommitted, and disposing it rolls back both the
                        // delete and any inserts.
                        tran.Commit();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                err = $"[{rows.TableName}]写入目标账套失败：{ex.Message}";
                return false;
            }
        }
    }
}
