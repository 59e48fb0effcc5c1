/*
 * Checks the sales-ranking page through RankFixture. Orders are seeded for two organisations and
 * for this month, this quarter and this year. The page is opened through the login class, and the
 * test then reads grid rows, the share bar image, and column widths after resizing, and re-runs
 * the query through the three period buttons.
 */
using System;
using System.Drawing;
using System.Linq;
using Enterprise.Tests.CustomerOrderRank;
using UFIDA.U8.Portal.GarmeTor.WelroDor.RptSaleRank;
using Xunit;

namespace Enterprise.Tests.RptSaleRank
{
    /// <summary>
    /// 商品销售排行：门户调 CallFunction 再向页面要控件；本月前 10 种商品（每种前一空行）、
    /// 一空行与"其他商品"行；占比条形图；列宽随表格宽度；本季、本年按钮重查。
    /// </summary>
    public class SaleRankTests
    {
        [Fact]
        public void MenuCall_ShowsTop10ProductsWithOtherRow_ButtonsReloadPeriods()
        {
            using (var f = new RankFixture())
            {
                // A01 has 150 plus 100, or 250, across two customers, which makes it the largest
                // entry. The ten B products at 25 each add another 250, for a total of 500.
                f.Order("001", "c", "A01", "甲品", 150, f.Today);
                f.Order("001", "d", "A01", "甲品", 100, f.Today);
                for (int i = 1; i <= 10; i++)
                    f.Order("001", "c", "B" + i, "商品" + i, 25, f.Today);
                // The order under organisation 999 is large but must not appear, and the quarter
                // and year orders fall outside the current month.
                f.Order("999", "c", "X", "未登记组织", 9000, f.Today);
                f.Order("001", "c", "Q", "季商品", 2000, f.SameQuarter);
                f.Order("001", "c", "Y", "年商品", 8000, f.SameYear);
                f.Open(new MyLoginable4SaleRank());
                Assert.IsType<RptSaleRankUserControl>(f.Page);
                Assert.Equal("商品销售排行", f.Frame.Text);

                // 11 种商品共 500：前 10 种 475，各前一空行，再一空行与"其他商品" 25（5%）
                var rows = f.Grid.Rows;
                // Ten products each take a blank row and a data row, making 20 rows. One more
                // blank row and the "other" row bring the count to 22.
                Assert.Equal(22, rows.Count);
                Assert.Equal(DBNull.Value, rows[0].Cells["商品名称"].Value);
                // A01 ranks first: 250 of 500 gives "50.00%".
                Assert.Equal(new object[] { "1", "A01", "甲品", 250.0, "50.00%" }, Enumerable.Range(0, 5).Select(i => rows[1].Cells[i].Value));
                Assert.Equal("其他商品", rows[21].Cells["商品名称"].Value);
                Assert.Equal(25.0, (double)rows[21].Cells["订单金额(元)"].Value, 6);
                Assert.Equal("5.00%", rows[21].Cells["占比%"].Value);

                // rows[3] is the second product at 25, a 5% share. Its bar has exactly 5
                // non-transparent pixels along the middle scanline.
                Bitmap bar = (Bitmap)rows[3].Cells["订单金额(元)"].Appearance.ImageBackground;
                Assert.Equal(5, Enumerable.Range(0, bar.Width).Count(x => bar.GetPixel(x, bar.Height / 2).A > 0));

                // 列宽按 1:2:3:3:1 随表格宽度
                foreach (int width in new[] { 1000, 800 })
                {
                    f.Frame.ClientSize = new Size(width, 600);
                    // Columns 1 and 3 take 2/10 and 3/10 of the grid width. For a grid 1000 wide
                    // that is 200 and 300.
                    Assert.Equal(f.Grid.Width / 5, f.Grid.DisplayLayout.Bands[0].Columns[1].Width);
                    Assert.Equal(f.Grid.Width / 10 * 3, f.Grid.DisplayLayout.Bands[0].Columns[3].Width);
                }

                // Each button re-queries the grid, and row 1 then shows the only product of that
                // period that outranks the others.
                f.Click("btn_Season");
                Assert.Equal("季商品", f.Grid.Rows[1].Cells["商品名称"].Value);
                f.Click("btn_year");
                Assert.Equal("年商品", f.Grid.Rows[1].Cells["商品名称"].Value);
                f.Click("btn_month");
                Assert.Equal("甲品", f.Grid.Rows[1].Cells["商品名称"].Value);
            }
        }
    }
}
