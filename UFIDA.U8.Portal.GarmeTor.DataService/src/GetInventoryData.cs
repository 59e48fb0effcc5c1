/*
 * Supplies inventory and fund figures for the portal as doubles. The inventory methods run single
 * scalar queries over Org_StocksAmount and turn a missing or NULL result into 0. The fund methods
 * load the daily capital table from GetdailyCapitalData, sum its me_f column for one account code
 * and cache each result in a field. GetFundBalances only adds those cached fields, so GetFundCash
 * and GetFundDeposit must run first, or it reports 0 for any part not yet fetched. The queries use
 * the clsLogin passed to each method, while GetSqlWhere reads the one given to the constructor.
 */
using System;
using System.Data;
using System.Linq;
using U8Login;
using UFIDA.U8.UAP.Services.ReportResource;

namespace UFIDA.U8.Portal.GarmeTor.DataService
{
    public class GetInventoryData : IGetInventoryData
    {
        /// <summary>
        /// Set by GetFundCash and GetFundDeposit and summed by GetFundBalances. Each starts at 0
        /// and goes back to 0 when its fetch fails.
        /// </summary>
        double fundCash = 0.00;
        double fundDeposit = 0.00;
        clsLogin clsLogin;
        /// <summary>
        /// Counts the distinct cInvCode values in Org_StocksAmount and returns the count as a
        /// double.
        /// </summary>
        public double GetInventoryCount(clsLogin clsLogin, DateDimension dd)
        {
            double result = 0.00;
            string wheresql = GetSqlWhere(dd,false);
            string sql = string.Format(@"SELECT count (1)  FROM (SELECT DISTINCT(cInvCode) FROM Org_StocksAmount)t", wheresql);
            object obj = DbHelper.ExecuteScalar(clsLogin.UFDataConnstringForNet, sql);

            if (obj != null &&!string.IsNullOrEmpty(obj.ToString()))
                result = Double.Parse(obj.ToString());
            else
                result = 0.00;
            return result;
        }

        /// <summary>
        /// Sums iAtty over Org_StocksAmount; no rows gives NULL, which becomes 0.
        /// </summary>
        public double GetInventoryCost(clsLogin clsLogin, DateDimension dd)
        {
            double result = 0.00;
            string wheresql = GetSqlWhere(dd, false);
            string sql = string.Format(@"SELECT SUM(iAtty) FROM Org_StocksAmount ", wheresql);
            object obj = DbHelper.ExecuteScalar(clsLogin.UFDataConnstringForNet, sql);

            if (obj != null && !string.IsNullOrEmpty(obj.ToString()))
                result = Double.Parse(obj.ToString());
            else
                result = 0.00;
            return result;
        }

        /// <summary>
        /// Makes no query: with a cash of 300 and a deposit of 200 cached earlier, it returns 500.
        /// </summary>
        public double GetFundBalances(clsLogin clsLogin, DateDimension dd)
        {
            return fundCash + fundDeposit;
        }

        public double GetFundCash(clsLogin clsLogin, DateDimension dd)
        {
            // Any failure, such as a connection or parse error, is logged and reported as 0, and
            // the cached field is set to 0 as well.
            try
            {
                // Each call builds its own GetdailyCapitalData and reloads the table, so cash and
                // deposit are fetched separately.
                GetdailyCapitalData TSController = new GetdailyCapitalData(clsLogin);
                DataTable dt = TSController.GetDataForMainPortal(clsLogin.UFDataConnstringForNet, clsLogin.cIYear, clsLogin.cServer.ToString());
                // This local hides the field of the same name; the next line stores it in the
                // field.
                double fundCash = GetCashAmount(dt);
                this.fundCash = fundCash;
                return fundCash;
            }
            catch (Exception ex)
            {
                Logger.GetLogger("UFIDA.U8.Portal.GarmeTor.MainFormDesign").Error(ex);
                this.fundCash = 0;
                return 0;
            }
        }
        private double GetCashAmount(DataTable dt)
        {
            double fundCash = 0.00;
            DataRow[] dr1 = dt.Select("ccode='1001'");
            foreach (DataRow dr in dr1)
            {
                fundCash += Convert.ToDouble(dr["me_f"]);
            }
            return fundCash;
        }
        public double GetFundDeposit(clsLogin clsLogin, DateDimension dd)
        {
            try
            {
                GetdailyCapitalData TSController = new GetdailyCapitalData(clsLogin);
                DataTable dt = TSController.GetDataForMainPortal(clsLogin.UFDataConnstringForNet, clsLogin.cIYear, clsLogin.cServer.ToString());
                double fundDeposit = GetDepositAmount(dt);
                this.fundDeposit = fundDeposit;
                return fundDeposit;
            }
            catch (Exception ex)
            {
                Logger.GetLogger("UFIDA.U8.Portal.GarmeTor.MainFormDesign").Error(ex);
                this.fundDeposit = 0;
                return 0;
            }
        }
        /// <summary>
        /// Unlike GetCashAmount this is public, so it can be called with any table that has ccode
        /// and me_f columns.
        /// </summary>
        public double GetDepositAmount(DataTable dt)
        {
            double fundDeposit = 0.00;
            // Account code 1002 sums the me_f column, the same way as GetCashAmount does.
            DataRow[] dr1 = dt.Select("ccode='1002'");
            foreach (DataRow dr in dr1)
            {
                fundDeposit += Convert.ToDouble(dr["me_f"]);
            }
            return fundDeposit;
        }
        /// <summary>
        /// With and set to true, every WHERE in the clause becomes And so the clause can follow an
        /// existing condition: WHERE YEAR(fdtmDate) = y turns into And YEAR(fdtmDate) = y.
        /// </summary>
        private string GetSqlWhere(DateDimension dd, bool and=false)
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
                    // CurDate is put inside quotes as yyyyMMdd text, which SQL Server reads as a
                    // date whatever its language setting.
                    result = string.Format(@"WHERE DATEPART(qq,fdtmDate) = DATEPART(qq, '{0:yyyyMMdd}') ", clsLogin.CurDate) + string.Format(@" AND YEAR(fdtmDate) = {0}", year);
                    break;
                case DateDimension.Year:
                    result = string.Format(@"WHERE YEAR(fdtmDate) = {0}", year);
                    break;
            }
            if (and)
                result = result.Replace("WHERE", "And");
            return result;
        }

        /// <summary>
        /// GetSqlWhere reads CurDate from the clsLogin stored here.
        /// </summary>
        public GetInventoryData(clsLogin clsLogin)
        {
            this.clsLogin = clsLogin;
        }
    }
}
