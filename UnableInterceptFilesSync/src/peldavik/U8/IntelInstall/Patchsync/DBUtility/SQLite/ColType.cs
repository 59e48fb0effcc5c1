using System;
using System.Data.SQLite;
using System.Windows.Forms;

namespace peldavik.U8.IntelInstall.Patchsync.DBUtility.SQLite
{
    /// <summary>
    /// 列的类型
    /// </summary>
    public enum ColType
    {
        /// <summary>
        /// bool类型
        /// </summary>
        bit,
        /// <summary>
        /// 长度为100的nvarchar类型
        /// </summary>
        nvarchar100,
        /// <summary>
        /// 长度为200的nvarchar类型
        /// </summary>
        nvarchar200,
        /// <summary>
        /// 长度为500的nvarchar类型
        /// </summary>
        nvarchar500,
        /// <summary>
        /// 长度为1000的nvarchar类型
        /// </summary>
        nvarchar1000,
        /// <summary>
        /// Text类型
        /// </summary>
        Text,
        /// <summary>
        /// DateTime类型
        /// </summary>
        DateTime,
        /// <summary>
        /// 整形类型
        /// </summary>
        Integer,
        /// <summary>
        /// 小数类型
        /// </summary>
        Decimal,
        /// <summary>
        /// 二级制对像
        /// </summary>
        BLOB,
        /// <summary>
        /// 不限长度的nvarchar类型
        /// </summary>
        Nvarchar,
        /// <summary>
        /// 不限长度的varchar类型
        /// </summary>
        Varchar
    }
}
