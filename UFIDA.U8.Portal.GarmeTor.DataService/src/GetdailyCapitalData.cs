/*
 * Reads daily capital rows for the logged-in year, taking each organization's rows from its latest
 * date in that year. The organization name comes from the register table. Both GetData overloads
 * go through GetDataForMainPortal, using the login's connection string, year and server.
 */
using System.Collections;
using System.Data;
using U8Login;

namespace UFIDA.U8.Portal.GarmeTor.DataService
{
    /// <summary>
    /// 资金日报：各组织上传的资金科目日数据（Org_DailyCapital），每个组织取该年度最近一天的行。
    /// 列为 ccode、ccode_name、cOrgCode、cOrgName（GC_AccountRegister 的组织名称，未登记时为账套号）、
    /// mb_f（昨日余额）、md（今日收入）、mc（今日支出）、me_f（今日余额）。
    /// </summary>
    public class GetdailyCapitalData : IGetData
    {
        private clsLogin clsLogin;

        public GetdailyCapitalData(clsLogin clsLogin)
        {
            this.clsLogin = clsLogin;
        }

        public DataTable GetData()
        {
            return GetDataForMainPortal(clsLogin.UFDataConnstringForNet, clsLogin.cIYear, clsLogin.cServer);
        }

        /// <summary>
        /// 日报没有统计期间，任何期间都返回同一张表。
        /// </summary>
        public DataTable GetData(DateDimension datedimension)
        {
            return GetData();
        }

        /// <summary>
        /// 取年度 year 的资金日报行；server 为登录的应用服务器（数据已由各组织上传到本账套，不再按服务器区分）。
        /// </summary>
        public DataTable GetDataForMainPortal(string connStr, string year, string server)
        {
            // The correlated subquery picks the latest fdtmDate separately for each cOrgCode, so
            // organizations that uploaded on different days each show their own latest day. The
            // LEFT JOIN keeps rows for organizations that are not registered.
            string sql = @"SELECT t.ccode, t.ccode_name, t.cOrgCode, ISNULL(r.gcName, t.cOrgCode) AS cOrgName,
                                  t.mb_f, t.md, t.mc, t.me_f
                           FROM Org_DailyCapital t
                           LEFT JOIN GC_AccountRegister r ON r.account = t.cOrgCode
                           WHERE t.iYear = @year
                             AND t.fdtmDate = (SELECT MAX(d.fdtmDate) FROM Org_DailyCapital d WHERE d.iYear = @year AND d.cOrgCode = t.cOrgCode)
                           ORDER BY t.cOrgCode, t.ccode";
            Hashtable param = new Hashtable();
            // int.Parse throws FormatException on a non-numeric year before any query runs. The
            // server argument is not used in the query.
            param["@year"] = int.Parse(year);
            return DbHelper.FillDataTable(connStr, sql, param);
        }
    }
}
