/*
 * Holds process-wide connection settings for the current account and the main account in static
 * properties, and builds SQL Server connections from them. Init must run before GetCurrentDataConn
 * or GetCurrentSysConn return anything but null. SetMainServer then records the main server. Other
 * strings come from the U8 login component: GetOleDbConnStr asks it for an OLE DB string and
 * forces the catalog, and GetSqlConnStrByOle turns that into a SqlClient string.
 */
namespace peldavik.U8.GC.Entity {
    using System;
    using System.Collections;
    using System.Data.Common;
    using System.Data.SqlClient;
    using System.Linq;
    using System.Net;
    using System.Runtime.InteropServices;
    using UFSoft.U8.Framework.Login.UI;
    using UFSoft.U8.Framework.LoginContext;

    public static class Context {
        /// <summary>
        /// Gives Cache a plain table before Init runs; Init later swaps in a synchronized one, and
        /// entries stored before that are dropped.
        /// </summary>
        static Context() {
            Cache = new Hashtable();
        }

        public static Hashtable Cache { get; private set; }

        /// <summary>
        /// 当前账套(即合并整理账套)的业务库连接
        /// </summary>
        public static string CurrentDataConnStr { get; private set; }

        /// <summary>
        /// 当前账套(即合并整理账套)的系统库连接
        /// </summary>
        public static string CurrentSysConnStr { get; private set; }

        /// <summary>
        /// 系统管理的系统库连接，底表
        /// </summary>
        public static string MainAccOleDbConnStr { get; private set; }

        /// <summary>
        /// 主账套的应用服务器
        /// </summary>
        public static string MainAppServer { get; private set; }

        /// <summary>
        /// 主账套数据源编号
        /// </summary>
        public static string MainDataSource { get; private set; }

        /// <summary>
        /// 主账套的系统库
        /// </summary>
        public static string MainSysConnStr { get; set; }

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern int GetCurrentProcessId();

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern int GetCurrentThreadId();

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern int GetProcessHeap();

        /// <summary>
        /// Returns an unopened connection; the caller opens and disposes it.
        /// </summary>
        public static SqlConnection GetConnection(string appserver, string dataSource, string dbName) {
            return new SqlConnection(GetSqlConnStr(appserver, dataSource, dbName));
        }

        public static SqlConnection GetCurrentDataConn() {
            // The string stays empty until Init sets it, so callers must handle a null connection.
            if (string.IsNullOrEmpty(CurrentDataConnStr)) return null;
            return new SqlConnection(CurrentDataConnStr);
        }

        public static SqlConnection GetCurrentSysConn() {
            if (string.IsNullOrEmpty(CurrentSysConnStr)) return null;
            return new SqlConnection(CurrentSysConnStr);
        }

        public static SqlConnection GetMainSysConn() {
            // Built on first use against the ufsystem catalog and kept for later calls; if
            // SetMainServer already copied the current system string, no login call is made.
            if (string.IsNullOrEmpty(MainSysConnStr)) MainSysConnStr = GetSqlConnStr(MainAppServer, MainDataSource, "ufsystem");
            if (string.IsNullOrEmpty(MainSysConnStr)) return null;
            return new SqlConnection(MainSysConnStr);
        }

        public static string GetSqlConnStr(this string appServer, string dataSource, string dbName) {
            string oleDbStr = GetOleDbConnStr(appServer, dataSource, dbName);
            return GetSqlConnStrByOle(oleDbStr);
        }

        public static string GetSqlConnStrByOle(string oleDbStr) {
            // Example: "Provider=P;Data Source=srv;Initial Catalog=db" becomes "Data
            // Source=srv;Initial Catalog=db"; any remaining keyword that SqlClient does not
            // support makes the builder throw.
            DbConnectionStringBuilder raw = new DbConnectionStringBuilder { ConnectionString = oleDbStr };
            raw.Remove("Provider");
            SqlConnectionStringBuilder sql = new SqlConnectionStringBuilder(raw.ToString());
            return sql.ToString();
        }

        /// <summary>
        /// 获取到特定账套的连接串
        /// </summary>
        /// <param name="appServer">应用服务器名</param>
        /// <param name="dataSource">数据源ID</param>
        /// <param name="dbName">账套名</param>
        /// <returns></returns>
        public static string GetOleDbConnStr(string appServer, string dataSource, string dbName) {
            if (string.IsNullOrEmpty(appServer)) appServer = Environment.MachineName;
            var login = new clsLogin();
            // The request is the server name and a key from GenerateKeyEx, separated by a tab; the
            // language suffix is appended only when a specific data source is requested.
            string request = $"{appServer}\t{GenerateKeyEx()}";
            string cs = null;
            if (string.IsNullOrEmpty(dataSource)) cs = login.GetDefaultConnstring(request);
            else {
                request += "\tzh-CN";
                cs = login.GetDataSourceConnstring(request, dataSource);
            }
            var csb = new DbConnectionStringBuilder { ConnectionString = cs };
            // Whatever catalog the login component returned is replaced by dbName.
            csb["Initial Catalog"] = dbName;
            return csb.ToString();
        }

        public static UserData GetNetLogin(string token) {
            var login = new clsLogin();
            return login.GetLoginInfo(token);
        }

        public static void Init(string currentDataConnStr, string currentSysConnStr, string mainAccOledbConnStr) {
            CurrentDataConnStr = currentDataConnStr;
            CurrentSysConnStr = currentSysConnStr;
            MainAccOleDbConnStr = mainAccOledbConnStr;
            Cache = Hashtable.Synchronized(new Hashtable());
        }

        public static void SetMainServer(string appserver, string datasource) {
            MainAppServer = appserver;
            MainDataSource = datasource;
            // Matches by machine name or by the text of one of this host's addresses; if Init has
            // not run, an empty string is copied, and GetMainSysConn then builds the string
            // itself.
            if (Environment.MachineName.Equals(appserver, StringComparison.OrdinalIgnoreCase) || Dns.GetHostAddresses(Environment.MachineName).SingleOrDefault(ip => ip.ToString().Equals(appserver, StringComparison.OrdinalIgnoreCase)) != null)
                MainSysConnStr = CurrentSysConnStr;
        }

        private static long GenerateKeyEx() {
            int heap = GetProcessHeap();
            int thread = GetCurrentThreadId();
            int proc = GetCurrentProcessId();
            // The shift and OR are done in 32-bit int arithmetic before widening. Example: proc 8,
            // heap 1, thread 3 give 32 | 65536 = 65568, plus 3 is 65571, plus 8>>2 = 2 is 65573.
            long key = proc << 2 | heap << 16;
            key += thread;
            key += proc >> 2;
            return key;
        }
    }
}
