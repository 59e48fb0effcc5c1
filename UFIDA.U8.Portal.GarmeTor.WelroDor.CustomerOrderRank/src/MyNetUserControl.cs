/*
 * Adapts the ranking report to the portal's INetUserControl contract. The portal sets EditorInput,
 * EditorPart and Title, then calls CreateControl, which builds the
 * RptCustomerOrderRankUserControl, hands it the login held by the registered
 * MyLoginable4CustomerOrderRank and loads its data. No toolbar is supplied, and CloseEvent always
 * returns true, so closing is never refused.
 */
using UFIDA.U8.Portal.Framework.MainFrames;
using UFIDA.U8.Portal.Proxy.editors;
using UFIDA.U8.Portal.Proxy.Actions;

namespace UFIDA.U8.Portal.GarmeTor.WelroDor.CustomerOrderRank
{
    public class MyNetUserControl : INetUserControl
    {
        public string menuId;

        /// <summary>
        /// Declared as the base type so the scroll handler can reach the report; it stays null
        /// until CreateControl runs.
        /// </summary>
        private BaseRankUserControl rptUserControl = null;
        private IEditorInput _editInput = null;
        private IEditorPart _editPart = null;
        private string _title;

        #region INetUserControl 成员
        public IEditorInput EditorInput
        {
            get
            {
                return this._editInput;
            }
            set
            {
                this._editInput = value;
            }
        }

        public IEditorPart EditorPart
        {
            get
            {
                return this._editPart;
            }
            set
            {

                this._editPart = value;
            }
        }

        public string Title
        {
            get
            {
                return _title;
            }
            set
            {
                _title = value;
            }
        }

        public bool CloseEvent()
        {
            return true;
        }

        private void pnlPlayerList_Scroll(object sender, System.Windows.Forms.ScrollEventArgs e)
        {
            rptUserControl.VerticalScroll.Value = e.NewValue;
        }

        /// <summary>
        /// 门户要显示页面时调用：建客户订货排名控件，交给它登录的账套并加载数据。
        /// </summary>
        public System.Windows.Forms.Control CreateControl()
        {
            rptUserControl = new RptCustomerOrderRankUserControl();
            // Throws if SubSysLogin has not yet registered the loginable, since gLoginable is then
            // null.
            rptUserControl.SetLogin(MyLoginable4CustomerOrderRank.GlobalParameters.gLoginable.Login);
            // SetLogin has to come first, because InitData builds its data picker from the stored
            // login.
            rptUserControl.InitData();
            return rptUserControl;
        }

        //网页模式下，通过此方法设置工具栏。
        public UFIDA.U8.Portal.Proxy.Actions.NetAction[] CreateToolbar(UFSoft.U8.Framework.Login.UI.clsLogin login)
        {
            return null;            
        }
        #endregion
    }
}
