/*
 * Checks that the gross-profit control starts with an empty pl_data panel and that InitData adds
 * exactly one fill-docked grid that cannot be edited and selects whole rows, with the
 * goods-classify filter present.
 */
using System.Linq;
using System.Windows.Forms;
using Infragistics.Win;
using Infragistics.Win.UltraWinGrid;
using UFIDA.U8.Portal.GarmeTor.WelroDor;
using Xunit;

namespace Enterprise.Tests.WelroDor
{
    /// <summary>
    /// 销售毛利分析控件：构造后只有报表名与筛选栏，InitData 把只读、整行选中的表格放进数据区。
    /// </summary>
    public class GrossProfitTests
    {
        [Fact]
        public void InitData_PlacesReadOnlyRowSelectGridInDataPanel()
        {
            using (var control = new RptSaleGrossProfitAnalysisUserControl())
            {
                // Before InitData the data panel has no child controls.
                Assert.Empty(control.Controls.Find("pl_data", false).Single().Controls);
                control.InitData();
                // Single fails unless InitData added exactly one control to the panel.
                var grid = (UltraGrid)control.Controls.Find("pl_data", false).Single().Controls.Cast<Control>().Single();
                Assert.Equal(DockStyle.Fill, grid.Dock);
                Assert.Equal(DefaultableBoolean.False, grid.DisplayLayout.Override.AllowUpdate);
                Assert.Equal(CellClickAction.RowSelect, grid.DisplayLayout.Override.CellClickAction);
                // Searching with true includes nested controls, so the filter box may sit inside
                // another container.
                Assert.NotNull(control.Controls.Find("cb_goodsclassify", true).SingleOrDefault());
            }
        }
    }
}
