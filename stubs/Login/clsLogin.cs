// 替身：套件的 .NET 登录 UFSoft.U8.Framework.Login.UI.clsLogin（登录服务在此机器上不可得；
// 只有调用方用到的成员）。账套、数据源与 SQL 替身地址读自 LoginSettings.xml，不校验密码；
// 子系统登录（含 GC 的许可检查）一律拒绝。
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using UFSoft.U8.Framework.LoginContext;

namespace UFSoft.U8.Framework.Login.UI
{
    public class clsLogin
    {
        // 登录令牌 -> 登录信息；同一进程里按令牌取回（GetLoginInfo(token)、ConstructLoginEx）
        static readonly Dictionary<string, UserData> sessions = new Dictionary<string, UserData>();

        UserData data;

        public string userToken { get; private set; }
        public string ErrDescript { get; private set; }

        internal static UserData Find(string token)
        {
            lock (sessions)
            {
                UserData d;
                return token != null && sessions.TryGetValue(token, out d) ? d : null;
            }
        }

        /// <summary>
        /// 登录。account 为 "数据源@账套号"（只给账套号时取第一个含该账套的数据源）；
        /// date 早于 1900 年或无法识别时取今天；取不晚于该年度的最新年度数据库。
        /// </summary>
        public bool login(string subId, string userId, string password, string appServer, string date, string account, string language, bool flag)
        {
            ErrDescript = null;
            try
            {
                LoginSettings s = LoginSettings.Load();
                if (!s.IsAppServer(appServer))
                    return Fail($"无法连接应用服务器[{appServer}]");
                string userName;
                if (string.IsNullOrEmpty(userId) || !s.Users.TryGetValue(userId, out userName))
                    return Fail($"用户[{userId}]不存在");
                string dataSource = null, accId = account ?? "";
                int at = accId.IndexOf('@');
                if (at >= 0)
                {
                    dataSource = accId.Substring(0, at);
                    accId = accId.Substring(at + 1);
                }
                DateTime d;
                if (!DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.None, out d) || d.Year < 1900) d = DateTime.Today;
                var entries = s.Accounts.Where(a => a.Id == accId && (dataSource == null || a.DataSource == dataSource)).ToList();
                if (entries.Count == 0)
                    return Fail($"账套[{account}]不存在");
                AccountEntry e = entries.Where(a => a.DataSource == entries[0].DataSource && a.Year <= d.Year)
                    .OrderByDescending(a => a.Year).FirstOrDefault();
                if (e == null)
                    return Fail($"账套[{account}]没有{d.Year}年度");

                data = new UserData
                {
                    UserId = userId,
                    UserName = userName,
                    ConnString = s.OleDbConnString(e.Database),
                    AppServer = string.IsNullOrEmpty(appServer) ? s.AppServer : appServer,
                    DataSource = e.DataSource,
                    AccId = e.Id,
                    AccName = e.Name,
                    Year = e.Year.ToString(),
                    OperDate = d,
                    DataConnStringForNet = s.SqlConnString(e.Database),
                };
                data.Auditor.AuditorId = userId;
                data.Auditor.AuditorName = userName;
                userToken = Guid.NewGuid().ToString("N");
                lock (sessions) sessions[userToken] = data;
                return true;
            }
            catch (Exception ex)
            {
                return Fail(ex.Message);
            }
        }

        bool Fail(string message)
        {
            ErrDescript = message;
            return false;
        }

        /// <summary>
        /// 子系统登录要过产品许可检查；替身没有许可，对任何子系统都拒绝（返回 null）。
        /// </summary>
        public UserData SubLogin(string subId)
        {
            ErrDescript = $"子系统[{subId}]没有有效的产品许可";
            return null;
        }

        public void SubLogout(string subId)
        {
        }

        /// <summary>
        /// 子系统登录的任务号；子系统登录从不成功，所以没有任务号。
        /// </summary>
        public string GetTaskID(string subId)
        {
            return null;
        }

        public void ShutDown()
        {
            if (userToken != null) lock (sessions) sessions.Remove(userToken);
            userToken = null;
            data = null;
        }

        public UserData GetLoginInfo()
        {
            return data;
        }

        public UserData GetLoginInfo(string token)
        {
            return Find(token);
        }

        /// <summary>
        /// key 为 "应用服务器\t密钥[\t语言]"；答应用服务器默认数据源的系统库连接串（OLE DB）。
        /// </summary>
        public string GetDefaultConnstring(string key)
        {
            LoginSettings s = Server(key);
            return s.OleDbConnString("UFSystem");
        }

        /// <summary>
        /// 数据源的系统库连接串（OLE DB，以 PROVIDER=SQLOLEDB; 开头）。dataSource 也可写成 "数据源@账套号"（013、014 这样传）。
        /// </summary>
        public string GetDataSourceConnstring(string key, string dataSource)
        {
            LoginSettings s = Server(key);
            if (!s.Accounts.Any(a => a.DataSource == dataSource.Split('@')[0]))
                throw new Exception($"数据源[{dataSource}]不存在");
            return s.OleDbConnString("UFSystem");
        }

        /// <summary>
        /// 应用服务器上的数据源与账套：&lt;DataSources&gt;&lt;data&gt;&lt;DataSource code="数据源@账套号" name="[账套号]数据源账套名"/&gt;...
        /// </summary>
        public string GetDataSource(string appServer)
        {
            LoginSettings s = LoginSettings.Load();
            if (!s.IsAppServer(appServer)) throw new Exception($"无法连接应用服务器[{appServer}]");
            var data = new XElement("data",
                s.Accounts.GroupBy(a => a.DataSource + "@" + a.Id).Select(g => new XElement("DataSource",
                    new XAttribute("code", g.Key),
                    new XAttribute("name", "[" + g.First().Id + "]" + g.First().DataSource + g.First().Name))));
            return new XElement("DataSources", data).ToString();
        }

        static LoginSettings Server(string key)
        {
            LoginSettings s = LoginSettings.Load();
            string appServer = (key ?? "").Split('\t')[0];
            if (!s.IsAppServer(appServer)) throw new Exception($"无法连接应用服务器[{appServer}]");
            return s;
        }
    }
}
