// 替身：门户主窗口（UFIDA.U8.Portal.Framework.MainFrames）。只做一件事：向插件页面要控件，
// 铺满窗口显示，标题用插件设的 Title；关窗前问页面的 CloseEvent。
using System.Windows.Forms;
using UFIDA.U8.Portal.Proxy.editors;

namespace UFIDA.U8.Portal.Framework.MainFrames
{
    public class PortalFrame : Form
    {
        /// <summary>当前显示的插件页面。</summary>
        public INetUserControl Page { get; private set; }

        public PortalFrame()
        {
            Text = "门户";
            Size = new System.Drawing.Size(1200, 760);
            StartPosition = FormStartPosition.CenterScreen;
            FormClosing += (s, e) => e.Cancel = Page != null && !Page.CloseEvent();
        }

        public void ShowEmbedControl(INetUserControl page, string menuId, bool embedded)
        {
            Control control = page.CreateControl();
            control.Dock = DockStyle.Fill;
            Controls.Clear();
            Controls.Add(control);
            Text = page.Title;
            Page = page;
        }
    }
}
