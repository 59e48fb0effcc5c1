/*
 * Ranks products, grouped by cInvCode and cInvName, by their summed sales order amounts in
 * Org_SO_SOdata for the month, quarter or year of the login's current date, limited to
 * organisations in GC_AccountRegister. GetData caps the list at ten using GetTotalDataCount and
 * loads the ranked rows. It uses the period total from GetTotalAmount for each row's share and for
 * a closing other-products row. Every query uses the clause from GetSqlWhere, so the listed rows
 * and the total cover the same data. Errors are logged, and GetData returns whatever the dt field
 * holds at that point.
 */
using System;
using System.Data;
using U8Login;
using UFIDA.U8.UAP.Services.ReportResource;
using System.Data.SqlClient;
namespace UFIDA.U8.Portal.GarmeTor.DataService
{
    public class RptSaleRankDataPicker : IGetData
    {
        private clsLogin clsLogin;

        /// <summary>
        /// 分组获取数据
        /// </summary>
        /// <param name="datedimension">年月季</param>
        /// <returns></returns>
        public DataTable GetData(DateDimension datedimension)
        {
            #region 生成销售分类数据
            try
            {
                // Counts distinct product codes: 3 codes give TOP 3, and 40 give TOP 10.
                int count = GetTotalDataCount(datedimension);
                string sql = string.Format(
                                     @"SELECT TOP {0}
                                               ROW_NUMBER() OVER (ORDER BY SUM(iSum) DESC) AS 排名 ,
                                               cInvCode AS 商品编码 ,
                                               cInvName AS 商品名称 ,
                                               SUM(iSum) AS 订单金额
                                        INTO #temp
                                        FROM    Org_SO_SOdata
                                        {1}
                                        GROUP BY cInvCode ,
                                                cInvName
                                        ORDER BY SUM(iSum) DESC
                                        SELECT  CAST(排名 AS VARCHAR(5)) AS 排名 ,
                                                商品编码 ,
                                                商品名称 ,
                                                CAST(订单金额 AS FLOAT) AS 订单金额
                                        FROM    #temp
                                        ORDER BY CAST(排名 AS INT)", count < 10 ? count : 10, GetSqlWhere(datedimension));

                dt = DbHelper.FillDataTable(clsLogin.UFDataConnstringForNet, sql);
                dt.Columns.Add("占比", typeof(string));

                double otherShare = 0;
                double monthsum = GetTotalAmount(datedimension);

                double topsum = 0;
                // Clone carries the columns, including the share column, but no rows.
                DataTable tempDt = dt.Clone();
                for (int j = 0; j < dt.Rows.Count; j++)
                {
                    // Each product row is preceded by an empty row from this NewRow, so the table
                    // alternates blank and ranked lines.
                    DataRow row = dt.NewRow();
                    DataRow _row = dt.Rows[j];
                    // Rows with a NULL amount are skipped and reduce neither the share nor topsum.
                    if (!string.IsNullOrEmpty(_row["订单金额"].ToString()))
                    {
                        double amount = double.Parse(_row["订单金额"].ToString());
                        // A product with 250 of a 1000 total shows 25.00%.
                        _row["占比"] = (amount/monthsum*100).ToString("0.00") + "%";

                        // otherShare starts at 1 minus the first share and drops by each later
                        // share. With a total of 1000 and rows of 500 and 250, it ends at 0.25, so
                        // the other row shows 250 and 25.00%.
                        if (tempDt.Rows.Count == 0)
                            otherShare = 1 - amount / monthsum;
                        else
                            otherShare = otherShare - amount / monthsum;

                        topsum += double.Parse(_row["订单金额"].ToString());
                        _row["订单金额"] = double.Parse(_row["订单金额"].ToString()).ToString("0.00");
                        tempDt.Rows.Add(row.ItemArray);
                        tempDt.Rows.Add(_row.ItemArray);
                    }
                }
                dt = tempDt;
                DataRow blankRow = dt.NewRow();
               
                DataRow otherRow = dt.NewRow();

                otherRow["商品名称"] = "其他商品";
                // Here "other" is the total times the remaining share (otherShare), so it matches the total
                // minus the listed rows only up to rounding. If no rows were listed, otherShare stays 0 and
                // this shows 0.
                otherRow["订单金额"] =monthsum*otherShare;
                otherRow["占比"] = (otherShare * 100).ToString("0.00") + "%";

                // The columns are renamed after the values are set, because the loop addresses
                // them by their first names.
                dt.Columns["订单金额"].ColumnName = "订单金额(元)";
                dt.Columns["占比"].ColumnName = "占比%";

                // The closing blank row separates the list from the other-products row.
                dt.Rows.Add(blankRow);
                dt.Rows.Add(otherRow);
            }
            catch(Exception ex)
            {
                Logger logger = Logger.GetLogger("UFIDA.U8.Portal.GarmeTor.MainFormDesign");
                logger.Error(ex);
             }

            return dt;
            #endregion
        }

        /// <summary>
        /// Counts the distinct cInvCode values under the same clause; a null result leaves the
        /// count at 0.
        /// </summary>
        private int GetTotalDataCount(DateDimension datedimension)
        {
            int result = 0;
            string sql = string.Format(@"SELECT COUNT(*) FROM
                                        (SELECT cInvCode FROM Org_SO_SOdata {0} GROUP BY cInvCode ) t", GetSqlWhere(datedimension));
            object obj = DbHelper.ExecuteScalar(clsLogin.UFDataConnstringForNet, sql);

            if (obj != null)
                result = int.Parse(obj.ToString());
            return result;
        }

        /// <summary>
        /// Internal, so other classes in the assembly can read the same filtered total; a NULL sum
        /// becomes 0.
        /// </summary>
        internal double GetTotalAmount(DateDimension datedimension)
        {
            double result = 0.00;
            string sql = string.Format(@"SELECT SUM(isum) FROM    Org_SO_SOdata {0}", GetSqlWhere(datedimension));
            object obj = DbHelper.ExecuteScalar(clsLogin.UFDataConnstringForNet, sql);

            if (obj != null &&!string.IsNullOrEmpty(obj.ToString()))
                result = Double.Parse(obj.ToString());
            else
                result = 0.00;
            return result;
        }

        /// <summary>
        /// Builds the period clause from clsLogin.CurDate and appends the organisation filter for
        /// every period. For a current date in month 8, Quarter keeps quarter 3 of the same year.
        /// </summary>
        private string GetSqlWhere(DateDimension datedimension)
        {
            string month = clsLogin.CurDate.Month.ToString();
            string year = clsLogin.CurDate.Year.ToString();
            string result = "";
            switch (datedimension)
            {
                case DateDimension.Month:
                    result = string.Format(@"WHERE MONTH(fdtmDate) = {0} ", month) + string.Format(@" AND YEAR(fdtmDate) = {0}", year);
                    break;
                case DateDimension.Quarter:
                    result = string.Format(@"WHERE DATEPART(qq,fdtmDate) = DATEPART(qq, '{0:yyyyMMdd}') ", clsLogin.CurDate) + string.Format(@" AND YEAR(fdtmDate) = {0}", year);
                    break;
                case DateDimension.Year:
                    result = string.Format(@"WHERE YEAR(fdtmDate) = {0}", year);
                    break;
            }
            result = result + GetAccString();
            return result;
        }
        private string GetAccString()
        {
            return "AND cOrgCode in (select account FROM GC_AccountRegister)"; 
        }

        /// <summary>
        /// Built by GetData and returned by it. It keeps the previous result until a new query
        /// replaces it.
        /// </summary>
        DataTable dt = new DataTable();

        /// <summary>
        /// clsLogin gives the CurDate for the clauses and the connection string for every query.
        /// </summary>
        public RptSaleRankDataPicker(clsLogin clsLogin)
        {
            this.clsLogin = clsLogin;
        }

        public DataTable GetData()
        {
           return GetData(DateDimension.Month);
        }
    }

}
