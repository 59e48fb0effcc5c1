/*
 * Supplies the portal with the daily cash page. CreateControl builds a UserControl_daily and a
 * DataService that receives the login MyLoginable stored at sign-in. Loading the data waits for
 * the control's Load event, where Init fills the chart and grids and SetTitle then receives the
 * organisation name and the 1001 and 1002 balances. The other members hold the editor input, part
 * and title that the portal sets, return true from CloseEvent and supply no toolbar.
 */
using System.Windows.Forms;
using UFIDA.U8.Portal.Proxy.editors;
using UFIDA.U8.Portal.Framework.MainFrames;
using UFIDA.U8.Portal.Proxy.Actions;
using UFSoft.U8.Framework.Login.UI;

namespace UFIDA.U8.Portal.GarmeTor.dailyCapital
{
    public class MyNetUserControl : INetUserControl
    {
        private UserControl_daily usercontrol1;
        private IEditorInput _editInput;
        private IEditorPart _editPart;
        private string _title;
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
               return _editPart;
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

        public bool CloseEvent()
        {
            return true;
        }
        /// <summary>
        /// usercontrol1 is set by CreateControl, so this throws if it is called before the portal asks for the control.
        /// </summary>
        private void pnlPlayerList_Scroll(object sender, ScrollEventArgs e)
        {
            usercontrol1.VerticalScroll.Value = e.NewValue;
        }

        /// <summary>
        /// 门户要显示页面时调用：建资金日报控件，交给它登录的账套；控件加载（显示）时才取数据建图表和表格，表格的格式设置才不会在门户放置页面时丢掉。
        /// </summary>
        public Control CreateControl()
        {
            usercontrol1 = new UserControl_daily();
            DataService dataService = new DataService();
            // Reads the static login set by MyLoginable.SubSysLogin; if that has not run,
            // gLoginable is null and this line throws.
            dataService.u8login = MyLoginable.GlobalParameters.gLoginable.Login;
            usercontrol1.Load += (s, e) =>
            {
                // SetTitle must follow Init, which fills sOrgName, f1001 and f1002; before Init
                // they hold an empty string and 0.
                dataService.Init(usercontrol1);
                usercontrol1.SetTitle(dataService.sOrgName, dataService.f1001, dataService.f1002);
            };
            return usercontrol1;
        }

        public UFIDA.U8.Portal.Proxy.Actions.NetAction[] CreateToolbar(UFSoft.U8.Framework.Login.UI.clsLogin login)
        {
            return null;
        }
    }
}
