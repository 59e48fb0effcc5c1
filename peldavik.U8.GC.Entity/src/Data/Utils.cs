/*
 * Extension helpers for the data classes: Confirm fills in per-document-type field names on
 * VoucherInfo, Value turns TaskStatus into the text stored in cStatus, and ToText serialises
 * objects for log text. The remaining helpers read typed values from a DataRow, add SqlCommand
 * parameters with NULL support, and take names out of connection strings and account codes.
 */
using Dapper;
using System;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using System.Xml.Linq;
using UFIDA.U8.UAP.GcRegister;
namespace peldavik.U8.GC.Entity.Data
{
    /// <summary>
    /// 协同数据层的扩展接口类集合
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Mutates and returns the same VoucherInfo, so cached instances see the change. Card
        /// numbers not listed keep any SubKey already set, or fall back to "autoid", and leave
        /// TraderType and TraderField as they were; only "24" sets RowNumField.
        /// </summary>
        internal static VoucherInfo Confirm(this VoucherInfo info)
        {
            switch (info.CardNumber)
            {
                case "88":  //采购订单
                    info.SubKey = "id";
                    info.AuditField = "cauditdate";
                    info.TraderType = TraderType.Vender;
                    info.TraderField = "cvencode";
                    info.DateField = "dpodate";
                    break;
                case "17": //销售订单
                    info.SubKey = "autoid";
                    info.AuditField = "dverifydate";
                    info.TraderType = TraderType.Customer;
                    info.TraderField = "ccuscode";
                    info.DateField = "ddate";
                    break;
                case "24": //收料通知
                    info.SubKey = "autoid";
                    info.AuditField = "dveridate";
                    info.TraderType = TraderType.Vender;
                    info.TraderField = "cvencode";
                    info.DateField = "ddate";
                    info.RowNumField = "irowno";
                    break;
                case "0303": //发货通知
                    info.SubKey = "autoid";
                    info.AuditField = "dveridate";
                    info.TraderType = TraderType.Customer;
                    info.TraderField = "ccuscode";
                    info.DateField = "ddate";
                    break;
                default:
                    info.SubKey = string.IsNullOrEmpty(info.SubKey) ? "autoid" : info.SubKey;
                    info.AuditField = "cAuditDate";
                    info.DateField = "ddate";
                    break;
            }
            // CodeKey is cut at the first "{##}" marker, so "cCode{##}abc" becomes "cCode"; keys
            // without the marker stay unchanged.
            if (!string.IsNullOrEmpty(info.CodeKey))
            {
                if (info.CodeKey.Contains("{##}"))
                    info.CodeKey = info.CodeKey.Substring(0, info.CodeKey.IndexOf("{##}"));
            };
            return info;
        }

        /// <summary>
        /// Gives the integer value as text, so Prepare becomes "-1" and Successed becomes "1",
        /// matching the cStatus literals in the task queries.
        /// </summary>
        public static string Value(this TaskStatus status)
        {
            return ((int)status).ToString();
        }

        /// <summary>
        /// xml 格式化字符串
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static String ToText(this Object obj)
        {
            // Null input gives null.
            if (obj == null)
                return null;
            PropertyInfo[] pros = obj.GetType().GetProperties();
            var rootName = obj.GetType().Name;
            // Types whose name contains AnonymousType are returned through their own ToString
            // instead of as XML.
            if (rootName.Contains("AnonymousType"))
            {
                return obj.ToString();
            }
            // Otherwise the result is one element named after the type, with a child element for
            // each public property whose value is not null; null properties are left out.
            var e = new XElement(rootName);
            foreach (var pro in pros)
            {
                var val = pro.GetValue(obj, null);
                if (val != null)
                    e.Add(new XElement(pro.Name, val));
            }
            return e.ToString();
        }

        /// <summary>
        /// 获取数据库名称
        /// </summary>
        /// <param name="connStr"></param>
        /// <returns></returns>
        public static string GetDbName(string connStr)
        {
            var sb = new SqlConnectionStringBuilder(connStr);
            return sb.InitialCatalog;
        }


        /// <summary>
        /// 增加参数
        /// </summary>
        /// <param name="col"></param>
        /// <param name="parameter"></param>
        /// <param name="value"></param>
        public static void AddWithValueEx(this SqlParameterCollection col, string parameter, object value)
        {
            // Null is replaced with DBNull.Value, because a parameter whose Value is null is
            // treated as not supplied and the command fails.
            col.AddWithValue(parameter, value ?? DBNull.Value);
        }
        /// <summary>
        /// DataRow 获取指定类型数据,类型转换失败返回null
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="row"></param>
        /// <param name="field"></param>
        /// <returns></returns>
        public static T Get<T>(this DataRow row, string field)
        {
            try
            {
                // A missing column or a DBNull value returns default(T), which is null for string
                // and 0 for int.
                if (!row.Table.Columns.Contains(field) || row[field] == DBNull.Value)
                    return default(T);
                object val = row[field];
                // For string, any column type is formatted as text, so an int 5 becomes "5". Any
                // other T must be the stored type or its nullable form, because otherwise the
                // unboxing cast throws and the catch returns default(T); reading an int column as
                // long therefore yields 0.
                if (typeof(T) == typeof(String)) val = string.Format("{0}", row[field]);
                return (T)val;
            }
            catch (Exception)
            {
                return default(T);
            }
        }
        public static string GetDataSourceName(string accountCode)
        {
            if (accountCode == null)
                return null;
            // Returns the text before the first '@', so "abc@def" gives "abc"; a value without '@'
            // comes back whole.
            return accountCode.Split(new[] { '@' })[0];
        }
    }
}
