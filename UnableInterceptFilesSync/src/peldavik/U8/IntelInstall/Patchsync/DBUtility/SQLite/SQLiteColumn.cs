namespace peldavik.U8.IntelInstall.Patchsync.DBUtility.SQLite
{
    /// <summary>
    /// 表的列
    /// </summary>
    public class SQLiteColumn
    {
        /// <summary>
        /// 列名
        /// </summary>
        public string ColumnName = "";
        /// <summary>
        /// 列的类型
        /// </summary>
        public ColType ColDataType = ColType.Text;
        /// <summary>
        /// 是否为该列创建索引
        /// </summary>
        public bool CreateIndex = false;

        /// <summary>
        /// 传入列名和类型
        /// </summary>
        /// <param name="colName">列名</param>
        /// <param name="colDataType">列的类型</param>
        public SQLiteColumn(string colName, ColType colDataType)
        {
            ColumnName = colName;
            ColDataType = colDataType;
        }
    }
}
