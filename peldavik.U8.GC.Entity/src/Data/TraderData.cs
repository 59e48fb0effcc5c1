/*
 * Turns the group trading-partner tables returned by GcRecordService into TraderMapping pairs for
 * a login and group. In customer mappings, a customer code in the starting group pairs with a
 * vendor code in the receiving group; in vendor mappings the two sides are swapped. GetMapping
 * picks one pair by its starting-side code, and GetStartGroupCode goes the other way, from a
 * receiving-side code back to the gcStart value. Each call creates its own service and reads the
 * data again, with no caching.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using UFIDA.U8.UAP.GcRegister;
using U8Login;

namespace peldavik.U8.GC.Entity.Data
{
    /// <summary>
    /// 往来单位数据接口
    /// </summary>
    public class TraderData
    {
        /// <summary>
        /// 获取集团往来单位映射字典指定往来类型转换列表
        /// </summary>
        /// <param name="login"></param>
        /// <param name="group"></param>
        /// <returns></returns>
        public static IEnumerable<TraderMapping> GetCustomerMapping(clsLogin login, Group group)
        {
            // A null DataSet or one without tables yields an empty list. Only the first table is
            // read, one mapping per row, and missing or NULL columns become null codes through
            // Row.Get.
            var result = new List<TraderMapping>();
            GcRecordService gcmap = new GcRecordService(login);
            DataSet dsra = gcmap.GetGcCustomerInfo(group.Code);
            if (dsra?.Tables.Count > 0)
            {
                foreach (DataRow Row in dsra.Tables[0].Rows)
                {
                    // Only the starting side gets the Group object; the receiving side carries
                    // just the group code taken from gcReceive.
                    var map = new TraderMapping
                    {

                        Customer = new Trader
                        {
                            Code = Row.Get<string>("gcStartCusCode"),
                            GroupCode = group.Code,
                            Group = group
                        },
                        Vender = new Trader
                        {
                            Code = Row.Get<string>("gcReceiveVendor"),
                            GroupCode = Row.Get<string>("gcReceive")
                        }
                    };
                    result.Add(map);
                }
            }
            return result;
        }

        /// <summary>
        /// 获取集团往来单位映射字典指定往来类型转换列表
        /// </summary>
        /// <param name="login"></param>
        /// <param name="group"></param>
        /// <returns></returns>
        public static IEnumerable<TraderMapping> GetVendorMapping(clsLogin login, Group group)
        {
            var result = new List<TraderMapping>();
            GcRecordService gcmap = new GcRecordService(login);
            DataSet dsra = gcmap.GetGcVendorInfo(group.Code);
            if (dsra?.Tables.Count > 0)
            {
                foreach (DataRow Row in dsra.Tables[0].Rows)
                {
                    // Mirror of the customer mapping: the vendor is on the starting side and the
                    // customer on the receiving side.
                    var map = new TraderMapping
                    {

                        Vender = new Trader
                        {
                            Code = Row.Get<string>("vendorStart"),
                            GroupCode = group.Code,
                            Group = group
                        },
                        Customer = new Trader
                        {
                            Code = Row.Get<string>("customerReceive"),
                            GroupCode = Row.Get<string>("gcReceive")
                        }
                    };
                    result.Add(map);
                }
            }
            return result;
        }

        /// <summary>
        /// 获取往来单位映射
        /// </summary>
        /// <param name="login"></param>
        /// <param name="type"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public static TraderMapping GetMapping(clsLogin login, Group group, TraderType type, string code)
        {
            // The code is compared case-insensitively against the side named by type.
            // SingleOrDefault returns null when nothing matches and throws
            // InvalidOperationException when two rows share the code.
            var maps = type == TraderType.Customer ? GetCustomerMapping(login, group) : GetVendorMapping(login, group);
            return maps.SingleOrDefault(m => string.Equals((type == TraderType.Customer ? m.Customer : m.Vender).Code, code, System.StringComparison.OrdinalIgnoreCase));
        }

        public static string GetStartGroupCode(clsLogin login, Group group, TraderType type, string code)
        {
            GcRecordService gcmap = new GcRecordService(login);
            // A vendor code is looked up in the customer mappings for the receiving group,
            // compared with gcReceiveVendor; a customer code is looked up in the vendor mappings,
            // compared with customerReceive.
            if (type == TraderType.Vender)
            {
                DataSet dsra = gcmap.GetGcCustomerInfoByReceive(group.Code);
                if (dsra?.Tables.Count > 0)
                {
                    foreach (DataRow Row in dsra.Tables[0].Rows)
                    {
                        // The first case-insensitive match wins; null is returned when no row
                        // matches or no table came back.
                        if (string.Equals(Row.Get<string>("gcReceiveVendor"), code, System.StringComparison.OrdinalIgnoreCase)) return Row.Get<string>("gcStart");
                    }
                }
                return null;
            }
            else
            {
                DataSet dsra = gcmap.GetGcVendorInfoByReceive(group.Code);
                if (dsra?.Tables.Count > 0)
                {
                    foreach (DataRow Row in dsra.Tables[0].Rows)
                    {
                        if (string.Equals(Row.Get<string>("customerReceive"), code, System.StringComparison.OrdinalIgnoreCase)) return Row.Get<string>("gcStart");
                    }
                }
                return null;
            }
        }

    }
}
