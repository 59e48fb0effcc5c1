/*
 * Trader pairs a partner code and name with its group, and TraderMapping holds both sides of a
 * partner pair.
 */
using peldavik.U8.GC.Entity;

namespace peldavik.U8.GC.Entity
{
    using System;

    /// <summary>
    /// 业务伙伴
    /// </summary>
    public class Trader
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string GroupCode { get; set; }
        public Group Group { get; set; }
    }

    /// <summary>
    /// 业务伙伴代码映射
    /// </summary>
    public class TraderMapping
    {
        public Trader Vender { get; set; }
        public Trader Customer { get; set; }

        public Trader GetTarget(TraderType sourceType)
        {
            // A customer source maps to the vendor side; every other type maps to the customer
            // side.
            if (sourceType == TraderType.Customer)
                return Vender;
            return Customer;
        }
    }
}
