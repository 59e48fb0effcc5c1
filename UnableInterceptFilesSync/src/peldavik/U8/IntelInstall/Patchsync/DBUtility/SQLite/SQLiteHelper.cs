/*
 * Runs SQL through one SQLiteCommand supplied by the caller, who opens and closes its connection.
 * Every method overwrites the command's CommandText, so calls must not overlap. BeginTransaction
 * keeps the transaction in a field and attaches it to the command. Later Select, Execute and
 * CreateTable calls then run inside it until Commit or Rollback detaches it.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;

namespace peldavik.U8.IntelInstall.Patchsync.DBUtility.SQLite
{
    /// <summary>
    /// 在一个已连接的SQLiteCommand上执行查询、语句、建表删表和事务
    /// </summary>
    public class SQLiteHelper
    {
        private SQLiteCommand cmd;
        /// <summary>
        /// This is null whenever no transaction is open, and Rollback relies on that to do nothing.
        /// </summary>
        private SQLiteTransaction transaction;

        /// <summary>
        /// 传入命令对象（其Connection由调用方打开和关闭）
        /// </summary>
        /// <param name="command">命令对象</param>
        public SQLiteHelper(SQLiteCommand command)
        {
            cmd = command;
        }

        /// <summary>
        /// 查询，返回结果表
        /// </summary>
        /// <param name="sql">查询语句</param>
        /// <returns>结果表</returns>
        public DataTable Select(string sql)
        {
            cmd.CommandText = sql;
            DataTable dt = new DataTable();
            using (SQLiteDataAdapter da = new SQLiteDataAdapter(cmd))
            {
                // The adapter uses this same command, so an open transaction also covers queries.
                da.Fill(dt);
            }
            return dt;
        }

        /// <summary>
        /// 执行语句
        /// </summary>
        /// <param name="sql">sql语句</param>
        /// <returns>影响的行数</returns>
        public int Execute(string sql)
        {
            cmd.CommandText = sql;
            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// 建表：表不存在时才创建，索引不存在时才创建
        /// </summary>
        /// <param name="table">表结构</param>
        public void CreateTable(SQLiteTable table)
        {
            List<string> cols = new List<string>();
            foreach (SQLiteColumn col in table.Columns)
            {
                cols.Add(string.Format("[{0}] {1}", col.ColumnName, GetColTypeText(col.ColDataType)));
            }
            // For example, table "T" with an Integer column "Id" and an nvarchar100 column "Name"
            // gives "CREATE TABLE IF NOT EXISTS [T] ([Id] integer,[Name] nvarchar(100));". An
            // existing table is left untouched even if its columns differ.
            Execute(string.Format("CREATE TABLE IF NOT EXISTS [{0}] ({1});", table.TableName, string.Join(",", cols.ToArray())));

            foreach (SQLiteColumn col in table.Columns)
            {
                if (col.CreateIndex)
                {
                    // This creates one single-column index per flagged column, named
                    // IX_<table>_<column>, for example IX_T_Name.
                    Execute(string.Format("CREATE INDEX IF NOT EXISTS [IX_{0}_{1}] ON [{0}] ([{1}]);", table.TableName, col.ColumnName));
                }
            }
        }

        /// <summary>
        /// 删表（表不存在时不报错）
        /// </summary>
        /// <param name="tableName">表名</param>
        public void DropTable(string tableName)
        {
            Execute(string.Format("DROP TABLE IF EXISTS [{0}];", tableName));
        }

        /// <summary>
        /// 开启事务
        /// </summary>
        public void BeginTransaction()
        {
            // This requires the command's connection to be open already.
            transaction = cmd.Connection.BeginTransaction();
            cmd.Transaction = transaction;
        }

        /// <summary>
        /// 提交事务
        /// </summary>
        public void Commit()
        {
            // Call this only after BeginTransaction; with no open transaction the field is null
            // and this line throws.
            transaction.Commit();
            transaction = null;
            cmd.Transaction = null;
        }

        /// <summary>
        /// 回滚事务：没有开启的事务（如打开连接就失败了）时什么也不做
        /// </summary>
        public void Rollback()
        {
            if (transaction == null)
                return;
            try
            {
                // Only SQLiteException is swallowed. Any other exception propagates before the
                // fields are cleared.
                transaction.Rollback();
            }
            catch (SQLiteException)
            {
                //连接已断开时事务已由SQLite回滚
            }
            transaction = null;
            cmd.Transaction = null;
        }

        private static string GetColTypeText(ColType type)
        {
            switch (type)
            {
                case ColType.bit: return "bit";
                case ColType.nvarchar100: return "nvarchar(100)";
                case ColType.nvarchar200: return "nvarchar(200)";
                case ColType.nvarchar500: return "nvarchar(500)";
                case ColType.nvarchar1000: return "nvarchar(1000)";
                case ColType.DateTime: return "datetime";
                case ColType.Integer: return "integer";
                case ColType.Decimal: return "decimal";
                case ColType.BLOB: return "blob";
                case ColType.Nvarchar: return "nvarchar";
                case ColType.Varchar: return "varchar";
                // ColType.Text and any value not listed here map to "text".
                default: return "text";
            }
        }
    }
}
