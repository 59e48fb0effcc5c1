// 替身：表单运行时的宿主程序。登录（登录替身），载入单据插件，打开单据窗口。
// 用法：mono UFIDA.U8.UAP.Services.ReportResource.exe 插件DLL 插件类名 实体编号 表名 [用户 [数据源@账套号 [日期]]]
using System;
using System.Reflection;
using System.Windows.Forms;
using UFIDA.U8.UAP.UI.Runtime.Common;
using UFIDA.U8.UAP.UI.Runtime.Model;

namespace UFIDA.U8.UAP.UI.Runtime
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("用法：插件DLL 插件类名 实体编号 表名 [用户 [数据源@账套号 [日期]]]");
                return 2;
            }
            var netLogin = new UFSoft.U8.Framework.Login.UI.clsLogin();
            if (!netLogin.login("UAP", args.Length > 4 ? args[4] : "demo", "", "127.0.0.1", args.Length > 6 ? args[6] : DateTime.Today.ToString("yyyy-MM-dd"), args.Length > 5 ? args[5] : "001", "zh-CN", false))
            {
                Console.Error.WriteLine(netLogin.ErrDescript);
                return 1;
            }
            U8Login.clsLogin vbLogin = new U8Login.clsLogin();
            vbLogin.ConstructLoginEx(netLogin.userToken, null);
            var plugin = (ReceiptPluginBase)Activator.CreateInstance(Assembly.LoadFrom(args[0]).GetType(args[1], true));
            var voucher = new VoucherProxy(plugin, vbLogin, netLogin, args[2], args[3]);
            Application.EnableVisualStyles();
            Application.Run(new ReceiptForm(voucher, args[2] + " - " + vbLogin.cAccName));
            return 0;
        }
    }
}
