/*
 * Builds a yearly sales ledger that compares invoiced and dispatched amounts per month, querying
 * through the login's connection string. GetData runs one full-join query over all months and
 * caches the table in dt, which GetMaxData reuses. The list overload instead runs two scalar
 * queries for each of the twelve months ending at the login's current date. Through IGetData, the
 * date-dimension overload throws.
 */
using System;
using System.Collections.Generic;
using System.Data;
using U8Login;

namespace UFIDA.U8.Portal.GarmeTor.DataService
{
    /// <summary>
    /// 年度销售台账
    /// </summary>
    public class SalesIncomeGetData : IGetData
    {
        /// <summary>
        /// Supplies the current business date and the connection string for every query.
        /// </summary>
        private clsLogin clsLogin;

        /// <summary>
        /// Cache for the all-months table; once filled it is returned unchanged for the life of the
        /// instance.
        /// </summary>
        private DataTable dt = null;

        public SalesIncomeGetData(clsLogin clsLogin)
        {
            this.clsLogin = clsLogin;
        }

        public DataTable GetData()
        {

            if (dt != null) return dt;
            // CONVERT style 120 cut to seven characters gives a yyyy-mm key; the full join keeps
            // months with only invoices or only dispatches, and ISNULL fills the missing month and
            // amount.
            string sql = @"SELECT ISNULL(t1.日期,t2.日期) as 日期,
                                ISNULL(t1.开票金额,0) as 开票金额,
                                ISNULL(t2.发货金额,0) as 发货金额 FROM 
                            (SELECT  CONVERT(VARCHAR(7), fdtmDate, 120) AS 日期 ,
                                    SUM(iSum) AS 开票金额
                            FROM    Org_SaleBillVouchData
                            GROUP BY CONVERT(VARCHAR(7), fdtmDate, 120)) t1
                            FULL JOIN 
                            (SELECT  CONVERT(VARCHAR(7), fdtmDate, 120) AS 日期 ,
                                    SUM(iSum) AS 发货金额
                            FROM    Org_DispatchListData
                            GROUP BY CONVERT(VARCHAR(7), fdtmDate, 120)) t2
                            ON t1.日期 = t2.日期";

            dt = DbHelper.FillDataTable(clsLogin.UFDataConnstringForNet, sql);
            return dt;

            
        }

        public System.Collections.IList GetData(DateDimension datedimension)
        {
            DateTime nowdate = clsLogin.CurDate;
            //返回最近一年的12个月数据
            List<DateTime> dts = new List<DateTime>();
            List<RowData> rows = new List<RowData>();
            // Counts down from 11 so rows run oldest first and end with the current date's month,
            // at two queries per month.
            for (int i = 11; i >= 0; i--)
            {
                DateTime month = nowdate.AddMonths(-i);
                double billingAmount = GetBillingsByMonth(month);
                double goodsAmount = GetGoodsByMonth(month);
                // Billing comes before goods here; the month text follows the current culture's
                // year-month pattern.
                RowData row = new RowData(month.ToString("y"), billingAmount, goodsAmount);
                rows.Add(row);
            }

            return rows;
        }

        private class RowData
        {
            public RowData(string date, double BillingAmount, double GoodsAmount)
            {
                this.dateString = date;
                this.发货金额 = GoodsAmount;
                this.开票金额 = BillingAmount;
            }
            public string dateString { get; set; }
            public double 发货金额 { get; set; }
            public double 开票金额 { get; set; }

        }

        //获取一个月的发货额
        private double GetGoodsByMonth(DateTime dt)
        {
            int year = dt.Year;
            int month = dt.Month;
            // The GROUP BY returns no row for a month without dispatches, leaving the scalar
            // empty.
            string sql = string.Format(@"SELECT SUM(isum) FROM Org_DispatchListData 
                                         WHERE MONTH(fdtmDate) = {1} AND YEAR(fdtmDate) = {0}
                                         GROUP BY CONVERT(VARCHAR(7), fdtmDate, 120)", year, month);
            object count = DbHelper.ExecuteScalar(clsLogin.UFDataConnstringForNet, sql);
            // Null or empty text, as from DBNull, becomes 0; anything else is parsed with the
            // current culture.
            if (count != null && !string.IsNullOrEmpty(count.ToString()))
            {
                return double.Parse(count.ToString());
            }
            else
            {
                return 0;
            }
        }

        //获取一个月的开票额
        private double GetBillingsByMonth(DateTime dt)
        {
            int year = dt.Year;
            int month = dt.Month;
            // Same as the dispatch query but over invoice data, so an empty month also ends at 0.
            string sql = string.Format(@"SELECT SUM(isum) FROM Org_SaleBillVouchData 
                                         WHERE MONTH(fdtmDate) = {1} AND YEAR(fdtmDate) = {0}
                                         GROUP BY CONVERT(VARCHAR(7), fdtmDate, 120)", year, month);
            object count = DbHelper.ExecuteScalar(clsLogin.UFDataConnstringForNet, sql);
            if (count != null && !string.IsNullOrEmpty(count.ToString()))
            {
                return double.Parse(count.ToString());
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// 获取数据中开票金额和发货金额的最大值
        /// </summary>
        /// <returns></returns>
        public float GetMaxData()
        {
            float income = 0;
            float goods = 0;
            if (dt == null)
            {
                dt = this.GetData();
            }
            //最大开票金额
            string income_str = dt.Compute("Max(开票金额)", "").ToString();
            string goods_str = dt.Compute("Max(发货金额)", "").ToString();
            // Max over a table with no rows yields empty text, which leaves that maximum at 0.
            if (!string.IsNullOrEmpty(income_str))
            {
                income = float.Parse(dt.Compute("Max(开票金额)", "").ToString());
            }
            if (!string.IsNullOrEmpty(goods_str))
            {
                goods = float.Parse(dt.Compute("Max(发货金额)", "").ToString());
            }
            // The larger of the two maxima; 0 when the table is empty.
            return income > goods ? income : goods;
        }

        /// <summary>
        /// Callers going through IGetData with a date dimension always get NotSupportedException;
        /// the list overload needs the class type.
        /// </summary>
        System.Data.DataTable IGetData.GetData(DateDimension datedimension)
        {
            throw new NotSupportedException();
        }
    }
}
