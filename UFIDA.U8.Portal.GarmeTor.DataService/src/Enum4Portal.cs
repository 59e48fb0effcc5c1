using System.Data.SqlClient;


namespace UFIDA.U8.Portal.GarmeTor.DataService
{
    /// <summary>
    /// 统计日期范围
    /// </summary>
    public enum DateDimension
    {
        /// <summary>
        /// 本月
        /// </summary>
        Month,
        /// <summary>
        /// 本季度
        /// </summary>
        Quarter,
        /// <summary>
        /// 本年
        /// </summary>
        Year
    }

    /// <summary>
    /// 数据源
    /// </summary>
    public enum DatasourceKind
    {
        /// <summary>
        /// 销售订单
        /// </summary>
        SOData,
        /// <summary>
        /// 采购订单
        /// </summary>
        PoData
    }


    /// <summary>
    /// This type has no members; it only sits in the same file as the enums.
    /// </summary>
    public class Enum4Portal
    {
        public Enum4Portal()
        {
 
        }
    }
}
