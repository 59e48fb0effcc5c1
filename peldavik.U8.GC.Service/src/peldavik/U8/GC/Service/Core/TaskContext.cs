/*
 * Holds one pair of U8 logins that a task runs under: a .NET clsLogin and the COM U8Login.clsLogin
 * built from its token. The constructor is private, so Init is the way to get an instance. Init
 * logs in to the group-control main account and points the static Context at that account's data
 * and ufsystem databases. Rebuild swaps both logins for another server, account and date. Reset
 * logs out and releases them, and the tasks call it when they are done with a context.
 */
using NLog;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using UFSoft.U8.Framework.LoginContext;
using peldavik.U8.GC.Entity;
using peldavik.U8.GC.Entity.Data;
using System.Data.SqlClient;
using UFSoft.U8.Framework.Login.UI;

namespace peldavik.U8.GC.Service.Core
{
    class TaskContext
    {
        /// <summary>
        /// Shared by all contexts. The GC sub-login in Init runs only when more than 60 minutes
        /// have passed since the last successful check. DateTime.MinValue makes the first Init
        /// always check.
        /// </summary>
        private static DateTime lastLicenseCheck = DateTime.MinValue;

        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// True only when this context's Init performed the GC sub-login, so that Reset logs out of
        /// GC. Rebuild clears it.
        /// </summary>
        private bool gcLogin = false;

        private TaskContext()
        {
        }

        public UFSoft.U8.Framework.Login.UI.clsLogin NetLogin { get; private set; }

        public U8Login.clsLogin VBLogin { get; private set; }

        /// <summary>
        /// True when the process was started with a -dev command-line argument; AutoUpdate then
        /// skips its route-code check.
        /// </summary>
        internal static bool DevelopMode => Environment.GetCommandLineArgs().Contains("-dev");

        /// <summary>
        /// Returns null instead of throwing on any failure. Before returning, it logs the error and
        /// releases whatever logins were already created.
        /// </summary>
        public static TaskContext Init()
        {
            UFSoft.U8.Framework.Login.UI.clsLogin netLogin = null;
            U8Login.clsLogin vbLogin = null;
            bool gcLogin = false;
            try
            {
                string sysConnStr = Context.GetSqlConnStr(null, null, "ufsystem");
                if (string.IsNullOrEmpty(sysConnStr)) throw new Exception("无法获取默认数据库连接。");

                string mainAccId = GroupData.GetMainAccount(sysConnStr);
                if (string.IsNullOrEmpty(mainAccId)) throw new Exception("无法获取集团管控主账套。");

                netLogin = new UFSoft.U8.Framework.Login.UI.clsLogin();

                if (!netLogin.login("DP", "asuser", "<ASUSER_PASSWORD>", "127.0.0.1", "1899-01-01", mainAccId, null, false))
                    throw new Exception(netLogin.ErrDescript);

                // Example: a last check 61 minutes ago runs SubLogin("GC") and sets gcLogin. A
                // check 30 minutes ago skips it and leaves gcLogin false.
                if ((DateTime.Now - lastLicenseCheck).TotalMinutes > 60)
                {
                    var login = netLogin.SubLogin("GC");
                    if (login == null)
                        throw new Exception($"GC加密检查失败：{netLogin.ErrDescript}");

                    lastLicenseCheck = DateTime.Now;
                    gcLogin = true;
                }

                var loginInfo = netLogin.GetLoginInfo();

                // 经 CoClass 创建登录组件（CLSID 72A6FADA-FE26-46BD-A921-BFD1179C1E1E），与按 CLSID 激活相同
                vbLogin = new U8Login.clsLogin();
                // The COM login is built from the .NET session's user token and login info, not
                // from a second password login.
                if (!vbLogin.ConstructLoginEx(netLogin.userToken, loginInfo)) throw new Exception("构造VBLogin对象失败。");

                var builder = new SqlConnectionStringBuilder(vbLogin.UFDataConnstringForNet);
                builder.InitialCatalog = "ufsystem";

                // Context is used through static members, so these connection settings apply to
                // all code that runs after this call. The ufsystem string is the data connection
                // with only the database switched.
                Context.Init(vbLogin.UFDataConnstringForNet, builder.ConnectionString, vbLogin.UfDbName);
                Context.MainSysConnStr = builder.ConnectionString;

                log.Info("服务环境初始化成功。");

                return new TaskContext()
                {
                    NetLogin = netLogin,
                    VBLogin = vbLogin,
                    gcLogin = gcLogin
                };
            }
            catch (Exception ex)
            {
                log.Error($"初始化服务环境错误：{ex}");
                // What was already logged in is logged out and released as Reset does.
                new TaskContext() { NetLogin = netLogin, VBLogin = vbLogin, gcLogin = gcLogin }.Reset();
                return null;
            }
        }

        /// <summary>
        /// Logs out sub-sessions, shuts down both logins and releases the COM object; errors are
        /// only warned so cleanup never throws, and the COM login is shut down even when the .NET
        /// logout throws.
        /// </summary>
        public void Reset()
        {
            try
            {
                try
                {
                    if (NetLogin != null)
                    {
                        // The GC sub-session is logged out only if this context opened it. The DP
                        // sub-session is logged out only while it still reports a task id.
                        if (gcLogin) NetLogin.SubLogout("GC");
                        if (!string.IsNullOrEmpty(NetLogin.GetTaskID("DP"))) NetLogin.SubLogout("DP");

                        NetLogin.ShutDown();
                    }
                }
                finally
                {
                    if (VBLogin != null)
                    {
                        VBLogin.ShutDown();
                        // Releases the runtime-callable wrapper's reference. VBLogin is then
                        // nulled, so a second Reset skips this block.
                        if (Marshal.IsComObject(VBLogin)) Marshal.ReleaseComObject(VBLogin);
                        VBLogin = null;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Warn($"注销登录对象异常：{ex}");
            }
        }

        /// <summary>
        /// 重新构造Login对象
        /// </summary>
        /// <param name="date"></param>
        /// <param name="user"></param>
        /// <param name="pwd"></param>
        /// <returns></returns>
        public void Rebuild(string appserver, string account, string date, string user, string pwd)
        {
            // Unlike Init, failures here throw. The old logins are released first, and gcLogin is
            // cleared because the new session opens no GC sub-login.
            Reset();
            gcLogin = false;

            if (string.IsNullOrEmpty(user))
            {
                user = "asuser";
                pwd = "<ASUSER_PASSWORD>";
            }

            NetLogin = new UFSoft.U8.Framework.Login.UI.clsLogin();
            // Logs in on the given application server and account (DataSource@AccId from the
            // caller) with the given business date. The user chosen above is applied only to the
            // login info further down.
            if (!NetLogin.login("DP", "asuser", "<ASUSER_PASSWORD>", appserver, date, account, null, false))
                throw new Exception(NetLogin.ErrDescript);

            NetLogin.SubLogin("DP");

            var loginInfo = NetLogin.GetLoginInfo();
            // The user's name is looked up in the account's database through a SQL string derived
            // from the OLE DB one. The user id and the auditor fields are then overwritten with
            // that user before the COM login is built.
            loginInfo.UserName = GroupData.GetUserName(user, Context.GetSqlConnStrByOle(loginInfo.ConnString));
            loginInfo.UserId = user;
            loginInfo.Auditor.AuditorId = loginInfo.UserId;
            loginInfo.Auditor.AuditorName = loginInfo.UserName;

            VBLogin = new U8Login.clsLogin();
            if (!VBLogin.ConstructLoginEx(NetLogin.userToken, loginInfo)) throw new Exception("构造VBLogin对象失败。");

            log.Info($"登录用户已指定为{VBLogin.cUserId}");

            // Copies the DP sub-session's task id onto the COM login. set_TaskId takes the value
            // by ref, as its interop signature requires.
            string taskId = NetLogin.GetTaskID("DP");
            VBLogin.set_TaskId(ref taskId);
            log.Info($"服务登录上下文重新构造成功：AppServer={appserver},Account={account}");
        }
    }
}
