// 替身：门户插件的基类 UFIDA.U8.Portal.Proxy.supports.NetLoginable。门户替身给它登录与主窗口，
// 再调 SubSysLogin 和 CallFunction；插件用 ShowEmbedControl 把页面交回门户。
using UFIDA.U8.Portal.Framework.MainFrames;
using UFIDA.U8.Portal.Proxy.editors;

namespace UFIDA.U8.Portal.Proxy.supports
{
    public class NetLoginable
    {
        /// <summary>显示内嵌页面的门户主窗口（门户替身设置）。</summary>
        public PortalFrame Frame { get; set; }

        /// <summary>门户登录的账套（COM 登录对象，插件交给报表控件）。</summary>
        public U8Login.clsLogin Login { get; set; }

        /// <summary>菜单调用；插件重写。</summary>
        public virtual object CallFunction(string cMenuId, string cMenuName, string cAuthId, string cCmdLine)
        {
            return null;
        }

        /// <summary>门户已登录（持有登录对象）即成功。</summary>
        public virtual bool SubSysLogin()
        {
            return Login != null;
        }

        public virtual bool SubSysLogOff()
        {
            return true;
        }

        /// <summary>把页面交给门户主窗口显示（门户替身只有内嵌显示一种方式）。</summary>
        public void ShowEmbedControl(INetUserControl control, string menuId, bool embedded)
        {
            Frame.ShowEmbedControl(control, menuId, embedded);
        }
    }
}
