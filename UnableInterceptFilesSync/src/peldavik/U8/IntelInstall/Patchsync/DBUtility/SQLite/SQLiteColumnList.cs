using System.Collections.Generic;

namespace peldavik.U8.IntelInstall.Patchsync.DBUtility.SQLite
{
    /// <summary>
    /// 列集合
    /// </summary>
    public class SQLiteColumnList : List<SQLiteColumn>
    {
    }
}
