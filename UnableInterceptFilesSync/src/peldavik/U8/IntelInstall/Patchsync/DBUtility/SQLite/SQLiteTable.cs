namespace peldavik.U8.IntelInstall.Patchsync.DBUtility.SQLite
{
    /// <summary>
    /// Both fields start non-null: an empty name and an empty column list, unless a caller
    /// reassigns them.
    /// </summary>
    public class SQLiteTable
    {
        /// <summary>
        /// 表名
        /// </summary>
        public string TableName = "";
        /// <summary>
        /// 列集合
        /// </summary>
        public SQLiteColumnList Columns = new SQLiteColumnList();
        /// <summary>
        /// 无参构造
        /// </summary>
        public SQLiteTable()
        {

        }
        /// <summary>
        /// 传入表名
        /// </summary>
        /// <param name="name">表名</param>
        public SQLiteTable(string name)
        {
            // The name is stored as given; a null argument leaves TableName null.
            TableName = name;
        }
    }
}
