// 替身：一个 SQL Server 会话在 SQLite 上的执行（当前库、其他库的 ATTACH、局部变量、结果集与列类型）。
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>一条语句的结果：结果集（可无）与 DONE 的行数。</summary>
    public sealed class StatementResult
    {
        public List<Column> Columns;
        public List<object[]> Rows;
        public bool Counted;
        public ushort Command;
        public long Count;
    }

    /// <summary>数据目录：每个数据库一个 SQLite 文件，首次用到时按 db/*.sql 建表。</summary>
    public static class Databases
    {
        static string folder;
        static readonly object gate = new object();

        public static void Init(string dataFolder) { folder = dataFolder; }

        public static string SchemaDir()
        {
            string env = Environment.GetEnvironmentVariable("U8_SQL_SCHEMA_DIR");
            if (!string.IsNullOrEmpty(env)) return env;
            for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "db", "UFSystem.sql"))) return Path.Combine(d.FullName, "db");
            throw new SqlError(5120, "找不到表结构文件 db/UFSystem.sql（可用环境变量 U8_SQL_SCHEMA_DIR 指定）。");
        }

        /// <summary>数据库文件路径（名字不区分大小写）；不存在时建库。name 返回库的正式名字。</summary>
        public static string FileFor(ref string name)
        {
            if (!Regex.IsMatch(name, @"^[\w\-\$]+$")) throw new SqlError(911, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
            lock (gate)
            {
                foreach (var f in Directory.GetFiles(folder, "*.db"))
                {
                    string n = Path.GetFileNameWithoutExtension(f);
                    if (string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) { name = n; return f; }
                }
                // A well-formed name that matches no file creates a new database from the schema
                // script. SQL Server reports error 911 for a database that does not exist.
                string path = Path.Combine(folder, name + ".db"), tmp = path + ".new";
                File.Delete(tmp);
                string schema = Path.Combine(SchemaDir(), name.Equals("UFSystem", StringComparison.OrdinalIgnoreCase) ? "UFSystem.sql" : "UFDATA.sql");
                using (var s = new Session(tmp, name))
                    s.ExecuteBatch(File.ReadAllText(schema), new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase), r => { });
                SqliteConnection.ClearAllPools();
                File.Move(tmp, path);
                return path;
            }
        }

        public static IEnumerable<string> Existing() => Directory.GetFiles(folder, "*.db").Select(Path.GetFileNameWithoutExtension);
    }

    public sealed class Session : IDisposable
    {
        SqliteConnection conn;
        public string Database { get; private set; }
        public bool InTransaction { get; private set; }
        readonly Dictionary<string, string> attached = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, object> vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> varTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>环境变量 U8_SQL_TRACE=1 时把收到的每批 SQL 写到标准错误。</summary>
        static readonly bool Trace = Environment.GetEnvironmentVariable("U8_SQL_TRACE") == "1";

        public Session(string database) { Open(database); }

        internal Session(string file, string name) { OpenFile(file, name); }

        void Open(string database)
        {
            string path = Databases.FileFor(ref database);
            OpenFile(path, database);
        }

        void OpenFile(string path, string name)
        {
            conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false, DefaultTimeout = 30 }.ToString());
            conn.Open();
            Functions.Register(conn);
            Database = name;
            attached.Clear();
            InTransaction = false;
        }

        public void Dispose() { conn?.Dispose(); conn = null; }

        /// <summary>连接池复用时的重置：回到登录时的库，丢掉临时表与变量。</summary>
        public void Reset(string database)
        {
            conn.Dispose();
            Open(database);
        }

        public void Use(string database)
        {
            if (InTransaction) throw new SqlError(226, "USE statement not allowed within multi-statement transaction.");
            var old = conn;
            Open(database);
            old.Dispose();
        }

        /// <summary>其他库在 SQL 中的名字（当前库返回 null）；需要时 ATTACH，库不存在时先建库。</summary>
        public string SchemaFor(string database)
        {
            if (string.Equals(database, Database, StringComparison.OrdinalIgnoreCase)) return null;
            if (attached.TryGetValue(database, out var alias)) return alias;
            // SQL Server can reach any database inside a transaction. Here only databases attached
            // before the transaction began can be reached, and error number 3902 is reused for
            // this case.
            if (InTransaction) throw new SqlError(3902, "Database '" + database + "' cannot be reached inside a transaction before it was used.");
            string name = database;
            string path = Databases.FileFor(ref name);
            alias = name.ToLowerInvariant();
            Run("ATTACH DATABASE @p AS \"" + alias + "\"", new Dictionary<string, object> { ["@p"] = path });
            attached[database] = alias;
            return alias;
        }

        public void Begin()
        {
            // SQLite 在事务中不能 ATTACH：先把已有的其他库都挂上
            if (!InTransaction)
                foreach (var db in Databases.Existing().Take(9)) SchemaFor(db);
            // A nested BEGIN TRAN fails in SQLite, where SQL Server would raise the transaction
            // count instead.
            Run("BEGIN", null);
            InTransaction = true;
        }

        /// <summary>
        /// COMMIT or ROLLBACK with no open transaction does nothing here, whereas SQL Server raises
        /// error 3902 or 3903.
        /// </summary>
        public void Commit() { if (InTransaction) Run("COMMIT", null); InTransaction = false; }
        public void Rollback() { if (InTransaction) Run("ROLLBACK", null); InTransaction = false; }

        void Run(string sql, Dictionary<string, object> pars)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            if (pars != null) foreach (var p in pars) cmd.Parameters.AddWithValue(p.Key, p.Value);
            cmd.ExecuteNonQuery();
        }

        /// <summary>执行一批 T-SQL；每条语句的结果交给 emit。</summary>
        public void ExecuteBatch(string sql, Dictionary<string, object> parameters, Action<StatementResult> emit)
        {
            if (Trace) Console.Error.WriteLine("[" + Database + "] " + sql);
            vars = new Dictionary<string, object>(parameters, StringComparer.OrdinalIgnoreCase);
            varTypes.Clear();
            foreach (var stmt in TSql.Split(TSql.Lex(sql)))
            {
                try { ExecuteStatement(stmt, emit); }
                catch (SqliteException e) { throw Translate(e); }
            }
        }

        void ExecuteStatement(List<Token> t, Action<StatementResult> emit)
        {
            string kind = t[0].Upper;
            string second = t.Count > 1 ? t[1].Upper : "";
            switch (kind)
            {
                case "USE":
                    Use(t[1].Value);
                    emit(new StatementResult());
                    return;
                case "DECLARE":
                    foreach (var item in TSql.SplitTopLevel(t, 1, t.Count, ","))
                    {
                        if (item.Count == 0 || item[0].Kind != TokenKind.Var) continue;
                        int eq = item.FindIndex(x => x.Text == "=");
                        varTypes[item[0].Text] = TSql.Join(item.GetRange(1, (eq < 0 ? item.Count : eq) - 1)).ToUpperInvariant();
                        Assign(item[0].Text, eq < 0 ? null : Scalar(item.GetRange(eq + 1, item.Count - eq - 1)));
                    }
                    return;
                case "SET":
                    if (t.Count > 2 && t[1].Kind == TokenKind.Var && t[2].Text == "=") Assign(t[1].Text, Scalar(t.GetRange(3, t.Count - 3)));
                    return; // SET NOCOUNT ON 等其他选项：忽略
                // PRINT sends nothing back, whereas SQL Server returns the text to the client as
                // an informational message.
                case "PRINT":
                    return;
                case "BEGIN":
                case "COMMIT":
                case "ROLLBACK":
                // SAVE TRANSACTION sets no savepoint, so a later ROLLBACK that names one rolls
                // back the whole transaction, unlike SQL Server.
                case "SAVE":
                    if (kind == "BEGIN" && (second == "TRAN" || second == "TRANSACTION")) Begin();
                    else if (kind == "COMMIT") Commit();
                    else if (kind == "ROLLBACK") Rollback();
                    else if (kind != "SAVE") break;
                    emit(new StatementResult());
                    return;
            }
            if (kind == "SELECT" && t.Count > 2 && t[1].Kind == TokenKind.Var && t[2].Text == "=")
            {
                // SELECT @a = expr, @b = expr FROM ...：按最后一行给变量赋值
                var targets = new List<string>();
                var rest = new List<Token> { t[0] };
                var items = TSql.SplitSelectList(t, out int end);
                foreach (var item in items)
                {
                    if (rest.Count > 1) rest.Add(new Token(TokenKind.Symbol, ","));
                    if (item.Count > 2 && item[0].Kind == TokenKind.Var && item[1].Text == "=") { targets.Add(item[0].Text); rest.AddRange(item.Skip(2)); }
                    else rest.AddRange(item);
                }
                rest.AddRange(t.Skip(end));
                var res = Query(rest);
                if (res.Rows.Count > 0)
                {
                    var last = res.Rows[res.Rows.Count - 1];
                    for (int i = 0; i < targets.Count && i < last.Length; i++) Assign(targets[i], last[i]);
                }
                return;
            }
            emit(Query(t));
        }

        /// <summary>SQLite 的错误改成 SQL Server 的错误号与说法。</summary>
        static SqlError Translate(SqliteException e)
        {
            var m = Regex.Match(e.Message, @"'(.*)'\.?$", RegexOptions.Singleline);
            string msg = m.Success ? m.Groups[1].Value : e.Message;
            if ((m = Regex.Match(msg, @"^no such table: (?:\w+\.)?(.+)$")).Success) return new SqlError(208, "Invalid object name '" + m.Groups[1].Value + "'.");
            if ((m = Regex.Match(msg, @"^no such column: (.+)$")).Success) return new SqlError(207, "Invalid column name '" + m.Groups[1].Value + "'.");
            if ((m = Regex.Match(msg, @"^table (.+) already exists$")).Success) return new SqlError(2714, "There is already an object named '" + m.Groups[1].Value + "' in the database.");
            if (msg.StartsWith("UNIQUE constraint failed")) return new SqlError(2627, "Violation of UNIQUE KEY constraint. Cannot insert duplicate key (" + msg + ").");
            if (msg.StartsWith("NOT NULL constraint failed")) return new SqlError(515, "Cannot insert the value NULL into column (" + msg + ").");
            // Any other SQLite error becomes error 102, the number SQL Server uses for incorrect
            // syntax.
            return new SqlError(102, msg);
        }

        void Assign(string name, object value)
        {
            varTypes.TryGetValue(name, out var type);
            // A name that is neither declared nor a parameter is still stored, whereas SQL Server
            // raises error 137.
            vars[name] = value == null ? null : Functions.ConvertTo(type ?? "", value, null);
        }

        object Scalar(List<Token> expr)
        {
            var q = new List<Token> { new Token(TokenKind.Word, "SELECT") };
            q.AddRange(expr);
            var r = Query(q);
            return r.Rows.Count > 0 && r.Rows[0].Length > 0 ? r.Rows[0][0] : null;
        }

        StatementResult Query(List<Token> t)
        {
            var tr = TSql.Translate(t, this);
            if (tr.Pre != null) foreach (var s in tr.Pre) Run(s, null);
            using var cmd = conn.CreateCommand();
            cmd.CommandText = tr.Sql;
            foreach (var name in tr.Variables.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                vars.TryGetValue(name, out var v);
                cmd.Parameters.AddWithValue(name, ToSqlite(v));
            }
            var result = new StatementResult();
            using (var r = cmd.ExecuteReader())
            {
                if (r.FieldCount > 0)
                {
                    var rows = new List<object[]>();
                    while (r.Read())
                    {
                        var row = new object[r.FieldCount];
                        for (int i = 0; i < row.Length; i++) row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
                        rows.Add(row);
                    }
                    var names = Enumerable.Range(0, r.FieldCount).Select(r.GetName).ToList();
                    result.Columns = ColumnTypes.Describe(conn, tr.Sql, names, rows, tr.ReturningTable);
                    result.Rows = rows;
                    result.Count = rows.Count;
                }
                else result.Count = Math.Max(0, r.RecordsAffected);
            }
            if (tr.Post != null) foreach (var s in tr.Post) Run(s, null);
            string kind = t[0].Upper;
            result.Command = kind == "INSERT" ? (ushort)0xC3 : kind == "DELETE" ? (ushort)0xC4 : kind == "UPDATE" ? (ushort)0xC5 : kind == "SELECT" && result.Columns != null ? (ushort)0xC1 : (ushort)0;
            result.Counted = result.Command != 0;
            return result;
        }

        static object ToSqlite(object v)
        {
            switch (v)
            {
                case null: return DBNull.Value;
                case bool b: return b ? 1L : 0L;
                case byte or short or int or long: return Convert.ToInt64(v);
                case float or decimal: return Convert.ToDouble(v);
                case DateTime d: return Functions.FormatDate(d);
                case TimeSpan ts: return ts.ToString(@"hh\:mm\:ss\.fff");
                case Guid g: return g.ToString("D").ToUpperInvariant();
                default: return v;
            }
        }
    }
}
