/*
 * Ranks organisations by dispatch income from Org_DispatchListData, then by invoice income from
 * Org_SaleBillVouchData, for the chosen period, and adds each one's year-on-year growth for both.
 * GetData runs one batch of temp-table steps that returns the ranked rows and inserts two growth
 * columns. It then calls GetIncrease twice per row, so a table of N organisations costs 2N further
 * queries. The organisation code is kept until those calls are done and removed only at the end.
 * GetAccInfo and GetDataTime return header text: the main account's code and name, and the stored
 * upload date.
 */
using System;
using System.Collections.Generic;
using System.Data;
using U8Login;

namespace UFIDA.U8.Portal.GarmeTor.DataService
{
    public class IncomeRankGetData : IGetData
    {

        private clsLogin clsLogin;
        public IncomeRankGetData(clsLogin clsLogin)
        {
            this.clsLogin = clsLogin;
        }


        public DataTable GetData(DateDimension datedimension)
        {
            string sqlwhere = GetSqlWhere(datedimension);


            // Both sums use the same clause. The FULL JOIN keeps organisations found in only one
            // source, with NULL income on the other side and the code taken from whichever side
            // has it. NULL incomes sort last in descending order, and organisations missing from
            // GC_AccountRegister keep a NULL name.
            string sql = string.Format(
                @"  SELECT  cOrgCode ,
                        SUM(iSum) AS 发货收入
                        INTO #temp1
                        FROM    Org_DispatchListData
                        {0}
                        GROUP BY cOrgCode
                    SELECT  cOrgCode ,
                            SUM(iSum) AS 开票收入
                            INTO #temp2
                    FROM    Org_SaleBillVouchData
                    {0}
                    GROUP BY cOrgCode
                    
                    SELECT ISNULL(t1.cOrgCode,t2.cOrgCode) AS cOrgCode,t1.发货收入,t2.开票收入 INTO #temp3 FROM            #temp1  AS    t1 FULL JOIN #temp2 t2 ON t1.cOrgCode = t2.cOrgCode
                    SELECT CAST(ROW_NUMBER() OVER (order by t3.发货收入 desc ,t3.开票收入 desc) AS INT) AS 排名,t3.cOrgCode AS 组织编码 ,t.gcName AS 组织名称,t3.发货收入,t3.开票收入 INTO #result FROM #temp3 t3 LEFT JOIN [GC_AccountRegister] t WITH (NOLOCK) ON t3.cOrgCode = t.account
                    order by t3.发货收入 desc ,t3.开票收入 desc
                    SELECT * FROM #result ORDER BY 排名"
                , sqlwhere);

            DataTable dt = DbHelper.FillDataTable(clsLogin.UFDataConnstringForNet, sql);
            // The returned columns are rank, code, name, dispatch income and invoice income.
            // Inserting at 4 and then at 6 puts each growth column right after its income: rank,
            // code, name, dispatch, growth, invoice, growth.
            dt.Columns.Add("同比增长1", typeof(string)).SetOrdinal(4);
            dt.Columns.Add("同比增长2", typeof(string)).SetOrdinal(6);
            dt.Columns["同比增长1"].ColumnName = "发货同比增长%";
            dt.Columns["同比增长2"].ColumnName = "开票同比增长%";


            for (int i = 0; i < dt.Rows.Count; i++)
            {
                DataRow dr = dt.Rows[i];
                // dr[1] is the organisation's account code cOrgCode, the key that GetIncrease
                // filters on.
                dr[4] = GetIncrease(datedimension, dr[1].ToString(), "0").ToString("##0.00") + "%";
                // The format ##0.00 shows 20 as 20.00 and -5.5 as -5.50; type 0 reads dispatch
                // data and type 1 reads invoice data.
                dr[6] = GetIncrease(datedimension, dr[1].ToString(), "1").ToString("##0.00") + "%";
            }

            // Removing the code column shifts the later columns left, so callers see rank at 0 and
            // name at 1.
            dt.Columns.Remove("组织编码");
            return dt;
        }

        /// <summary>
        /// 开票收入/发货收入 同比增长
        /// </summary>
        private float GetIncrease(DateDimension datedimension, string orgCode, string type)
        {
            // Type 0 selects the dispatch table and type 1 the invoice table. Each query compares
            // one organisation's sum in the period with the same period one year earlier.
            string tableName = string.Empty;
            switch (type)
            {
                case "0": tableName = "Org_DispatchListData";
                    break;
                case "1": tableName = "Org_SaleBillVouchData";
                    break;
            }
           
            string sql = "";
            float result = 0.00f;
            //本期收入 / 上年同期收入
            //currentmonth lastyearmonth  
            string currentmonth = clsLogin.CurDate.Month.ToString();
            string currentyear = clsLogin.CurDate.Year.ToString();

            string lastyear = (clsLogin.CurDate.Year - 1).ToString();

            // Doubling the quotes keeps the code a single literal when it is written inside the
            // quoted placeholders below.
            orgCode = orgCode.Replace("'", "''");
            switch (datedimension)
            {
                case DateDimension.Month:
                    // The result is (current − last) / last × 100. For example, 120 against 100
                    // gives 20. If last year is NULL or 0 (NULLIF), the division yields NULL and
                    // the method returns 100.
                    sql = @"DECLARE @sum1 FLOAT,@sum2 FLOAT
                           SELECT @sum1 = SUM(isum) FROM {3} WHERE MONTH(fdtmDate) = {0} AND YEAR(fdtmDate) = {1} AND cOrgCode = '{2}';
                           SELECT @sum2 = SUM(isum) FROM {3} WHERE MONTH(fdtmDate) = {0} AND YEAR(fdtmDate) = {4} AND cOrgCode = '{2}';
                           SELECT (@sum1-@sum2)/NULLIF(@sum2,0)*100";
                   // The placeholder order differs in each branch. Here {0} is the month, {1} the
                   // current year, {2} the code, {3} the table and {4} last year.
                   sql = string.Format(sql, currentmonth,  currentyear, orgCode,tableName,lastyear);
                              break;
                case DateDimension.Quarter:
                    sql = @"DECLARE @sum1 FLOAT,@sum2 FLOAT
                           SELECT @sum1 = SUM(isum) FROM {2} WHERE DATEPART(qq,fdtmDate) = DATEPART(qq,'{0:yyyyMMdd}') AND YEAR(fdtmDate) = {3} AND cOrgCode = '{1}';
                           SELECT @sum2 = SUM(isum) FROM {2} WHERE DATEPART(qq,fdtmDate) = DATEPART(qq,'{0:yyyyMMdd}') AND YEAR(fdtmDate) = {4} AND cOrgCode = '{1}';
                           SELECT (@sum1-@sum2)/NULLIF(@sum2,0)*100";
                    // Here {0} is CurDate written as yyyyMMdd, {1} the code, {2} the table, {3}
                    // the current year and {4} last year. Both sums use CurDate's quarter.
                    sql = string.Format(sql,clsLogin.CurDate, orgCode,tableName, currentyear, lastyear);
                    break;
                case DateDimension.Year:
                    sql = @"DECLARE @sum1 FLOAT,@sum2 FLOAT
                           SELECT @sum1 = SUM(isum) FROM {2} WHERE YEAR(fdtmDate) = {0} AND cOrgCode = '{1}';
                           SELECT @sum2 = SUM(isum) FROM {2} WHERE YEAR(fdtmDate) = {3} AND cOrgCode = '{1}';
                           SELECT (@sum1-@sum2)/NULLIF(@sum2,0)*100";
                    sql = string.Format(sql,currentyear, orgCode,tableName, lastyear);
                    break;
                default:
                    break;
            }

            object obj = DbHelper.ExecuteScalar(clsLogin.UFDataConnstringForNet, sql);

            if (obj != null &&!string.IsNullOrEmpty(obj.ToString()))
                result = float.Parse(obj.ToString());
            else
                result = 100f;
            return result;
        }

        /// <summary>
        /// Both income sums use this clause; unlike the ranking pickers, it adds no organisation
        /// filter.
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
            return result;
        }

        public DataTable GetData()
        {
            return  GetData(DateDimension.Month);
        }
        /// <summary>
        /// When no main account row exists, it returns the label alone. Otherwise a second query
        /// fetches that code's name, and the result is the label, the trimmed code in parentheses,
        /// then the trimmed name.
        /// </summary>
        public string GetAccInfo()
        {
            string sql = "SELECT top 1 gccode FROM GC_AccountRegister WHERE bMainAccount = 1";
            object obj = DbHelper.ExecuteScalar(clsLogin.UFDataConnstringForNet, sql);
            if (obj == null)
                return "组织：";

            string gccode = obj.ToString();
           

            sql = string.Format("SELECT top 1 gcname FROM GC_AccountRegister where gccode = '{0}'", gccode.Replace("'", "''"));

            string gcname = DbHelper.ExecuteScalar(clsLogin.UFDataConnstringForNet, sql).ToString();

            return "组织：(" + gccode.Trim() + ")"+ gcname.Trim();
        }

        public string GetDataTime()
        {
            // NOLOCK reads without taking shared locks, so the value may come from an uncommitted
            // write. The stored text is returned as is, or an empty string when the setting is
            // absent.
            string sql = "SELECT cValue FROM AccInformation with(nolock) WHERE cName='U8_Org_UploadDate'";
            object obj = DbHelper.ExecuteScalar(clsLogin.UFDataConnstringForNet, sql);
            
            if(obj != null)
            {
                return obj.ToString();
            }
            return "";
        }

    }
}
