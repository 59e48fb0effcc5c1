using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using UFIDA.U8.Portal.Framework.MainFrames;
using UFIDA.U8.Portal.GarmeTor.dailyCapital;
using UFIDA.U8.Portal.Proxy.PortalDataAgents;
using Xunit;

namespace Enterprise.Tests.dailyCapital
{
    /// <summary>
    /// 002 资金日报：门户替身登录账套 001（2024），插件 CallFunction 后门户向页面要控件。
    /// 组织 001 登记为华东公司（账套001 的组织 G01），002 为华南公司。
    /// </summary>
    public sealed class DailyCapitalTests : IDisposable
    {
        const string Db = "UFDATA_001_2024";
        /// <summary>
        /// Fixture and frame are created per test instance and released in Dispose.
        /// </summary>
        readonly SqlServerFixture sql = new SqlServerFixture();
        readonly PortalFrame frame = new PortalFrame();

        public DailyCapitalTests()
        {
            TestEnv.Init();
            LoginSettings.Write(sql);
            // Organisation 001 is registered with code G01 and 002 with G02; the page labels them
            // by name with either org code or gc code.
            sql.Execute(Db, @"
INSERT INTO GC_AccountRegister (U870_0014_E001_PK, gcCode, gcName, account, accountName) VALUES ('K1', 'G01', N'华东公司', '001', N'账套001');
INSERT INTO GC_AccountRegister (U870_0014_E001_PK, gcCode, gcName, account, accountName) VALUES ('K2', 'G02', N'华南公司', '002', N'账套002');");
        }

        public void Dispose()
        {
            frame.Dispose();
            sql.Dispose();
        }

        UserControl_daily Open()
        {
            var plugin = new MyLoginable { Frame = frame, Login = LoginAgent.Login("001", "demo") };
            // The menu call is only made after the subsystem login succeeds.
            Assert.True(plugin.SubSysLogin());
            plugin.CallFunction("GC0201", "资金日报", "", "");
            frame.Show();
            Assert.Equal("资金日报", frame.Text);
            // The frame's first control must be the daily-capital page, otherwise the test fails
            // here.
            return Assert.IsType<UserControl_daily>(frame.Controls[0]);
        }

        /// <summary>
        /// Depth-first search: each child is listed before its own matching descendants, so grid
        /// order follows control nesting.
        /// </summary>
        static List<T> Find<T>(Control c) where T : Control =>
            c.Controls.Cast<Control>().SelectMany(x => (x is T t ? new List<T> { t } : new List<T>()).Concat(Find<T>(x))).ToList();

        /// <summary>
        /// Reads one column of the grid's bound DataTable as strings, which is why sums compare as
        /// "1400" rather than as numbers.
        /// </summary>
        static string[] Column(DataGridView grid, int col) =>
            ((DataTable)grid.DataSource).Rows.Cast<DataRow>().Select(r => Convert.ToString(r[col])).ToArray();

        [Fact]
        public void MenuCall_ShowsDoughnutByOrganisation_AndItemAndOrganisationSumsWithTotals()
        {
            sql.Execute(Db, @"
INSERT INTO Org_DailyCapital (cOrgCode, iYear, fdtmDate, ccode, ccode_name, mb_f, md, mc, me_f) VALUES ('001', 2024, '2024-05-14', '1001', N'库存现金', 100, 50, 20, 130);
INSERT INTO Org_DailyCapital (cOrgCode, iYear, fdtmDate, ccode, ccode_name, mb_f, md, mc, me_f) VALUES ('001', 2024, '2024-05-14', '1002', N'银行存款', 1000, 0, 200, 800);
INSERT INTO Org_DailyCapital (cOrgCode, iYear, fdtmDate, ccode, ccode_name, mb_f, md, mc, me_f) VALUES ('002', 2024, '2024-05-15', '1002', N'银行存款', 500, 100, 0, 600);");
            UserControl_daily page = Open();

            Chart chart = Find<Chart>(page).Single();
            Assert.True(chart.Visible);
            // One doughnut point per organisation, with the percentage format token appended to
            // the legend text.
            Assert.Equal(new[] { "华东公司(001)#PERCENT{P2}", "华南公司(002)#PERCENT{P2}" },
                chart.Series["data"].Points.Select(p => p.LegendText));
            Assert.All(chart.Series["data"].Points, p => Assert.Equal("#PERCENT{P2}", p.Label));

            var grids = Find<DataGridView>(page);
            Assert.Equal(2, grids.Count);
            Assert.Equal(new[] { "库存现金", "银行存款", "合计" }, Column(grids[0], 0));
            // Column 4 sums me_f per item: 1001 gives 130, 1002 gives 800 + 600 = 1400, and the
            // total row 1530.
            Assert.Equal(new[] { "130", "1400", "1530" }, Column(grids[0], 4));
            // Column 1 sums mb_f per item: 100, 1000 + 500 = 1500, total 1600.
            Assert.Equal(new[] { "100", "1500", "1600" }, Column(grids[0], 1));
            Assert.Equal(new[] { "华东公司(001)", "华南公司(002)", "合计" }, Column(grids[1], 0));
            // Per organisation me_f: 001 has 130 + 800 = 930, 002 has 600, total 1530.
            Assert.Equal(new[] { "930", "600", "1530" }, Column(grids[1], 4));
            // Column 2 sums md per organisation: 50 + 0 = 50 and 100, total 150.
            Assert.Equal(new[] { "50", "100", "150" }, Column(grids[1], 2));
            // In both grids column 4 uses currency format and is right-aligned.
            Assert.All(grids, g => Assert.Equal(new object[] { "C", DataGridViewContentAlignment.MiddleRight }, new object[] { g.Columns[4].DefaultCellStyle.Format, g.Columns[4].DefaultCellStyle.Alignment }));
            Assert.All(grids, g => Assert.Empty(g.SelectedCells));

            string heading = Find<Label>(page).Single().Text;
            // The heading names the organisation by its gc code G01 and contains 130 and 1400 in
            // N2 format.
            Assert.Contains("华东公司(G01)", heading);
            Assert.Contains(130.0.ToString("N2"), heading);
            Assert.Contains(1400.0.ToString("N2"), heading);
        }

        [Fact]
        public void NoRows_HidesChart_WithTheNoDataPoint_AndEmptyGrids()
        {
            UserControl_daily page = Open();

            Chart chart = Find<Chart>(page).Single();
            // With no rows the chart is hidden but still holds a single no-data point.
            Assert.False(chart.Visible);
            Assert.Equal("无数据#PERCENT{P2}", chart.Series["data"].Points.Single().LegendText);
            // Every grid's first column is empty, so no total row is added either.
            Assert.All(Find<DataGridView>(page), g => Assert.Empty(Column(g, 0)));
        }
    }
}
