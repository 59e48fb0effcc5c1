/*
 * Hosts a ranking report: a title label, three period buttons and a white panel that receives an
 * UltraGrid. Callers must call SetLogin before InitData, because InitData sets up help from the
 * login object and would throw on a null login. InitData places the grid, applies appearances and
 * hooks resizing to the SetColumnWidth override point. Each period button click runs a virtual
 * handler whose base version moves the red highlight to that button.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Infragistics.Win.UltraWinGrid;
using UFIDA.U8.Portal.GarmeTor.WelroDor.Properties;
using U8Login;


namespace UFIDA.U8.Portal.GarmeTor.WelroDor
{
    public partial class BaseRankUserControl : UserControl
    {
        protected UltraGrid grid1 = new UltraGrid();
        protected U8Login.clsLogin u8login;
        public BaseRankUserControl()
        {
            this.InitializeComponent();
        }
        protected void SetReportName(string name)
        {
            this.lb_rptName.Text = name;
        }
        public virtual void SetLogin(U8Login.clsLogin u8login)
        {
            this.u8login = u8login;
        }
        public virtual void InitData()
        {
            this.pl_chart.Controls.Add(grid1);
            grid1.Dock = DockStyle.Fill;
            grid1.Location = new Point(0, 0);
            grid1.Name = "rptGrid";
            // With Dock set to Fill, the panel's layout overrides this size; for a 906x444 panel
            // this line gives 896x442.
            grid1.Size = new Size(grid1.Parent.Size.Width-10, grid1.Parent.Size.Height-2);
            grid1.TabIndex = 0;
            grid1.DisplayLayout.BorderStyle = Infragistics.Win.UIElementBorderStyle.None;
             
            //设置背景颜色
            UserWhiteBackGround();
            InitHelpComponent();
            GridAppearancesController.SetDefaultAppearances(grid1);
            // After this, every grid resize calls SetColumnWidth, which does nothing here;
            // subclasses override it to fit their columns.
            grid1.SizeChanged += grid1_SizeChanged;
        }
        protected virtual void InitHelpComponent()
        {
            // Builds the help file path from the install path and language region, so a region of
            // "zh-CN" opens help\GC_zh-CN.chm.
            helpProvider1.HelpNamespace = u8login.GetIstallPath() + "\\help\\GC_"+u8login.LanguageRegion+".chm";
            helpProvider1.SetHelpNavigator(this, HelpNavigator.TopicId);
            helpProvider1.SetHelpKeyword(this, "300000011");
        }
        protected void grid1_SizeChanged(object sender, EventArgs e)
        {
            this.SetColumnWidth();
        }
        protected virtual void SetColumnWidth()
        {

        }
        /// <summary>
        /// Removes cell, header and row borders; overrides should call this base version to keep
        /// that flat look.
        /// </summary>
        protected virtual void SetCellColorAndStyle()
        {
            //Header样式
            grid1.DisplayLayout.Override.BorderStyleCell = Infragistics.Win.UIElementBorderStyle.None;
            grid1.DisplayLayout.Override.BorderStyleHeader = Infragistics.Win.UIElementBorderStyle.None;
            grid1.DisplayLayout.Override.BorderStyleRow = Infragistics.Win.UIElementBorderStyle.None;
        }
        private void UserWhiteBackGround()
        {
            this.BackColor = Color.White;
        }
        /// <summary>
        /// Overrides that skip the base call leave the button highlight unchanged.
        /// </summary>
        protected virtual void btn_month_Click(object sender, EventArgs e)
        {

            this.ButtonClickChange(btn_month);
        }
        protected virtual void btn_quarter_Click(object sender, EventArgs e)
        {
            this.ButtonClickChange(btn_Season);
        }
        protected virtual void btn_year_Click(object sender, EventArgs e)
        {
            this.ButtonClickChange(btn_year);
        }
        private void ButtonClickChange(Button button)
        {
            // Resetting all three buttons before highlighting one leaves exactly one red button,
            // as the designer does for month at start.
            btn_month.Image = btn_Season.Image = btn_year.Image = Resources.btnGray;
            btn_month.ForeColor = btn_Season.ForeColor = btn_year.ForeColor = Color.Gray;
            button.Image = Resources.buttonRed;
            button.ForeColor = Color.Red;
        }
    }
}
