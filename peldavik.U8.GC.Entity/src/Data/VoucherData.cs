/*
 * Reads document definitions and document data from the business database. GetVoucherInfo loads a
 * document type's table and key names from the vouchers table and completes them with Confirm. The
 * other methods take that VoucherInfo and build their SQL from its names. GetGCVoucherId finds the
 * document produced on a route from a given source row. The two GetVoucherData overloads load one
 * document's header and body, either as Dapper dictionaries or as ADO recordset XML.
 */
using ADODB;
using Dapper;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using UFIDA.U8.UAP.GcRegister;
using System;
using System.Runtime.InteropServices;
using MSXML2;
using Connection = ADODB.Connection;

namespace peldavik.U8.GC.Entity.Data
{
    /// <summary>
    /// 单据业务类
    /// </summary>
    public class VoucherData
    {


        #region 查询接口



        /// <summary>
        /// 获取单据信息，通过单据缩写
        /// </summary>
        /// <param name="cardNumber"></param>
        /// <param name="dbConnStr"></param>
        /// <returns></returns>
        public static VoucherInfo GetVoucherInfo(string cardNumber, string dbConnStr = null)
        {
            // An empty card number returns null without touching the cache.
            if (string.IsNullOrEmpty(cardNumber)) return null;
            var cacheKey = $"VoucherInfo_{cardNumber}";
            VoucherInfo voucher = null;
            // The cache is keyed by card number only, so the first database read for a type
            // supplies its definition to later calls, whatever dbConnStr they pass.
            if (Context.Cache.ContainsKey(cacheKey))
                voucher = Context.Cache[cacheKey] as VoucherInfo;
            if (voucher == null)
            {
                using (var conn = string.IsNullOrEmpty(dbConnStr) ? Context.GetCurrentDataConn() : new SqlConnection(dbConnStr))
                {
                    conn.Open();
                    // Aliases map the columns onto VoucherInfo properties by name; SubKey is
                    // selected as null so that Confirm supplies it.
                    var sql = @"select CardNumber,ccardname Name,
                        BTQName MainTable,BWQName SubTable,
                        ReceiptNOFieldName CodeKey,VchTblPrimarykeyNames MainKey,
                        null SubKey,cDefWhere MainFilter
                        from vouchers with(nolock) where CardNumber = @CardNumber";

                    var result = conn.Query<VoucherInfo>(sql, new { CardNumber = cardNumber });
                    voucher = result.FirstOrDefault();
                    // Only definitions that were found are cached, so an unknown card number is
                    // queried again on every call.
                    if (voucher != null)
                    {
                        voucher = voucher.Confirm();
                        Context.Cache[cacheKey] = voucher;
                    }
                }
            }
            return voucher;
        }

        /// <summary>
        /// 获取单据编号，通过协同任务号和流转线路
        /// </summary>
        /// <param name="voucher"></param>
        /// <param name="routeCode"></param>
        /// <param name="sourceId"></param>
        /// <param name="dbConnStr"></param>
        /// <returns></returns>
        public static string GetGCVoucherId(VoucherInfo voucher, string routeCode, long sourceId, string dbConnStr = null)
        {
            try
            {
                using (var conn = string.IsNullOrEmpty(dbConnStr) ? Context.GetCurrentDataConn() : new SqlConnection(dbConnStr))
                {
                    conn.Open();
                    // Table and key names come from VoucherInfo, and only routeCode and sourceId
                    // are parameters. The WHERE condition on m discards body rows that have no
                    // header, so the left join acts as an inner join. The result is the main key
                    // of the first body row whose GCUpId equals sourceId under a header with that
                    // route code, or null.
                    var sql = $"select s.{voucher.MainKey} from {voucher.SubTable} s  with(nolock) " +
                                  $"left join {voucher.MainTable} m  with(nolock)  " +
                                  $"on s.{voucher.MainKey} = m.{voucher.MainKey} " +
                                  $"where m.cGCRouteCode = @routeCode and s.GCUpId = @sourceId";
                    var result = conn.Query<string>(sql, new { routeCode, sourceId });
                    return result.FirstOrDefault();
                }

            }
            catch (Exception ex)
            {
                // An error is logged and thrown on, so that it is not taken for "no match".
                Logger.Write("获取协同单据编号失败。", voucher, ex);
                throw;
            }
        }

        /// <summary>
        /// 获取单据信息,包括表头和表体行
        /// </summary>
        /// <param name="voucher"></param>
        /// <param name="voucherId"></param>
        /// <param name="withBody"></param>
        /// <param name="dbConnStr"></param>
        /// <returns></returns>
        public static Voucher GetVoucherData(VoucherInfo voucher, long voucherId, bool withBody = false, string dbConnStr = null)
        {
            Voucher result = null;
            using (var conn = string.IsNullOrEmpty(dbConnStr) ? Context.GetCurrentDataConn() : new SqlConnection(dbConnStr))
            {
                conn.Open();
                // MainFilter, when present, is added with AND to the header query only; the body
                // query below does not use it.
                var sql = $"select * from {voucher.MainTable} with(nolock) where {voucher.MainKey} = @VoucherId" + (string.IsNullOrEmpty(voucher.MainFilter) ? "" : $" and {voucher.MainFilter}");
                //表头
                var main = (IDictionary<string, object>)conn.Query(sql, new { VoucherId = voucherId }).SingleOrDefault();
                if (main != null)
                {
                    // CodeKey must name a header column that holds text, because its value is cast
                    // to string.
                    result = new Voucher
                    {
                        CardNumber = voucher.CardNumber,
                        VoucherId = voucherId,
                        VoucherCode = (string)main[voucher.CodeKey],
                        Header = main
                    };
                    //表体
                    if (withBody)
                    {
                        // Body rows are loaded only when withBody is set; otherwise Rows is left
                        // unset.
                        sql = $"select * from {voucher.SubTable} with(nolock) where {voucher.MainKey} = @VoucherId";
                        var body = (IEnumerable<IDictionary<string, object>>)conn.Query(sql, new { VoucherId = voucherId });
                        result.Rows = body;
                    }
                }
            }
            return result;
        }


#endregion


        /// <summary>
        /// Returns a two-item list, header XML first and body XML second, and each item is null
        /// when its query finds no rows. On any exception it logs and returns null. voucherId is
        /// written into the SQL text as a number.
        /// </summary>
        public static IEnumerable<string> GetVoucherData(VoucherInfo voucher, long voucherId, string dbConnStr)
        {
            Connection conn = null;
            ADODB.Recordset rs = null;
            try
            {
                System.Collections.Generic.List<string> data = new List<string>();
                conn = new Connection();
                conn.Open(dbConnStr);
                rs = new ADODB.Recordset();
                // The same recordset is reused: it is closed after the header query and opened
                // again for the body.
                rs.Open($"select * from {voucher.MainTable} where {voucher.MainKey} = {voucherId}", conn, CursorTypeEnum.adOpenKeyset, LockTypeEnum.adLockOptimistic, -1);
                string headXml = null;
                if (!rs.EOF)
                {
                    var d = new DOMDocument();
                    // Save writes the recordset into the DOM document in ADO's XML persistence
                    // format, and the xml text is kept before the COM object is released.
                    rs.Save(d, PersistFormatEnum.adPersistXML);
                    headXml = d.xml;
                    if (Marshal.IsComObject(d)) Marshal.ReleaseComObject(d);
                }
                rs.Close();
                rs.Open($"select * from {voucher.SubTable} where {voucher.MainKey} = {voucherId}", conn, CursorTypeEnum.adOpenKeyset, LockTypeEnum.adLockOptimistic, -1);
                string bodyXml = null;
                if (!rs.EOF)
                {
                    var d = new DOMDocument();
                    rs.Save(d, PersistFormatEnum.adPersistXML);
                    bodyXml = d.xml;
                    if (Marshal.IsComObject(d)) Marshal.ReleaseComObject(d);
                }
                rs.Close();
                data.Add(headXml);
                data.Add(bodyXml);
                conn.Close();
                return data;
            }
            catch(Exception ex)
            {
                Logger.Write("获取单据数据失败。", voucher, ex);
                return null;
            }
            finally
            {
                // State 1 is adStateOpen. The try block already closes the connection on success,
                // so this close only acts when an exception cut the work short.
                if (conn != null && conn.State == 1)
                    conn.Close();
                // Releasing the recordset also closes it when an Open or Save threw.
                if (rs != null && Marshal.IsComObject(rs)) Marshal.ReleaseComObject(rs);
                if (conn != null && Marshal.IsComObject(conn)) Marshal.ReleaseComObject(conn);
            }
        }

    }
}
