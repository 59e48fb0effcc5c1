/*
 * Builds a sales gross profit report panel with a title, a month-range and goods-classification
 * filter bar, and a data area. SetLogin keeps the login object for later use. InitData has to run
 * after construction, because the grid only appears once it places it in the data panel, filling
 * it read-only with row selection.
 */
using System.Windows.Forms;
using Infragistics.Win.UltraWinGrid;
using UFIDA.U8.Portal.Proxy.PortalDataAgents;





namespace UFIDA.U8.Portal.GarmeTor.WelroDor
{
    public partial class RptSaleGrossProfitAnalysisUserControl : UserControl
    {
  
        #region 成员变量
        /// <summary>
        /// Stays null until SetLogin is called.
        /// </summary>
        protected U8Login.clsLogin u8login;
        #endregion
        #region 函数，全局调用
         /// <summary>
        /// 开启线程需要的，调用登录信息 
        /// </summary>
        /// <param name="u8login"></param>
        internal void SetLogin(U8Login.clsLogin u8login)
        {
            this.u8login = u8login;
        }
        #endregion
        public RptSaleGrossProfitAnalysisUserControl()
        {
            InitializeComponent();
        }
        internal void InitData()
        {
            pl_data.Controls.Add(this.grid1);
            this.grid1.Dock = DockStyle.Fill;
            this.grid1.DisplayLayout.Override.AllowUpdate = Infragistics.Win.DefaultableBoolean.False;
            this.grid1.DisplayLayout.Override.CellClickAction = Infragistics.Win.UltraWinGrid.CellClickAction.RowSelect;
            
        }


    }
}
