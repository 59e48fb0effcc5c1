/*
 * Checks the dashboard data getters against one seeded account database. That database holds two
 * registered organisations, one unregistered code, current and prior-year figures, and logins on
 * two dates. One login date falls in a month with data and the other in a month without any. Each
 * getter takes a login and a period (month, quarter or year), and the tests trace the expected
 * sums, rankings, growth rates and shares by hand from the seed rows.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using UFIDA.U8.Portal.GarmeTor.DataService;
using UFIDA.U8.Portal.GarmeTor.DataService.GetData;
using Xunit;

namespace Enterprise.Tests.DataService
{
    /// <summary>
    /// 账套 001（2024）的库里：两个组织（001 华东公司为主账套、002 华南公司；999 未登记），
    /// 2024 年 5 月与 4 月、1 月的数据和 2023 年 5 月的同期数据。登录日期 2024-05-15（第二季度）。
    /// </summary>
    public sealed class Data007 : IDisposable
    {
        public readonly SqlServerFixture Sql = new SqlServerFixture();
        /// <summary>
        /// May is the login with data in its month; August falls in a month and quarter with no
        /// seeded rows, so it tests the empty results.
        /// </summary>
        public readonly U8Login.clsLogin May, August;
        public const string Db = "UFDATA_001_2024";

        public Data007()
        {
            LoginSettings.Write(Sql);
            Sql.Execute(Db, @"
INSERT INTO GC_AccountRegister (U870_0014_E001_PK, gcCode, gcName, account, accountName, bMainAccount) VALUES ('1', 'G01', N'华东公司', '001', N'账套001', 1);
INSERT INTO GC_AccountRegister (U870_0014_E001_PK, gcCode, gcName, account, accountName, bMainAccount) VALUES ('2', 'G02', N'华南公司', '002', N'账套002', 0);
INSERT INTO Org_SO_SOdata VALUES ('001', 'SO1', 'I01', N'衬衫', N'客户甲', 500, '2024-05-03');
INSERT INTO Org_SO_SOdata VALUES ('001', 'SO1', 'I02', N'长裤', N'客户甲', 100, '2024-05-03');
INSERT INTO Org_SO_SOdata VALUES ('002', 'SO1', 'I01', N'衬衫', N'客户乙', 300, '2024-05-10');
INSERT INTO Org_SO_SOdata VALUES ('999', 'SO9', 'I03', N'帽子', N'客户丙', 50, '2024-05-11');
INSERT INTO Org_SO_SOdata VALUES ('001', 'SO2', 'I02', N'长裤', N'客户乙', 200, '2024-04-20');
INSERT INTO Org_SO_SOdata VALUES ('001', 'SO3', 'I01', N'衬衫', N'客户甲', 1000, '2024-01-15');
INSERT INTO Org_SO_SOdata VALUES ('001', 'SO4', 'I01', N'衬衫', N'客户甲', 70, '2023-05-05');
INSERT INTO Org_PO_PoData VALUES ('001', 'PO1', 400, '2024-05-02');
INSERT INTO Org_PO_PoData VALUES ('001', 'PO1', 100, '2024-05-02');
INSERT INTO Org_PO_PoData VALUES ('002', 'PO1', 150, '2024-04-02');
INSERT INTO Org_DispatchListData VALUES ('001', 120, '2024-05-04');
INSERT INTO Org_DispatchListData VALUES ('001', 100, '2023-05-04');
INSERT INTO Org_DispatchListData VALUES ('002', 80, '2024-05-06');
INSERT INTO Org_DispatchListData VALUES ('002', 60, '2024-04-06');
INSERT INTO Org_SaleBillVouchData VALUES ('001', 90, '2024-05-04');
INSERT INTO Org_SaleBillVouchData VALUES ('001', 60, '2023-05-04');
INSERT INTO Org_SaleBillVouchData VALUES ('002', 200, '2024-05-08');
INSERT INTO Org_StocksAmount VALUES ('I01', 30);
INSERT INTO Org_StocksAmount VALUES ('I02', 12.5);
INSERT INTO Org_StocksAmount VALUES ('I01', 7.5);
INSERT INTO Org_DailyCapital VALUES ('001', 2024, '2024-05-14', '1001', N'库存现金', 100, 50, 20, 130);
INSERT INTO Org_DailyCapital VALUES ('001', 2024, '2024-05-14', '1002', N'银行存款', 1000, 0, 200, 800);
INSERT INTO Org_DailyCapital VALUES ('001', 2024, '2024-05-13', '1001', N'库存现金', 90, 10, 0, 100);
INSERT INTO Org_DailyCapital VALUES ('002', 2024, '2024-05-15', '1002', N'银行存款', 500, 100, 0, 600);
INSERT INTO Org_DailyCapital VALUES ('002', 2023, '2023-12-31', '1002', N'银行存款', 1, 1, 1, 999);
INSERT INTO AccInformation VALUES ('U8_Org_UploadDate', '2024-05-14 18:00:00');");
            // 1 月再有十个商品、十个客户各 10 元：全年共 12 个，排名只列前 10
            for (int i = 10; i < 20; i++)
                Sql.Execute(Db, $"INSERT INTO Org_SO_SOdata VALUES ('002', 'SO{i}', 'I{i}', N'商品{i}', N'客户{i}', 10, '2024-01-20')");
            // Both logins are built once in the constructor, so every test reuses them.
            May = Login("2024-05-15");
            August = Login("2024-08-15");
        }

        /// <summary>
        /// Two-step login: a UI-layer login yields a token and login info, from which the login
        /// object used by the getters is built.
        /// </summary>
        static U8Login.clsLogin Login(string date)
        {
            var net = new UFSoft.U8.Framework.Login.UI.clsLogin();
            // The error description becomes the failure message if the login fails.
            Assert.True(net.login("DP", "demo", "", "127.0.0.1", date, "(default)@001", null, false), net.ErrDescript);
            var login = new U8Login.clsLogin();
            Assert.True(login.ConstructLoginEx(net.userToken, net.GetLoginInfo()));
            return login;
        }

        public void Dispose() => Sql.Dispose();
    }

    public class DataServiceTests : IClassFixture<Data007>
    {
        readonly Data007 d;

        public DataServiceTests(Data007 d)
        {
            this.d = d;
        }

        /// <summary>
        /// Flattens a table into row value arrays so whole rows can be compared at once.
        /// </summary>
        static object[][] Rows(DataTable dt) => dt.Rows.Cast<DataRow>().Select(r => r.ItemArray).ToArray();

        [Fact]
        public void InventoryAndFunds()
        {
            var g = new GetInventoryData(d.May);
            // Two distinct items, I01 and I02, give a count of 2; the cost is 30 + 12.5 + 7.5 =
            // 50.
            Assert.Equal(2, g.GetInventoryCount(d.May, DateDimension.Month));
            Assert.Equal(50, g.GetInventoryCost(d.May, DateDimension.Month));
            // Cash is the latest day's 1001 balance for 001: 130. Deposit takes each
            // organisation's latest 1002 balance, 800 + 600 = 1400. Balances are 130 + 1400 =
            // 1530, and the prior-year row of 999 is left out.
            Assert.Equal(130, g.GetFundCash(d.May, DateDimension.Month));
            Assert.Equal(1400, g.GetFundDeposit(d.May, DateDimension.Month));
            Assert.Equal(1530, g.GetFundBalances(d.May, DateDimension.Month));
        }

        [Fact]
        public void OrderCountsAndAmounts_ByPeriod_EmptyPeriodGivesZero()
        {
            var g = new GetSaledata(d.May);
            // Only the month's rows from 001 and 002 count, and organisation 999's 50 is excluded:
            // 500 + 100 + 300 = 950. The quarter adds April's 200 (1150), and the year adds
            // January's 1000 and 10 × 10 (2250).
            Assert.Equal(3, g.GetSoDataCount(d.May, DateDimension.Month));
            Assert.Equal(950, g.GetSoDataMoney(d.May, DateDimension.Month));
            Assert.Equal(1150, g.GetSoDataMoney(d.May, DateDimension.Quarter));
            Assert.Equal(2250, g.GetSoDataMoney(d.May, DateDimension.Year));
            Assert.Equal(1, g.GetPoDataCount(d.May, DateDimension.Month));
            // Both PO1 lines of 001 share one order, so the month count is 1; the quarter adds
            // April's 150: 400 + 100 + 150 = 650.
            Assert.Equal(650, g.GetPoDataMoney(d.May, DateDimension.Quarter));
            var empty = new GetSaledata(d.August);
            Assert.Equal(0, empty.GetSoDataCount(d.August, DateDimension.Month));
            Assert.Equal(0, empty.GetSoDataMoney(d.August, DateDimension.Quarter));
            Assert.Equal(0, empty.GetPoDataMoney(d.August, DateDimension.Month));
        }

        [Fact]
        public void TwelveMonthsEndingWithLoginMonth_AndPeak()
        {
            var g = new SalesIncomeGetData(d.May);
            // Each row is an anonymous object, so the invoiced and shipped amounts are read by
            // reflection on their Chinese property names.
            var rows = ((IList)g.GetData(DateDimension.Year)).Cast<object>()
                .Select(r => new[] { (double)r.GetType().GetProperty("开票金额").GetValue(r), (double)r.GetType().GetProperty("发货金额").GetValue(r) }).ToList();
            Assert.Equal(12, rows.Count);
            // The last of the 12 rows is the login month: invoiced 90 + 200 = 290, shipped 120 +
            // 80 = 200. The row before it is the previous month, with only a shipment of 60.
            Assert.Equal(new[] { 290.0, 200.0 }, rows[11]);
            Assert.Equal(new[] { 0.0, 60.0 }, rows[10]);
            Assert.Equal(new[] { 0.0, 0.0 }, rows[0]);
            // The peak is the largest monthly value, here May's invoiced 290.
            Assert.Equal(290f, g.GetMaxData());
        }

        [Fact]
        public void IncomeRank_GrowthAgainstLastYear_QuarterFilter_AccInfo()
        {
            var g = new IncomeRankGetData(d.May);
            DataTable month = g.GetData(DateDimension.Month);
            Assert.Equal(new[] { "排名", "组织名称", "发货收入", "发货同比增长%", "开票收入", "开票同比增长%" },
                month.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            // The growth rates compare the same month a year earlier. 华东公司 shipped 120 against 100
            // (20%) and invoiced 90 against 60 (50%). 华南公司 has no prior figures, and both of its
            // rates are expected to read 100%.
            Assert.Equal(new object[] { 1, "华东公司", 120.0, "20.00%", 90.0, "50.00%" }, Rows(month)[0]);
            Assert.Equal(new object[] { 2, "华南公司", 80.0, "100.00%", 200.0, "100.00%" }, Rows(month)[1]);
            DataTable quarter = g.GetData(DateDimension.Quarter);
            // Over the quarter 华南公司 ships 80 + 60 = 140 and outranks 华东公司's 120.
            Assert.Equal(new object[] { "华南公司", 140.0 }, new[] { quarter.Rows[0][1], quarter.Rows[0][2] });
            // The account info shows the main organisation's code and name.
            Assert.Equal("组织：(G01)华东公司", g.GetAccInfo());
        }

        [Fact]
        public void ProductRank_SharesOtherRowAndTopTenCap()
        {
            DataTable month = new RptSaleRankDataPicker(d.May).GetData(DateDimension.Month);
            // 未登记的组织 999 不计；每个排名行前有一空行，最后是空行和“其他商品”
            Assert.Equal(new object[] { "1", "I01", "衬衫", 800.0, "88.89%" }, Rows(month)[1]);
            Assert.Equal(new object[] { "2", "I02", "长裤", 100.0, "11.11%" }, Rows(month)[3]);
            // Two ranked rows and their blanks, plus a blank row and an other row at 0%, give 6
            // rows.
            Assert.Equal(6, month.Rows.Count);
            Assert.Equal("0.00%", month.Rows[5]["占比%"]);
            DataTable year = new RptSaleRankDataPicker(d.May).GetData(DateDimension.Year);
            // The year has 12 products totalling 2200, and the top ten hold 1800 + 300 + 8 × 10 =
            // 2180. That leaves 20 for the other row, 20 / 2200 = 0.91%, and 10 × 2 + 2 = 22 rows.
            Assert.Equal(22, year.Rows.Count);
            Assert.Equal("其他商品", year.Rows[21]["商品名称"]);
            Assert.Equal(20, Convert.ToDouble(year.Rows[21]["订单金额(元)"]), 6);
            Assert.Equal("0.91%", year.Rows[21]["占比%"]);
        }

        [Fact]
        public void CustomerRank_OtherIsTotalMinusListed_EmptyPeriodKeepsSummaryRows()
        {
            DataTable month = new RptCustomerOrderRankDataPicker(d.May).GetData(DateDimension.Month);
            // Customer month: 客户甲 600 and 客户乙 300 out of 900 give 66.67% and 33.33%.
            Assert.Equal(new object[] { "1", "客户甲", 600.0, "66.67%" }, Rows(month)[1]);
            Assert.Equal(new object[] { "2", "客户乙", 300.0, "33.33%" }, Rows(month)[3]);
            DataTable year = new RptCustomerOrderRankDataPicker(d.May).GetData(DateDimension.Year);
            Assert.Equal(22, year.Rows.Count);
            // As with products, the year leaves 20 (0.91%) for the other row; the rank cell is
            // compared as an empty string.
            Assert.Equal(new object[] { "", "其他客户", "20", "0.91%" }, Rows(year)[21].Select(v => v.ToString()));
            DataTable empty = new RptCustomerOrderRankDataPicker(d.August).GetData(DateDimension.Quarter);
            // A quarter with no orders still yields the blank row and the other-customers row.
            Assert.Equal(2, empty.Rows.Count);
            Assert.Equal("其他客户", empty.Rows[1]["客户"]);
        }

        [Fact]
        public void DailyCapital_LatestDayOfEachOrganisationInTheYear()
        {
            // Each organisation contributes its rows from its latest day within the login year.
            // 001's earlier day and 002's prior-year row are dropped.
            DataTable dt = new GetdailyCapitalData(d.May).GetData();
            Assert.Equal(new[] { "001|华东公司|1001|130", "001|华东公司|1002|800", "002|华南公司|1002|600" },
                dt.Rows.Cast<DataRow>().Select(r => $"{r["cOrgCode"]}|{r["cOrgName"]}|{r["ccode"]}|{r["me_f"]}"));
        }

        [Fact]
        public void GetSqlCommand_ByteArrayIsOneBinaryParameter()
        {
            // An anonymous object's byte array property is expected to become a single VarBinary
            // parameter rather than one parameter per element.
            var cmd = DbHelper.GetSqlCommand("select @Data", new { Data = new byte[] { 1, 2 } });
            Assert.Equal(("select @Data", 1, System.Data.SqlDbType.VarBinary), (cmd.CommandText, cmd.Parameters.Count, cmd.Parameters[0].SqlDbType));
        }

        [Fact]
        public void SetIniUploadTime_ResetsTheUploadDateThatGetDataTimeReads()
        {
            var g = new IncomeRankGetData(d.May);
            // The getter reads the upload time seeded in AccInformation.
            Assert.Equal("2024-05-14 18:00:00", g.GetDataTime());
            SqlConnHelper.SetIniUploadTime(d.May.UFDataConnstringForNet, d.May.cIYear, d.May.cServer);
            // After the reset, the upload time reads as the first moment of the login year.
            Assert.Equal("2024-01-01 00:00:00", g.GetDataTime());
        }
    }
}
