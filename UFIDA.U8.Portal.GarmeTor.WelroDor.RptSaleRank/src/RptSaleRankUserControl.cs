/*
 * Shows the top-ten product sales report as a grid. InitData names the report, fetches the current
 * month's rows through RptSaleRankDataPicker, binds them, sizes the columns and draws a share
 * image in each order amount cell. The month, quarter and year buttons repeat the fetch, bind and
 * colouring for their date dimension, but they do not resize the columns. SetLogin must run before
 * InitData or any button, since every fetch builds its picker from u8login.
 */
using System.ComponentModel;
using UFIDA.U8.Portal.GarmeTor.DataService;
using System;
using Infragistics.Win.UltraWinGrid;

namespace UFIDA.U8.Portal.GarmeTor.WelroDor.RptSaleRank
{
    public class RptSaleRankUserControl : BaseRankUserControl
    {
        /// <summary>
        /// InitData passes this to SetReportName as the heading of the report.
        /// </summary>
        private const string rptName = "商品销售排行（TOP10）";

        private System.ComponentModel.IContainer components = null;

        #region  初始化UserControl

        public RptSaleRankUserControl()
        {
            InitializeComponent();
        }

        public override void SetLogin(U8Login.clsLogin u8login)
        {
            // This only stores the login. Each fetch later creates a new data picker from it.
            this.u8login = u8login;
        }
        public override void InitData()
        {
            this.SetReportName(rptName);
            base.InitData();
            IGetData getData = new RptSaleRankDataPicker(this.u8login);
            //得到数据
            this.grid1.DataSource = getData.GetData(DateDimension.Month);
            this.grid1.DataBind();

            //自动调整列宽，表格的格式
            SetColumnWidth();
            //改变单元格颜色
            SetCellColorAndStyle();

            GridAppearancesController.SetDifferentColor(grid1);
        }

        /// <summary>
        /// 初始化帮助组件
        /// </summary>
        protected override void InitHelpComponent()
        {
            base.InitHelpComponent();
            helpProvider1.SetHelpKeyword(this, "30000009");
        }

        /// <summary>
        /// 自动调整列宽
        /// </summary>
        protected override void SetColumnWidth()
        {
            base.SetColumnWidth();

            // The shares are 1/10, 1/5, 3/10, 3/10 and 1/10 of the width, with integer division
            // first. For example, width 1005 gives 100, 201, 300, 300 and 100, which totals 1001.
            // The bound table needs at least five columns in this order. This runs from InitData
            // and on every resize of the grid, with the width at that moment.
            int width = this.grid1.Width;
            grid1.DisplayLayout.Bands[0].Columns[0].Width = width / 10;
            grid1.DisplayLayout.Bands[0].Columns[1].Width = width / 5;
            grid1.DisplayLayout.Bands[0].Columns[2].Width = width / 10 * 3;
            grid1.DisplayLayout.Bands[0].Columns[3].Width = width / 10 * 3;
            grid1.DisplayLayout.Bands[0].Columns[4].Width = width / 10;
            // Only the fourth column gets a thousands-separated, two-decimal format, so 12345.6
            // shows as 12,345.60. The first and fifth columns are centred both ways.
            this.grid1.DisplayLayout.Bands[0].Columns[3].Format = "#,##0.00";
            this.grid1.DisplayLayout.Bands[0].Columns[0].CellAppearance.TextHAlign = Infragistics.Win.HAlign.Center;
            this.grid1.DisplayLayout.Bands[0].Columns[0].CellAppearance.TextVAlign = Infragistics.Win.VAlign.Middle;
            this.grid1.DisplayLayout.Bands[0].Columns[4].CellAppearance.TextHAlign = Infragistics.Win.HAlign.Center;
            this.grid1.DisplayLayout.Bands[0].Columns[4].CellAppearance.TextVAlign = Infragistics.Win.VAlign.Middle;
        }

        /// <summary>
        /// 改变单元格颜色
        /// </summary>
        protected override void SetCellColorAndStyle()
        {
            base.SetCellColorAndStyle();
            float percent;
            string percentString;
            // Each row gets the centred image style, even one that later skips the image.
            foreach (UltraGridRow row in grid1.Rows)
            {
                row.Cells["订单金额(元)"].Appearance.ImageBackgroundStyle = Infragistics.Win.ImageBackgroundStyle.Centered;

                // Percent is reset for each row, so one row's share never carries over to the
                // next.
                percent = 0;
                if (row.Cells["占比%"] != null)
                {
                    // The last character is dropped before parsing, so a value of "12.5%" yields
                    // 12.5.
                    percentString = row.Cells["占比%"].Value.ToString();
                    // An empty value skips the row with continue, so that row gets no background
                    // image. A null cell instead leaves percent at 0.
                    if (!string.IsNullOrEmpty(percentString))
                        percent = float.Parse(percentString.Substring(0, percentString.Length - 1));
                    else
                        continue;
                }
                // ImageHelper.GetImage turns the row's share into the cell's background image.
                row.Cells["订单金额(元)"].Appearance.ImageBackground = ImageHelper.GetImage(percent);
            }
            // GridAppearancesController colours the whole grid after the per-row changes.
            GridAppearancesController.SetDifferentColor(grid1);
        }

        /// <summary>
        /// 获取本月的销售排行数据
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected override void btn_month_Click(object sender, EventArgs e)
        {
            // The base handler runs first, and then the month rows replace the current data
            // source.
            base.btn_month_Click(sender, e);

            IGetData getData = new RptSaleRankDataPicker(this.u8login);
            //得到数据
            this.grid1.DataSource = getData.GetData(DateDimension.Month);
            this.grid1.DataBind();
            //改变单元格颜色
            SetCellColorAndStyle();
        }

        /// <summary>
        /// 获取本季度的销售排行数据
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected override void btn_quarter_Click(object sender, EventArgs e)
        {
            base.btn_quarter_Click(sender, e);

            IGetData getData = new RptSaleRankDataPicker(this.u8login);
            //得到数据
            this.grid1.DataSource = getData.GetData(DateDimension.Quarter);
            this.grid1.DataBind();
            //改变单元格颜色
            SetCellColorAndStyle();
        }

        /// <summary>
        /// 获取本年度的销售排行数据
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected override void btn_year_Click(object sender, EventArgs e)
        {
            base.btn_year_Click(sender, e);

            IGetData getData = new RptSaleRankDataPicker(this.u8login);
            //得到数据
            this.grid1.DataSource = getData.GetData(DateDimension.Year);
            this.grid1.DataBind();
            //改变单元格颜色
            SetCellColorAndStyle();
        }

        #endregion

        #region Windows Form Designer generated code

        /// <summary> 
        /// 清理所有正在使用的资源。
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The designer container is released only on an explicit Dispose, not from a
            // finalizer. The base class then releases the rest.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region 组件设计器生成的代码

        /// <summary> 
        /// 设计器支持所需的方法 - 不要使用代码编辑器修改
        /// 此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        }

        #endregion

        #endregion
    }
}
