using System.Windows.Forms;
using UFIDA.U8.Portal.Proxy.editors;
using UFIDA.U8.Portal.Framework.MainFrames;
using UFIDA.U8.Portal.Proxy.Actions;
using UFSoft.U8.Framework.Login.UI;

namespace UFIDA.U8.Portal.GarmeTor.dailyCapital
{
    /// <summary>
    /// Portal editor wrapper; it holds the title and editor references that the portal sets.
    /// </summary>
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

        /// <summary>
        /// Always returns true, so closing the editor is never blocked.
        /// </summary>
        public bool CloseEvent()
        {
            return true;
        }
        /// <summary>
        /// usercontrol1 is never assigned in this class, so this throws if it is ever called.
        /// </summary>
        private void pnlPlayerList_Scroll(object sender, ScrollEventArgs e)
        {
            usercontrol1.VerticalScroll.Value = e.NewValue;
        }

        /// <summary>
        /// Returns null, so the editor gets no toolbar actions.
        /// </summary>
        public UFIDA.U8.Portal.Proxy.Actions.NetAction[] CreateToolbar(UFSoft.U8.Framework.Login.UI.clsLogin login)
        {
            return null;
        }
    }
}
