// 007 示例：经登录替身登录账套，打印各取数类在本月、本季、本年的结果。
// 给出 --seed 时先向账套库重写几行示例数据（两个组织、本月与上月、上年同月）。
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using UFIDA.U8.Portal.GarmeTor.DataService;
using UFIDA.U8.Portal.GarmeTor.DataService.GetData;

class Program
{
    static int Main(string[] args)
    {
        // --seed is recognized only as the first argument. It is removed so the account and date
        // stay at positions 0 and 1.
        bool seed = args.Length > 0 && args[0] == "--seed";
        if (seed) args = args.Skip(1).ToArray();
        // The defaults are account "(default)@001" and login date 2024-05-15. The date string is
        // passed through unchanged.
        string account = args.Length > 0 ? args[0] : "(default)@001", date = args.Length > 1 ? args[1] : "2024-05-15";
        var netLogin = new UFSoft.U8.Framework.Login.UI.clsLogin();
        if (!netLogin.login("DP", "demo", "", "127.0.0.1", date, account, null, false))
        {
            Console.WriteLine("登录失败: " + netLogin.ErrDescript);
            Console.WriteLine("用法: mono Example007.exe [--seed] [数据源@账套号] [登录日期 yyyy-MM-dd]");
            return 1;
        }
        var login = new U8Login.clsLogin();
        // The second login object is built from the first one's user token and login info.
        login.ConstructLoginEx(netLogin.userToken, netLogin.GetLoginInfo());
        Console.WriteLine($"账套 {login.cAcc_Id} {login.cAccName} {login.cIYear}，日期 {login.CurDate:yyyy-MM-dd}");
        // Seeding keys its dates off the login's current date, so the seeded rows fall in the
        // period being reported.
        if (seed) Seed(login.UFDataConnstringForNet, login.CurDate);

        var income = new IncomeRankGetData(login);
        Console.WriteLine(income.GetAccInfo() + "  上传时间: " + income.GetDataTime());
        // New GetSaledata and GetInventoryData objects are created for each dimension, while
        // income is reused across all three.
        foreach (DateDimension dd in new[] { DateDimension.Month, DateDimension.Quarter, DateDimension.Year })
        {
            Console.WriteLine($"===== {dd} =====");
            var sale = new GetSaledata(login);
            Console.WriteLine($"销售订单 {sale.GetSoDataCount(login, dd)} 张 {sale.GetSoDataMoney(login, dd)} 元；采购订单 {sale.GetPoDataCount(login, dd)} 张 {sale.GetPoDataMoney(login, dd)} 元");
            var inv = new GetInventoryData(login);
            Console.WriteLine($"存货 {inv.GetInventoryCount(login, dd)} 种 {inv.GetInventoryCost(login, dd)} 元；现金 {inv.GetFundCash(login, dd)} 银行 {inv.GetFundDeposit(login, dd)} 合计 {inv.GetFundBalances(login, dd)}");
            Print("收入排名", income.GetData(dd));
            Print("商品销售排名", new RptSaleRankDataPicker(login).GetData(dd));
            Print("客户订单排名", new RptCustomerOrderRankDataPicker(login).GetData(dd));
        }
        var sales = new SalesIncomeGetData(login);
        Console.WriteLine("===== 近12个月开票/发货 =====");
        // The result is cast to IList, and each element's public properties are printed by
        // reflection as Name=Value, so the element type does not need to be known here.
        foreach (object row in (IList)sales.GetData(DateDimension.Month))
            Console.WriteLine(string.Join(" ", Array.ConvertAll(row.GetType().GetProperties(), p => p.Name + "=" + p.GetValue(row))));
        Console.WriteLine("最大值 " + sales.GetMaxData());
        Print("资金日报", new GetdailyCapitalData(login).GetData());
        return 0;
    }

    /// <summary>
    /// Prints the column names on one line, then each row's ItemArray joined by tabs. DBNull values
    /// print as empty text.
    /// </summary>
    static void Print(string title, DataTable dt)
    {
        Console.WriteLine("-- " + title);
        foreach (DataColumn c in dt.Columns) Console.Write(c.ColumnName + "\t");
        Console.WriteLine();
        foreach (DataRow r in dt.Rows) Console.WriteLine(string.Join("\t", r.ItemArray));
    }

    static void Seed(string conn, DateTime d)
    {
        // For d = 2024-05-15, m is 2024-05-01, prev is 2024-04-01 and last is 2023-05-01. This
        // gives rows for the current month, the previous month and the same month last year.
        DateTime m = new DateTime(d.Year, d.Month, 1), prev = m.AddMonths(-1), last = m.AddYears(-1);
        Exec(conn, "DELETE FROM GC_AccountRegister WHERE gcCode IN ('G01', 'G02')");
        // Deletes only the demo codes first, so repeated --seed runs replace the sample rows
        // rather than duplicate them.
        foreach (string table in new[] { "Org_SO_SOdata", "Org_PO_PoData", "Org_DispatchListData", "Org_SaleBillVouchData", "Org_DailyCapital" })
            Exec(conn, "DELETE FROM " + table + " WHERE cOrgCode IN ('001', '002')");
        Exec(conn, "DELETE FROM Org_StocksAmount WHERE cInvCode IN ('I01', 'I02')");
        Exec(conn, "DELETE FROM AccInformation WHERE cName = 'U8_Org_UploadDate'");
        // Sets the upload time to 08:00 on the login date.
        Exec(conn, "INSERT INTO AccInformation (cName, cValue) VALUES ('U8_Org_UploadDate', @a)", new object[] { d.ToString("yyyy-MM-dd 08:00:00") });
        // @a appears twice, so the key column and gcCode both receive G01 or G02. Only
        // organization 001 is flagged as the main account.
        Exec(conn, "INSERT INTO GC_AccountRegister (U870_0014_E001_PK, gcCode, gcName, account, accountName, bMainAccount) VALUES (@a, @a, @b, @c, @d, @e)",
            new object[] { "G01", "华东公司", "001", "演示账套", true }, new object[] { "G02", "华南公司", "002", "华南账套", false });
        Exec(conn, "INSERT INTO Org_SO_SOdata (cOrgCode, csocode, cInvCode, cInvName, cCusName, iSum, fdtmDate) VALUES (@a, @b, @c, @d, @e, @f, @g)",
            new object[] { "001", "SO1", "I01", "衬衫", "客户甲", 500.0, m }, new object[] { "001", "SO2", "I02", "长裤", "客户乙", 300.0, m },
            new object[] { "002", "SO1", "I01", "衬衫", "客户甲", 200.0, prev });
        Exec(conn, "INSERT INTO Org_PO_PoData (cOrgCode, cPOID, iSum, fdtmDate) VALUES (@a, @b, @c, @d)",
            new object[] { "001", "PO1", 400.0, m }, new object[] { "002", "PO1", 150.0, prev });
        foreach (string table in new[] { "Org_DispatchListData", "Org_SaleBillVouchData" })
            Exec(conn, "INSERT INTO " + table + " (cOrgCode, iSum, fdtmDate) VALUES (@a, @b, @c)",
                new object[] { "001", 120.0, m }, new object[] { "001", 100.0, last }, new object[] { "002", 80.0, m }, new object[] { "002", 60.0, prev });
        Exec(conn, "INSERT INTO Org_StocksAmount (cInvCode, iAtty) VALUES (@a, @b)", new object[] { "I01", 30.0 }, new object[] { "I02", 12.5 });
        // All capital rows carry the login date itself, so the latest-date filter returns all
        // three. Organization 002 has only a 1002 row.
        Exec(conn, "INSERT INTO Org_DailyCapital (cOrgCode, iYear, fdtmDate, ccode, ccode_name, mb_f, md, mc, me_f) VALUES (@a, @b, @c, @d, @e, @f, @g, @h, @i)",
            new object[] { "001", d.Year, d, "1001", "库存现金", 100.0, 50.0, 20.0, 130.0 }, new object[] { "001", d.Year, d, "1002", "银行存款", 1000.0, 0.0, 200.0, 800.0 },
            new object[] { "002", d.Year, d, "1002", "银行存款", 500.0, 100.0, 0.0, 600.0 });
    }

    /// <summary>
    /// Runs sql once per parameter row over one open connection. When no rows are given, it runs
    /// once with no parameters.
    /// </summary>
    static void Exec(string conn, string sql, params object[][] rows)
    {
        using (var c = new SqlConnection(conn))
        {
            c.Open();
            foreach (object[] row in rows.Length == 0 ? new[] { new object[0] } : rows)
            {
                var cmd = new SqlCommand(sql, c);
                // Parameter names follow position: element 0 is @a and element 1 is @b, up to @i
                // for the nine-column capital insert.
                for (int i = 0; i < row.Length; i++) cmd.Parameters.AddWithValue("@" + (char)('a' + i), row[i]);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
