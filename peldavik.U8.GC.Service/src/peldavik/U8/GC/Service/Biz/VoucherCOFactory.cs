/*
 * Builds one shared list of three IVoucherCO handlers in the static constructor and returns the
 * handler whose CardNumber matches a requested card number.
 */
using System.Collections.Generic;
using System.Linq;

namespace peldavik.U8.GC.Service.Biz
{
    internal class VoucherCOFactory
    {
        static ICollection<IVoucherCO> cos = null;
        static VoucherCOFactory()
        {
            cos = new List<IVoucherCO>();
            cos.Add(new SalesOrderVoucher());
            cos.Add(new VoucherCardHandler());
            cos.Add(new VoucherCO_24To01());
        }

        /// <summary>
        /// The match ignores case, gives null when nothing matches, and throws if two handlers
        /// share a card number.
        /// </summary>
        public static IVoucherCO GetVoucherCO(string cardnumber)
        {
            return cos.SingleOrDefault(co => string.Equals(co.CardNumber, cardnumber, System.StringComparison.OrdinalIgnoreCase));
        }
    }
}
