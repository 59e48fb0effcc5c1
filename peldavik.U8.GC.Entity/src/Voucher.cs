/*
 * Voucher carries one document's header and rows as field dictionaries, and GetValue reads a field
 * from either by case-insensitive name. VoucherInfo describes the tables and key fields of a
 * document type, and its constants hold fixed field names.
 */
using peldavik.U8.GC.Entity;

namespace peldavik.U8.GC.Entity
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    /// <summary>
    /// 单据信息
    /// </summary>
    public class Voucher
    {
        public string CardNumber { get; set; }
        public long VoucherId { get; set; }
        public string VoucherCode { get; set; }
        public string GCRouteId { get; set; }  //新单据被生成后，GCRouteId字段会被赋值，inited
        public TraderType TraderType { get; set; }
        public string TraderCode { get; set; }
        public string AccId { get; set; }
        public string DbName { get; set; }

        public IDictionary<string, object> Header { get; set; }
        public IEnumerable<IDictionary<string, object>> Rows { get; set; }

        /// <summary>
        /// A rowId of -1 (the default) or any other negative value reads the header; 0 and up read
        /// that zero-based row. A missing field, a null collection or an out-of-range row returns
        /// default(T).
        /// </summary>
        public T GetValue<T>(string field, int rowId = -1)
        {
            if (rowId < 0)
            {
                if (Header != null)
                {
                    // Keys that differ only by case make SingleOrDefault throw.
                    var h = Header.Keys.SingleOrDefault(k => string.Equals(k, field, StringComparison.OrdinalIgnoreCase));
                    if (h != null)
                    {
                        var value = Header[h];
                        // For string, the value is formatted, so null becomes "" and 12 becomes
                        // "12". Other types are unboxed directly and must match the stored type
                        // exactly; for example, a boxed int read as long throws.
                        if(typeof(T) == typeof(string)) value = $"{value}";
                        return (T)value;
                    }
                }
            }
            else
            {
                // Rows is walked once by Count and again by ElementAt, so a lazy sequence is
                // enumerated twice.
                if (Rows != null && Rows.Count()> rowId)
                {
                    var r = Rows.ElementAt(rowId);
                    var c = r.Keys.SingleOrDefault(k => string.Equals(k, field, StringComparison.OrdinalIgnoreCase));
                    if (c != null)
                    {
                        var value = r[c];
                        if(typeof(T) == typeof(string)) value = $"{value}";
                        return (T)value;
                    }
                }
            }
            return default(T);
        }
    }

    public class VoucherInfo
    {
        public string CardNumber { get; set; }
        public string Name { get; set; }
        public string MainTable { get; set; }
        public string MainKey { get; set; }
        public string CodeKey { get; set; }
        public string SubTable { get; set; }
        public string SubKey { get; set; }
        public string MainFilter { get; set; }
        public string AuditField { get; set; }
        public string DateField { get; set; }
        public TraderType TraderType { get; set; }
        public string TraderField { get; set; }
        public string RowNumField { get; set; }

        public const string GC_ROUTE_CODE = "cGCRouteCode";
        public const string GC_SOURCE_ID = "GCSourceId";
        public const string GC_SOURCE_IDS = "GCSourceIds";
        public const string GC_UP_CARDNUM = "GCupCardNum";
        public const string GC_UP_ID = "GCUpId";
        public const string GC_UP_IDS = "GCUpIds";
        public const string GC_AUTO_TASK_END = "bGCAutoTaskEnd";  //集团整理任务虚拟单据标记场合，对应的任务是否结束
    }
}
