/*
 * Ranks customers by their summed sales order amounts in Org_SO_SOdata for the month, quarter or
 * year of the login's current date, limited to organisations listed in GC_AccountRegister. GetData
 * asks GetTotalDataCount for the number of customers so it can cap the list at ten, then loads the
 * ranked rows. It divides each amount by the period total from GetTotalAmount to fill a share
 * column. Both helper queries use GetSqlWhere, so the shares and the other-customers row are
 * measured against the same filtered total. The result is kept in the dt field, which GetData also
 * returns after a caught error.
 */
using System;
using System.Data;
using U8Login;
using UFIDA.U8.UAP.Services.ReportResource;

namespace UFIDA.U8.Portal.GarmeTor.DataService.GetData
{
    public class RptCustomerOrderRankDataPicker : IGetData
    {

        /// <summary>
        /// Supplies the connection string and the CurDate that drive every query.
        /// </summary>
        private clsLogin clsLogin;
        /// <summary>
        /// Holds the last table that was built. GetData returns it, including when an exception is
        /// caught before it is replaced.
        /// </summary>
        DataTable dt = new DataTable();

        public RptCustomerOrderRankDataPicker(clsLogin clsLogin)
        {
            this.clsLogin = clsLogin;
        }

        public DataTable GetData()
        {
            return GetData(DateDimension.Month);
        }


        public DataTable GetData(DateDimension datedimension)
        {
            try
            {
                // Caps TOP at the number of customers: 4 customers give TOP 4, and 25 give TOP 10.
                int count = GetTotalDataCount(datedimension);
                // ROW_NUMBER gives the rank in the order of the amounts. The temp table is then
                // selected in rank order so that the rank can be cast to text.
                string sql = string.Format(
                                     @"SELECT TOP {0}
                                                ROW_NUMBER() OVER (ORDER BY SUM(iSum) DESC) AS 排名 ,
                                                cCusName AS 客户,
                                                SUM(iSum) AS 订单金额
                                        INTO #temp
                                        FROM    Org_SO_SOdata
                                        {1}
                                        GROUP BY cCusName
                                        ORDER BY SUM(iSum) DESC
                                        SELECT  CAST(排名 AS VARCHAR(5)) AS 排名 ,
                                                客户 ,
                                                CAST(订单金额 AS FLOAT) AS 订单金额
                                        FROM    #temp
                                        ORDER BY CAST(排名 AS INT)", count < 10 ? count : 10, GetSqlWhere(datedimension));

                dt = DbHelper.FillDataTable(clsLogin.UFDataConnstringForNet, sql);
                dt.Columns.Add("占比", typeof(string));

                double otherShare = 0;
                double monthsum = GetTotalAmount(datedimension);

                double topsum = 0;
                // Clone copies the columns, including the new share column, but no rows; the rows
                // are rebuilt below.
                DataTable tempDt = dt.Clone();
                for (int j = 0; j < dt.Rows.Count; j++)
                {
                    // An empty row is added before each customer row, so the output alternates a
                    // blank line and a ranked line.
                    DataRow row = dt.NewRow();
                    DataRow _row = dt.Rows[j];
                    // Rows whose amount is NULL are skipped and take no share.
                    if (!string.IsNullOrEmpty(_row["订单金额"].ToString()))
                    {
                        double amount = double.Parse(_row["订单金额"].ToString());
                        // A customer with 400 of a 1000 total gets 40.00%.
                        _row["占比"] = (amount / monthsum * 100).ToString("0.00") + "%";

                        // otherShare is what is left of 100% after the listed shares. For example, with a
                        // total of 1000 and rows of 400 and 100, otherShare = 0.5 and "other" shows 50.00%.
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
                otherRow["客户"] = "其他客户";
                // With a total of 1000 and listed rows of 400 and 100, the other customers' amount
                // is 500.
                otherRow["订单金额"] = monthsum - topsum;
                otherRow["占比"] = (otherShare * 100).ToString("0.00") + "%";
              
                // The columns are renamed only after all values are set, because the code above
                // addresses them by their first names.
                dt.Columns["订单金额"].ColumnName = "订单金额(元)";
                dt.Columns["占比"].ColumnName = "占比%";

                // The extra blank row separates the ranked list from the other-customers row at
                // the end.
                dt.Rows.Add(blankRow);
                dt.Rows.Add(otherRow);
            }
            catch( Exception ex)
            {
                Logger logger = Logger.GetLogger("UFIDA.U8.Portal.GarmeTor.MainFormDesign");
                logger.Error(ex);
            }
            return dt;
        }




        /// <summary>
        /// Counts the distinct customer names under the same filter as the ranking; a null result
        /// leaves the count at 0.
        /// </summary>
        private int GetTotalDataCount(DateDimension datedimension)
        {
            int result = 0;
            string sql = string.Format(@"SELECT COUNT(*) FROM
                                        (SELECT cCusName FROM Org_SO_SOdata {0} GROUP BY cCusName ) t", GetSqlWhere(datedimension));
            object obj = DbHelper.ExecuteScalar(clsLogin.UFDataConnstringForNet, sql);

            if (obj != null)
                result = int.Parse(obj.ToString());
            return result;
        }


        /// <summary>
        /// SUM over no matching rows returns NULL, which arrives as DBNull with empty text, so the
        /// total becomes 0.
        /// </summary>
        private double GetTotalAmount(DateDimension datedimension)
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
        /// every period. For a current date in month 3, Month keeps month 3 of the same year,
        /// Quarter keeps quarter 1 of that year, and Year keeps the whole year.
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
    }
}
