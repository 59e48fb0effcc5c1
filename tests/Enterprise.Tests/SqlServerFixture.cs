using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;

namespace Enterprise.Tests
{
    /// <summary>
    /// 启动 SQL 替身（stubs/SqlServer，须已构建）：任选空闲端口、临时数据目录；Dispose 时停止并删除目录。
    /// 在测试类中构造，或用 IClassFixture&lt;SqlServerFixture&gt;。
    /// </summary>
    public sealed class SqlServerFixture : IDisposable
    {
        readonly Process process;
        readonly string dataDir;

        public int Port { get; }

        public SqlServerFixture()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Enterprise.sln"))) dir = dir.Parent;
            if (dir == null) throw new InvalidOperationException("找不到 Enterprise.sln 所在目录");
            string dll = Path.Combine(dir.FullName, "stubs", "SqlServer", "bin", "Debug", "SqlServer.dll");
            if (!File.Exists(dll)) throw new InvalidOperationException("SQL 替身未构建：dotnet build stubs/SqlServer");
            dataDir = TestEnv.NewTempDir("sqlserver-data");
            var psi = new ProcessStartInfo("dotnet", "\"" + dll + "\" 0 \"" + dataDir + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            process = Process.Start(psi);
            string line = process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("SQL 替身没有启动");
            // The port is the text after the last colon. For example, a line ending in ":51234"
            // gives 51234.
            Port = int.Parse(line.Substring(line.LastIndexOf(':') + 1));
        }

        public string ConnectionString(string database) =>
            "Data Source=127.0.0.1," + Port + ";Initial Catalog=" + database + ";User ID=sa;Password=sa;";

        /// <summary>执行一批 SQL（准备测试数据），返回受影响的行数。</summary>
        public int Execute(string database, string sql)
        {
            using (var conn = new SqlConnection(ConnectionString(database)))
            using (var cmd = new SqlCommand(sql, conn))
            {
                conn.Open();
                return cmd.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            // Pooled connections are cleared first, so none stays open against a server that is
            // about to stop.
            SqlConnection.ClearAllPools();
            try
            {
                process.StandardInput.Close();
                if (!process.WaitForExit(5000)) process.Kill();
            }
            catch (InvalidOperationException) { }
            process.Dispose();
            try { Directory.Delete(dataDir, true); } catch (IOException) { }
        }
    }
}
