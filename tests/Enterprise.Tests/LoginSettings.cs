/*
 * Writes a login settings XML file for the login stubs and points U8_LOGIN_SETTINGS at it.
 * Accounts are grouped by data source, and two fixed users are always included.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Enterprise.Tests
{
    /// <summary>
    /// 为测试写登录替身的设置（stubs/Login/LoginSettings.xml 的格式），指向给定的 SQL 替身，
    /// 并设置环境变量 U8_LOGIN_SETTINGS；登录替身每次登录都重新读取它。
    /// </summary>
    public static class LoginSettings
    {
        /// <summary>
        /// accounts 每项写作 "数据源@账套号/年度"，如 "(default)@001/2024"（数据库 UFDATA_001_2024，
        /// 账套名 "账套001"）；不给时只有这一个。用户有 asuser 与 demo。返回设置文件路径。
        /// </summary>
        public static string Write(SqlServerFixture sql, params string[] accounts)
        {
            // With no arguments, the one default account is used.
            if (accounts.Length == 0) accounts = new[] { "(default)@001/2024" };
            // Splitting on both separators gives data source, account and year:
            // "(default)@001/2024" becomes ["(default)", "001", "2024"]; an entry missing a part
            // throws when e[2] is read.
            var entries = accounts.Select(a => a.Split('@', '/')).ToList();
            var root = new XElement("LoginSettings",
                new XAttribute("appServer", "127.0.0.1"),
                new XAttribute("sqlServer", "127.0.0.1," + sql.Port),
                new XAttribute("sqlUser", "sa"), new XAttribute("sqlPassword", "sa"),
                entries.GroupBy(e => e[0]).Select(g => new XElement("DataSource", new XAttribute("name", g.Key),
                    g.Select(e => new XElement("Account", new XAttribute("id", e[1]), new XAttribute("name", "账套" + e[1]),
                        new XAttribute("year", e[2]), new XAttribute("database", $"UFDATA_{e[1]}_{e[2]}"))))),
                new XElement("User", new XAttribute("id", "asuser"), new XAttribute("name", "服务用户")),
                new XElement("User", new XAttribute("id", "demo"), new XAttribute("name", "演示用户")));
            // Each call writes to a new temporary directory, so earlier files stay as they were
            // and the variable names the latest one.
            string path = Path.Combine(TestEnv.NewTempDir("login-settings"), "LoginSettings.xml");
            root.Save(path);
            Environment.SetEnvironmentVariable("U8_LOGIN_SETTINGS", path);
            return path;
        }
    }
}
