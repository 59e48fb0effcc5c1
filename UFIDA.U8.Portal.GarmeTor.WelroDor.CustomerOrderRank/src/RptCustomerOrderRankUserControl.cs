/*
 * Ranking grid of the top customers by order amount, built on BaseRankUserControl. InitData names
 * the report, fetches the current month's rows through RptCustomerOrderRankDataPicker, binds them,
 * sizes the columns and draws a percentage bar behind each amount. The month, quarter and year
 * buttons repeat the fetch and bind for their own period and redraw the bars. u8login must be set
 * through SetLogin before InitData or any button is used.
 */
using System;
using System.Data;
using Infragistics.Win;
using Infragistics.Win.UltraWinGrid;
using System.Windows.Forms;
using UFIDA.U8.Portal.GarmeTor.DataService;
using UFIDA.U8.Portal.GarmeTor.DataService.GetData;

namespace UFIDA.U8.Portal.GarmeTor.WelroDor.CustomerOrderRank
{
    /// <summary>
    /// 客户订货排名报表
    /// </summary>
    public partial class RptCustomerOrderRankUserControl : BaseRankUserControl
    {
        private const string rptName = "客户订货排名（TOP10）";

        public RptCustomerOrderRankUserControl()
        {
            InitializeComponent();
        }

        public override void SetLogin(U8Login.clsLogin u8login)
        {
            this.u8login = u8login;
        }

        public override void InitData()
        {
            this.SetReportName(rptName);
            base.InitData();
            IGetData GetObj;
            GetObj = new RptCustomerOrderRankDataPicker(u8login);
            grid1.DataSource = GetObj.GetData(DateDimension.Month);
            grid1.DataBind();
            // Columns are sized here and on every resize of the grid; the period buttons rebind without sizing.
            SetColumnWidth();
            SetCellColorAndStyle();
            GridAppearancesController.SetDifferentColor(grid1);
        }

        protected override void InitHelpComponent()
        {
            base.InitHelpComponent();
            //关联控件和帮助文本
            helpProvider1.SetHelpKeyword(this, "30000010");
        }
        #region "当前月／季／年"

        //当前月
        protected override void btn_month_Click(object sender, EventArgs e)
        {
            // The base handler runs before the data is replaced; each click builds a new data
            // picker from the stored login.
            base.btn_month_Click(sender, e);
            IGetData GetObj;
            GetObj = new RptCustomerOrderRankDataPicker(u8login);
            grid1.DataSource = GetObj.GetData(DateDimension.Month);
            grid1.DataBind();
            SetCellColorAndStyle();
        }

        //当前季度
        protected override void btn_quarter_Click(object sender, EventArgs e)
        {
            base.btn_quarter_Click(sender, e);
            IGetData GetObj;
            GetObj = new RptCustomerOrderRankDataPicker(u8login);
            grid1.DataSource = GetObj.GetData(DateDimension.Quarter);
            grid1.DataBind();
            SetCellColorAndStyle();
        }

        //当前年
        protected override void btn_year_Click(object sender, EventArgs e)
        {
            base.btn_year_Click(sender, e);
            IGetData GetObj;
            GetObj = new RptCustomerOrderRankDataPicker(u8login);
            grid1.DataSource = GetObj.GetData(DateDimension.Year);
            grid1.DataBind();
            SetCellColorAndStyle();
        }
        #endregion
        protected override void SetColumnWidth()
        {
            base.SetColumnWidth();
            // Widths are 1, 3, 4 and 2 tenths of the grid width with integer division done first,
            // so an 805-pixel grid gives 80, 240, 320 and 160 and the 5 leftover pixels go unused.
            // The bound table needs at least four columns, and column 2 gets the money format.
            int total = grid1.Width;
            grid1.DisplayLayout.Bands[0].Columns[0].Width = total / 10;
            grid1.DisplayLayout.Bands[0].Columns[1].Width = total / 10 * 3;
            grid1.DisplayLayout.Bands[0].Columns[2].Width = total / 10 * 4;
            grid1.DisplayLayout.Bands[0].Columns[3].Width = total / 10 * 2;
            grid1.DisplayLayout.Bands[0].Columns[2].Format = "#,##0.00";
            grid1.DisplayLayout.Bands[0].Columns[0].CellAppearance.TextHAlign = Infragistics.Win.HAlign.Center;
            grid1.DisplayLayout.Bands[0].Columns[0].CellAppearance.TextVAlign = Infragistics.Win.VAlign.Middle;
            grid1.DisplayLayout.Bands[0].Columns[3].CellAppearance.TextHAlign = Infragistics.Win.HAlign.Center;
            grid1.DisplayLayout.Bands[0].Columns[3].CellAppearance.TextVAlign = Infragistics.Win.VAlign.Middle;


        }

        protected override void SetCellColorAndStyle()
        {
            base.SetCellColorAndStyle();
            // For each row the share text, such as "25.5%", loses its last character and is parsed
            // as a float, giving 25.5, which ImageHelper.GetImage turns into the stretched
            // background of the amount cell.
            foreach (UltraGridRow row in this.grid1.Rows)
            {
                row.Cells["订单金额(元)"].Appearance.ImageBackgroundStyle = ImageBackgroundStyle.Stretched;
                float percent = 0;
                if (null != row.Cells["占比%"])
                {
                    string _percent = row.Cells["占比%"].Value.ToString();
                    // A row with an empty share gets no new background image, because continue
                    // skips the assignment; if the share cell check fails instead, the percent
                    // stays 0.
                    if (!string.IsNullOrEmpty(_percent))
                        percent = float.Parse(_percent.Substring(0, _percent.Length - 1));
                    else continue;
                }
                row.Cells["订单金额(元)"].Appearance.ImageBackground = ImageHelper.GetImage(percent);
            }
            GridAppearancesController.SetDifferentColor(grid1);
        }
    }
}
