/*
 * Returns four period totals for the portal: the number of sales orders and purchase orders, and
 * the summed isum of each, from Org_SO_SOdata and Org_PO_PoData. Each method builds one scalar
 * query using the month, quarter or year clause from GetSqlWhere. That clause follows the CurDate
 * of the clsLogin given to the constructor, while the query runs on the connection string of the
 * clsLogin passed to the call.
 */
using System;
using System.Data.SqlClient;
using U8Login;

namespace UFIDA.U8.Portal.GarmeTor.DataService
{
    public class GetSaledata : IGetSaledata
    {
        private clsLogin clsLogin;
        /// <summary>
        /// An order is a distinct pair of cOrgCode and csocode, so the same order code in two
        /// organisations counts twice.
        /// </summary>
        public double GetSoDataCount(clsLogin clsLogin, DateDimension dd)
        {
            double result = 0.00;
            string wheresql = GetSqlWhere(dd);
            string sql = string.Format(@"SELECT COUNT(1) FROM (SELECT DISTINCT cOrgCode,csocode FROM Org_SO_SOdata {0} )t", wheresql);
            string countText = DbHelper.ExecuteScalar(clsLogin.UFDataConnstringForNet, sql).ToString();
            if (countText != null&&!string.IsNullOrEmpty(countText))
                result = Double.Parse(DbHelper.ExecuteScalar(clsLogin.UFDataConnstringForNet, sql).ToString());
            else
                result = 0.00;
            return result;
        }

        /// <summary>
        /// When no rows match, SUM returns NULL, which arrives as DBNull with empty text and
        /// becomes 0.
        /// </summary>
        public double GetSoDataMoney(clsLogin clsLogin, DateDimension dd)
        {
            double result = 0.00;
            string wheresql = GetSqlWhere(dd);
            string sql = string.Format(@"SELECT sum(isum) FROM Org_SO_SOdata {0}", wheresql);
            object obj = DbHelper.ExecuteScalar(clsLogin.UFDataConnstringForNet, sql);

            if (obj != null &&!string.IsNullOrEmpty(obj.ToString()))
                result = Double.Parse(obj.ToString());
            else
                result = 0.00;
            return result;
        }

        public double GetPoDataCount(clsLogin clsLogin, DateDimension dd)
        {
            double result = 0.00;
            string wheresql = GetSqlWhere(dd);
            // Purchase orders are counted as distinct pairs of cOrgCode and cPOID.
            string sql = string.Format(@"SELECT COUNT(1) FROM (SELECT DISTINCT cOrgCode,cPOID FROM Org_PO_PoData {0})t ", wheresql);
            object obj = DbHelper.ExecuteScalar(clsLogin.UFDataConnstringForNet, sql);

            if (obj != null &&!string.IsNullOrEmpty(obj.ToString()))
                result = Double.Parse(obj.ToString());
            else
                result = 0;
            return result;
        }

        public double GetPoDataMoney(clsLogin clsLogin, DateDimension dd)
        {
            double result = 0.00;
            string wheresql = GetSqlWhere(dd);
            // ISNULL makes the query itself return 0 when no rows match.
            string sql = string.Format(@"SELECT ISNULL(sum(isum),0) FROM Org_PO_PoData {0}", wheresql);
            object obj = DbHelper.ExecuteScalar(clsLogin.UFDataConnstringForNet, sql);

            if (obj != null &&!string.IsNullOrEmpty(obj.ToString()))
                result = Double.Parse(obj.ToString());
            else
                result = 0.00;
            return result;
        }

        public GetSaledata(clsLogin clsLogin)
        {
            this.clsLogin = clsLogin;
        }


        /// <summary>
        /// Unlike the ranking pickers, this adds no organisation filter. For a current date in
        /// month 5, Month keeps month 5 of the current year and Quarter keeps quarter 2 of that
        /// year.
        /// </summary>
        private string GetSqlWhere(DateDimension dd)
        {
            string month = clsLogin.CurDate.Month.ToString();
            string year = clsLogin.CurDate.Year.ToString();
            string result = "";
            switch (dd)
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
            return result;
        }
    }
}
