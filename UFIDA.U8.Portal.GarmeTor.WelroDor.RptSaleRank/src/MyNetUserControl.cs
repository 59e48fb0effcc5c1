/*
 * Adapts the sales-rank report to the portal's INetUserControl contract. The portal sets the
 * editor input, part and title, then calls CreateControl. CreateControl builds a
 * RptSaleRankUserControl, hands it the login saved by MyLoginable4SaleRank and loads the current
 * month's rows. CloseEvent always allows closing, and CreateToolbar returns null.
 */
using System.Windows.Forms;
using UFIDA.U8.Portal.Proxy.editors;
using UFIDA.U8.Portal.Proxy.Actions;
using UFIDA.U8.Portal.Framework.MainFrames;
using UFSoft.U8.Framework.Login.UI;

namespace UFIDA.U8.Portal.GarmeTor.WelroDor.RptSaleRank
{
    public class MyNetUserControl : INetUserControl
    {
        /// <summary>
        /// This stays null until CreateControl builds the report control.
        /// </summary>
        BaseRankUserControl rptUserControl = null;
        IEditorInput _editInput = null;
        IEditorPart _editPart = null;
        string _title;

        public IEditorInput EditorInput
        {
            get
            {
                return _editInput;
            }
            set
            {
                _editInput = value;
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
                _editPart = value;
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

        /// <summary>
        /// Returning true lets the page close with no confirmation or cleanup step.
        /// </summary>
        public bool CloseEvent()
        {
            return true;
        }

        /// <summary>
        /// rptUserControl is set by CreateControl, so this throws if it fires before the portal asks
        /// for the control. The scroll position is copied across unchanged.
        /// </summary>
        private void pnlPlayerList_Scroll(object sender, ScrollEventArgs e)
        {
            rptUserControl.VerticalScroll.Value = e.NewValue;
        }

        /// <summary>
        /// 门户要显示页面时调用：建商品销售排行控件，交给它登录的账套并加载数据。
        /// </summary>
        public Control CreateControl()
        {
            rptUserControl = new RptSaleRankUserControl();
            // The login comes from the instance that SubSysLogin stored.
            rptUserControl.SetLogin(MyLoginable4SaleRank.GlobalParameters.gLoginable.Login);
            // SetLogin must come first, because InitData builds its data picker from the stored
            // login.
            rptUserControl.InitData();
            return rptUserControl;
        }

        /// <summary>
        /// 框架必须实现的方法。是否根据需要创建工具条按钮的实现。
        /// 如果返回null，则此功能还是由框架定制。如果返回空数组，则由自己实现。
        /// 如果含有元素个数的数组，则由自己实现添加。
        /// </summary>
        /// <param name="login">图元用来关联login的对象</param>
        /// <returns>网页工具条栏的按钮</returns>
        public NetAction[] CreateToolbar(clsLogin login)
        {
            return null;
        }
    }
}
