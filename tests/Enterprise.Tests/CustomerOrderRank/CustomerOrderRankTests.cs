using System;
using System.Drawing;
using System.Linq;
using UFIDA.U8.Portal.GarmeTor.WelroDor.CustomerOrderRank;
using Xunit;

namespace Enterprise.Tests.CustomerOrderRank
{
    /// <summary>
    /// 客户订货排名：门户调 CallFunction 再向页面要控件；表格显示本月前 10 名（每名前一空行）、
    /// 一空行与"其他客户"行；占比文字变成条形图；列宽随表格宽度；本季、本年按钮重查。
    /// </summary>
    public class CustomerOrderRankTests
    {
        [Fact]
        public void MenuCall_ShowsTop10WithOtherRow_ButtonsReloadPeriods()
        {
            using (var f = new RankFixture())
            {
                // Two orders for the same customer add up to 500, so customers are ranked by their
                // summed amount.
                f.Order("001", "甲", "I", "i", 300, f.Today);
                f.Order("001", "甲", "I", "i", 200, f.Today);
                for (int i = 1; i <= 10; i++)
                    f.Order("001", "客户" + i, "I", "i", 50, f.Today);
                // Organisation 999 is not registered, so its large order is expected to be left
                // out of every period.
                f.Order("999", "未登记组织", "I", "i", 9000, f.Today);
                f.Order("001", "季客户", "I", "i", 2000, f.SameQuarter);
                f.Order("001", "年客户", "I", "i", 8000, f.SameYear);
                // Last year's order must not appear in any period, including the year view.
                f.Order("001", "去年客户", "I", "i", 9000, f.Today.AddYears(-1));
                f.Open(new MyLoginable4CustomerOrderRank());
                Assert.IsType<RptCustomerOrderRankUserControl>(f.Page);
                Assert.Equal("客户订货排名", f.Frame.Text);

                // 11 名客户共 1000：前 10 名 950，各前一空行，再一空行与"其他客户" 50（5%）
                var rows = f.Grid.Rows;
                // Month totals: 500 plus ten customers at 50 gives 1000. The top ten hold 500 + 9
                // × 50 = 950, and each has a blank row before it, giving 20 rows. One more blank
                // row and the other row (50, 5%) give 22.
                Assert.Equal(22, rows.Count);
                Assert.Equal(DBNull.Value, rows[0].Cells["客户"].Value);
                Assert.Equal(new object[] { "1", "甲", 500.0, "50.00%" }, Enumerable.Range(0, 4).Select(i => rows[1].Cells[i].Value));
                Assert.Equal("10", rows[19].Cells["排名"].Value);
                Assert.Equal(DBNull.Value, rows[20].Cells["客户"].Value);
                Assert.Equal(new object[] { DBNull.Value, "其他客户", 50.0, "5.00%" }, Enumerable.Range(0, 4).Select(i => rows[21].Cells[i].Value));

                // 占比文字变成条形图：50% 的条占 100 像素宽图的左 50 像素；空行没有图
                Bitmap bar = (Bitmap)rows[1].Cells["订单金额(元)"].Appearance.ImageBackground;
                // Counts the non-transparent pixels across the middle row of the bar: a 50% share
                // should fill 50 pixels.
                Assert.Equal(50, Enumerable.Range(0, bar.Width).Count(x => bar.GetPixel(x, bar.Height / 2).A > 0));
                Assert.Null(rows[0].Cells["订单金额(元)"].Appearance.ImageBackground);

                // 列宽按 1:3:4:2 随表格宽度
                foreach (int width in new[] { 1000, 800 })
                {
                    f.Frame.ClientSize = new Size(width, 600);
                    // The integer division comes first, so at width 1000 column 1 is 100 × 3 = 300
                    // and column 2 is 400.
                    Assert.Equal(f.Grid.Width / 10 * 3, f.Grid.DisplayLayout.Bands[0].Columns[1].Width);
                    Assert.Equal(f.Grid.Width / 10 * 4, f.Grid.DisplayLayout.Bands[0].Columns[2].Width);
                }

                f.Click("btn_Season");
                Assert.Equal("季客户", f.Grid.Rows[1].Cells["客户"].Value);
                f.Click("btn_year");
                Assert.Equal("年客户", f.Grid.Rows[1].Cells["客户"].Value);
                // The year has 13 customers totalling 11000. The top ten are 8000, 2000, 500 and
                // seven at 50 (10850), which leaves 150 for the other row.
                Assert.Equal(150.0, f.Grid.Rows[21].Cells["订单金额(元)"].Value); // 13 名取前 10：11000 - 10850
                f.Click("btn_month");
                Assert.Equal("甲", f.Grid.Rows[1].Cells["客户"].Value);
            }
        }
    }
}
