// 替身：门户宿主程序的入口。用法：mono Portal.exe <插件.dll> <NetLoginable 类全名> <菜单编号> [账套]
// 以用户 demo 登录账套（默认 001，设置见登录替身的 LoginSettings.xml），再加载插件、打开菜单。
using System;
using System.Reflection;
using System.Windows.Forms;
using UFIDA.U8.Portal.Framework.MainFrames;
using UFIDA.U8.Portal.Proxy.PortalDataAgents;
using UFIDA.U8.Portal.Proxy.supports;

namespace UFIDA.U8.Portal
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("用法：mono Portal.exe <插件.dll> <NetLoginable 类全名> <菜单编号> [账套]");
                return 2;
            }
            PortalFrame frame = new PortalFrame();
            Assembly plugin = Assembly.LoadFrom(args[0]);
            NetLoginable loginable = (NetLoginable)Activator.CreateInstance(plugin.GetType(args[1], true));
            loginable.Frame = frame;
            loginable.Login = LoginAgent.Login(args.Length > 3 ? args[3] : "001", "demo");
            if (!loginable.SubSysLogin())
            {
                Console.Error.WriteLine("子系统登录失败");
                return 1;
            }
            loginable.CallFunction(args[2], args[2], string.Empty, string.Empty);
            Application.Run(frame);
            loginable.SubSysLogOff();
            return 0;
        }
    }
}
