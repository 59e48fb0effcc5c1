// 替身：登录服务的账套与数据源目录（真实登录服务在此机器上不可得），读自 LoginSettings.xml。
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace UFSoft.U8.Framework.Login.UI
{
    /// <summary>
    /// 一个账套的一个年度数据库。
    /// </summary>
    internal class AccountEntry
    {
        public string DataSource, Id, Name, Database;
        public int Year;
    }

    /// <summary>
    /// 登录设置：应用服务器、SQL 替身地址、数据源下的账套、用户。每次调用 Load 都重新读文件。
    /// </summary>
    internal class LoginSettings
    {
        public string AppServer, SqlServer, SqlUser, SqlPassword;
        public List<AccountEntry> Accounts = new List<AccountEntry>();
        public Dictionary<string, string> Users = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static string FilePath
        {
            get
            {
                string p = Environment.GetEnvironmentVariable("U8_LOGIN_SETTINGS");
                if (!string.IsNullOrEmpty(p)) return p;
                return Path.Combine(Path.GetDirectoryName(typeof(LoginSettings).Assembly.Location), "LoginSettings.xml");
            }
        }

        public static LoginSettings Load()
        {
            XElement root = XElement.Load(FilePath);
            var s = new LoginSettings
            {
                AppServer = (string)root.Attribute("appServer") ?? "127.0.0.1",
                SqlServer = (string)root.Attribute("sqlServer"),
                SqlUser = (string)root.Attribute("sqlUser") ?? "sa",
                SqlPassword = (string)root.Attribute("sqlPassword") ?? "",
            };
            foreach (XElement ds in root.Elements("DataSource"))
                foreach (XElement a in ds.Elements("Account"))
                    s.Accounts.Add(new AccountEntry
                    {
                        DataSource = (string)ds.Attribute("name"),
                        Id = (string)a.Attribute("id"),
                        Name = (string)a.Attribute("name"),
                        Year = (int)a.Attribute("year"),
                        Database = (string)a.Attribute("database"),
                    });
            foreach (XElement u in root.Elements("User"))
                s.Users[(string)u.Attribute("id")] = (string)u.Attribute("name");
            return s;
        }

        /// <summary>
        /// 替身只有一台应用服务器：设置中的名字、本机名、localhost 与 127.0.0.1 都指它。
        /// </summary>
        public bool IsAppServer(string name)
        {
            if (string.IsNullOrEmpty(name)) return true;
            return string.Equals(name, AppServer, StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "localhost", StringComparison.OrdinalIgnoreCase) || name == "127.0.0.1";
        }

        /// <summary>
        /// 数据源下的 SqlClient 连接串。
        /// </summary>
        public string SqlConnString(string database)
        {
            return $"Data Source={SqlServer};Initial Catalog={database};User ID={SqlUser};Password={SqlPassword}";
        }

        /// <summary>
        /// 同一连接的 OLE DB 形式（调用方去掉开头的 PROVIDER=SQLOLEDB; 后交给 SqlClient）。
        /// </summary>
        public string OleDbConnString(string database)
        {
            return "PROVIDER=SQLOLEDB;" + SqlConnString(database);
        }
    }
}
