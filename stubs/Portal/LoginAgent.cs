// 替身：门户的登录代理（UFIDA.U8.Portal.Proxy.PortalDataAgents）。经登录替身登录账套，
// 得到插件要用的 COM 登录对象。
using System;
using UFSoft.U8.Framework.Login.UI;

namespace UFIDA.U8.Portal.Proxy.PortalDataAgents
{
    public static class LoginAgent
    {
        /// <summary>以用户 userId 登录账套 account（"账套号" 或 "数据源@账套号"），今天为登录日期；失败时抛出登录的错误说明。</summary>
        public static U8Login.clsLogin Login(string account, string userId)
        {
            clsLogin netLogin = new clsLogin();
            if (!netLogin.login("GC", userId, string.Empty, "127.0.0.1", DateTime.Today.ToString("yyyy-MM-dd"), account, "zh-CN", false))
                throw new Exception(netLogin.ErrDescript);
            U8Login.clsLogin u8login = new U8Login.clsLogin();
            u8login.ConstructLoginEx(netLogin.userToken, netLogin.GetLoginInfo());
            return u8login;
        }
    }
}
