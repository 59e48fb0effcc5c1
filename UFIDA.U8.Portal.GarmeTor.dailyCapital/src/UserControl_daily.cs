/*
 * Lays out the daily capital page with a title label docked at the top and a 2×2 table filling the
 * rest. The chart spans the left 40% column, and two grids are stacked in the right column.
 * Callers fill the page after construction through SetTitle, AddChart, AddMsGrid1 and AddMsGrid2.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace UFIDA.U8.Portal.GarmeTor.dailyCapital
{
    /// <summary>
    /// 资金日报页面：上方标题（组织与库存现金、银行存款余额），左边环形图，右边上下两个表格。
    /// DataService.Init 把图表和表格放进来。
    /// </summary>
    public class UserControl_daily : UserControl
    {
        private readonly Label lblTitle = new Label();
        private readonly TableLayoutPanel layout = new TableLayoutPanel();

        public UserControl_daily()
        {
            BackColor = Color.White;
            layout.Dock = DockStyle.Fill;
            layout.ColumnCount = 2;
            layout.RowCount = 2;
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            lblTitle.Dock = DockStyle.Top;
            lblTitle.Height = 40;
            lblTitle.TextAlign = ContentAlignment.MiddleLeft;
            lblTitle.Font = new Font("微软雅黑", 12F);
            lblTitle.ForeColor = ColorTranslator.FromHtml("#0F616B");
            // layout is added before lblTitle, so the label docks first and takes the top 40
            // pixels while the table fills what remains. Adding them in the reverse order would
            // place the table under the label.
            Controls.Add(layout);
            Controls.Add(lblTitle);
        }

        /// <summary>标题：组织名称，1001 库存现金与 1002 银行存款的今日余额。</summary>
        public void SetTitle(string sOrgName, double f1001, double f1002)
        {
            // The N2 format uses the current culture's digit grouping with two decimals, so 1234.5
            // shows as 1,234.50.
            lblTitle.Text = string.Format("{0}    库存现金：{1:N2}    银行存款：{2:N2}", sOrgName, f1001, f1002);
        }

        public void AddChart(Chart chart)
        {
            chart.Dock = DockStyle.Fill;
            layout.Controls.Add(chart, 0, 0);
            // A row span of 2 lets the chart cover the whole left column.
            layout.SetRowSpan(chart, 2);
        }

        public void AddMsGrid1(DataGridView grid)
        {
            // Grid1 takes the upper half of the right column and Grid2 the lower half. They are
            // not docked here, so each grid keeps whatever size the caller gave it.
            layout.Controls.Add(grid, 1, 0);
        }

        public void AddMsGrid2(DataGridView grid)
        {
            layout.Controls.Add(grid, 1, 1);
        }
    }
}
