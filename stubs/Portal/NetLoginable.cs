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

        /// <summary>菜单调用；插件重写。</summary>
        public virtual object CallFunction(string cMenuId, string cMenuName, string cAuthId, string cCmdLine)
        {
            return null;
        }

        public virtual bool SubSysLogin()
        {
            return true;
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
