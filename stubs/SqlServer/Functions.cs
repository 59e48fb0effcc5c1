// 替身：T-SQL 内置函数在 SQLite 中的实现（GETDATE、MONTH、YEAR、DATEPART、CONVERT 等）与结果列的类型。
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServerStandIn
{
    public static class Functions
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";

        public static string FormatDate(DateTime d) => d.ToString(DateFormat, Inv);

        static bool IsNull(object o) => o == null || o is DBNull;

        public static DateTime? ParseDate(object o)
        {
            if (IsNull(o)) return null;
            if (o is DateTime dt) return dt;
            string s = Convert.ToString(o, Inv).Trim();
            string[] formats = { DateFormat, "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyyMMdd", "yyyy-MM-ddTHH:mm:ss.fff", "yyyy-MM-ddTHH:mm:ss", "yyyy/M/d H:mm:ss", "yyyy/M/d" };
            if (DateTime.TryParseExact(s, formats, Inv, DateTimeStyles.None, out var d)) return d;
            foreach (var c in new[] { Inv, CultureInfo.CurrentCulture, CultureInfo.GetCultureInfo("zh-CN") })
                if (DateTime.TryParse(s, c, DateTimeStyles.None, out d)) return d;
            throw new SqlError(241, "Conversion failed when converting date and/or time from character string.");
        }

        public static void Register(SqliteConnection c)
        {
            // GETDATE returns local time as text in the yyyy-MM-dd HH:mm:ss.fff form, whereas SQL
            // Server returns a datetime value. NEWID likewise gives upper-case text instead of a
            // uniqueidentifier.
            c.CreateFunction("getdate", () => FormatDate(DateTime.Now), false);
            c.CreateFunction("newid", () => Guid.NewGuid().ToString("D").ToUpperInvariant(), false);
            c.CreateFunction("year", (object d) => (object)ParseDate(d)?.Year, true);
            c.CreateFunction("month", (object d) => (object)ParseDate(d)?.Month, true);
            c.CreateFunction("tsql_datepart", (string part, object d) => { var v = ParseDate(d); return v == null ? null : (object)DatePart(part, v.Value); }, true);
            c.CreateFunction("tsql_convert", (object[] a) => ConvertTo(Convert.ToString(a[0], Inv), IsNull(a[1]) ? null : a[1], a.Length > 2 && !IsNull(a[2]) ? Convert.ToInt32(a[2]) : (int?)null), true);
        }

        static string Part(string p)
        {
            switch (p.ToLowerInvariant())
            {
                case "yy": case "yyyy": case "year": return "year";
                case "qq": case "q": case "quarter": return "quarter";
                case "mm": case "m": case "month": return "month";
                case "dy": case "y": case "dayofyear": return "dayofyear";
                case "dd": case "d": case "day": return "day";
                case "wk": case "ww": case "week": return "week";
                case "dw": case "w": case "weekday": return "weekday";
                case "hh": case "hour": return "hour";
                case "mi": case "n": case "minute": return "minute";
                case "ss": case "s": case "second": return "second";
                case "ms": case "millisecond": return "millisecond";
                // Some datepart names that SQL Server accepts, such as microsecond, nanosecond and
                // iso_week, are not listed here and raise error 155 in this stub.
                default: throw new SqlError(155, "'" + p + "' is not a recognized datepart option.");
            }
        }

        static long DatePart(string part, DateTime d)
        {
            switch (Part(part))
            {
                case "year": return d.Year;
                case "quarter": return (d.Month - 1) / 3 + 1;
                case "month": return d.Month;
                case "dayofyear": return d.DayOfYear;
                case "day": return d.Day;
                // Week and weekday always count Sunday as the first day and ignore SET DATEFIRST.
                // This matches SQL Server only under its default us_english setting.
                case "week": return (d.DayOfYear + (int)new DateTime(d.Year, 1, 1).DayOfWeek - 1) / 7 + 1;
                case "weekday": return (int)d.DayOfWeek + 1;
                case "hour": return d.Hour;
                case "minute": return d.Minute;
                case "second": return d.Second;
                default: return d.Millisecond;
            }
        }

        /// <summary>CONVERT/CAST 与带类型变量的取值：type 如 VARCHAR(7)、INT、DECIMAL(18,2)、DATETIME。</summary>
        public static object ConvertTo(string type, object v, int? style)
        {
            if (IsNull(v)) return null;
            var m = Regex.Match(type.Trim().ToUpperInvariant(), @"^(\w+)\s*(?:\(\s*(\w+)\s*(?:,\s*(\d+)\s*)?\))?");
            string b = m.Groups[1].Value;
            int? len = int.TryParse(m.Groups[2].Value, out var l) ? l : (int?)null;
            switch (b)
            {
                case "CHAR": case "VARCHAR": case "NCHAR": case "NVARCHAR": case "TEXT": case "NTEXT": case "SYSNAME":
                    {
                        string s;
                        if (v is string str && style != null && Regex.IsMatch(str, @"^\d{4}-\d\d-\d\d")) s = DateStyle(ParseDate(str).Value, style.Value);
                        else if (v is double dbl) s = dbl.ToString(Math.Abs(dbl) >= 1e15 || (dbl != 0 && Math.Abs(dbl) < 1e-4) ? "0.#####e+0" : "0.###############", Inv);
                        else if (v is byte[] bytes) s = System.Text.Encoding.Unicode.GetString(bytes);
                        else s = Convert.ToString(v, Inv);
                        // A type with no length keeps the whole text. SQL Server cuts it to 30
                        // characters in CAST and CONVERT and to 1 character in a DECLARE.
                        if (len != null && s.Length > len) s = s.Substring(0, len.Value);
                        if ((b == "CHAR" || b == "NCHAR") && len != null) s = s.PadRight(len.Value);
                        return s;
                    }
                case "INT": case "BIGINT": case "SMALLINT": case "TINYINT": case "INTEGER":
                    if (v is long) return v;
                    if (v is double d0) return (long)Math.Truncate(d0);
                    {
                        string s = Convert.ToString(v, Inv).Trim();
                        if (long.TryParse(s, NumberStyles.Integer, Inv, out var n)) return n;
                        // For BIGINT, SMALLINT and TINYINT, text with a fraction is truncated, and
                        // no range of the target type is checked. SQL Server rejects such text for
                        // every integer type and raises an overflow for values out of range. The
                        // message here names int whatever the type.
                        if (b != "INT" && double.TryParse(s, NumberStyles.Float, Inv, out var dd)) return (long)Math.Truncate(dd);
                        throw new SqlError(245, "Conversion failed when converting the varchar value '" + s + "' to data type int.");
                    }
                case "BIT":
                    if (v is string bs) return bs.Equals("true", StringComparison.OrdinalIgnoreCase) ? 1L : bs.Equals("false", StringComparison.OrdinalIgnoreCase) ? 0L : (Convert.ToDouble(bs, Inv) != 0 ? 1L : 0L);
                    return Convert.ToDouble(v, Inv) != 0 ? 1L : 0L;
                case "FLOAT": case "REAL": case "DOUBLE": case "DECIMAL": case "NUMERIC": case "MONEY": case "SMALLMONEY":
                    {
                        double d = v is string s ? double.Parse(s.Trim(), NumberStyles.Float, Inv) : Convert.ToDouble(v, Inv);
                        if (b == "DECIMAL" || b == "NUMERIC") d = Math.Round(d, int.TryParse(m.Groups[3].Value, out var sc) ? sc : 0, MidpointRounding.AwayFromZero);
                        if (b.EndsWith("MONEY")) d = Math.Round(d, 4, MidpointRounding.AwayFromZero);
                        // DECIMAL, NUMERIC and MONEY come back as a double rounded to the scale,
                        // and REAL is not narrowed to single precision. So these lack SQL Server's
                        // exact decimal values.
                        return d;
                    }
                case "DATETIME": case "DATE": case "SMALLDATETIME": case "DATETIME2":
                    {
                        var d = ParseDate(v).Value;
                        // The result is text, and DATE keeps a 00:00:00.000 time part. SQL Server
                        // returns a date or datetime value, and a date has no time part.
                        return FormatDate(b == "DATE" ? d.Date : d);
                    }
                case "UNIQUEIDENTIFIER":
                    // Text that is not a GUID throws a .NET format error here rather than SQL
                    // Server's conversion error.
                    return Guid.Parse(Convert.ToString(v, Inv)).ToString("D").ToUpperInvariant();
                default:
                    return v;
            }
        }

        static string DateStyle(DateTime d, int style)
        {
            switch (style)
            {
                case 23: return d.ToString("yyyy-MM-dd", Inv);
                case 102: return d.ToString("yyyy.MM.dd", Inv);
                case 108: case 8: case 24: return d.ToString("HH:mm:ss", Inv);
                case 111: return d.ToString("yyyy/MM/dd", Inv);
                case 112: return d.ToString("yyyyMMdd", Inv);
                case 121: case 21: case 25: return d.ToString(DateFormat, Inv);
                case 126: return d.ToString("yyyy-MM-ddTHH:mm:ss.fff", Inv);
                // Every style not listed, including 0 and 100, gives this layout. SQL Server has
                // its own layout for each style, such as mon dd yyyy hh:miAM for 0 and 100, and
                // rejects styles it does not know.
                default: return d.ToString("yyyy-MM-dd HH:mm:ss", Inv); // 120 等
            }
        }
    }

    /// <summary>结果列的 TDS 类型：按声明类型（SQLite 的 decltype），没有时按值。</summary>
    public static class ColumnTypes
    {
        public static List<Column> Describe(SqliteConnection conn, string sql, List<string> names, List<object[]> rows, string[] returningTable)
        {
            int n = names.Count;
            var decl = new string[n]; var origin = new (string db, string table, string col)[n];
            sqlite3_stmt stmt = null;
            try
            {
                if (raw.sqlite3_prepare_v2(conn.Handle, sql, out stmt) == 0 && raw.sqlite3_column_count(stmt) == n)
                    for (int i = 0; i < n; i++)
                    {
                        decl[i] = raw.sqlite3_column_decltype(stmt, i).utf8_to_string();
                        string col = raw.sqlite3_column_origin_name(stmt, i).utf8_to_string();
                        if (col != null) origin[i] = (raw.sqlite3_column_database_name(stmt, i).utf8_to_string(), raw.sqlite3_column_table_name(stmt, i).utf8_to_string(), col);
                    }
            }
            finally { stmt?.Dispose(); }
            if (returningTable != null)
            {
                var types = TableTypes(conn, returningTable[0], returningTable[1]);
                for (int i = 0; i < n; i++)
                    if (decl[i] == null && types.TryGetValue(names[i], out var dt)) { decl[i] = dt; origin[i] = (returningTable[0] ?? "main", returningTable[1], names[i]); }
            }
            var cols = new List<Column>();
            for (int i = 0; i < n; i++)
            {
                string d = decl[i];
                bool identity = false;
                if (d != null && d.Equals("INTEGER", StringComparison.OrdinalIgnoreCase) && origin[i].col != null)
                {
                    string orig = IdentityType(conn, origin[i]);
                    if (orig != null) { d = orig; identity = true; }
                }
                var c = new Column { Name = names[i], Identity = identity, BaseTable = origin[i].table };
                if (c.BaseTable != null && BaseColumns(conn, origin[i].db, origin[i].table).TryGetValue(origin[i].col, out var info)) c.NotNull = info.notNull;
                // 不带别名的表达式列在 SQL Server 中没有名字
                if (origin[i].col == null && !Regex.IsMatch(c.Name, @"^[\p{L}_][\p{L}\p{N}_]*$")) c.Name = "";
                if (!(d != null && FromDecl(c, d, rows, i))) FromValues(c, rows, i, d);
                cols.Add(c);
            }
            return cols;
        }

        static Dictionary<string, string> TableTypes(SqliteConnection conn, string schema, string table)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT name, type FROM pragma_table_info(@t" + (schema == null ? "" : ", @s") + ")";
            cmd.Parameters.AddWithValue("@t", table);
            if (schema != null) cmd.Parameters.AddWithValue("@s", schema);
            using var r = cmd.ExecuteReader();
            while (r.Read()) d[r.GetString(0)] = r.GetString(1);
            return d;
        }

        /// <summary>基表各列是否主键、是否 NOT NULL（主键列总是 NOT NULL）。</summary>
        static Dictionary<string, (bool key, bool notNull)> BaseColumns(SqliteConnection conn, string db, string table)
        {
            var cols = new Dictionary<string, (bool, bool)>(StringComparer.OrdinalIgnoreCase);
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT name, pk, \"notnull\" FROM pragma_table_info(@t, @s)";
            cmd.Parameters.AddWithValue("@t", table);
            cmd.Parameters.AddWithValue("@s", db);
            using var r = cmd.ExecuteReader();
            while (r.Read()) cols[r.GetString(0)] = (r.GetInt64(1) > 0, r.GetInt64(1) > 0 || r.GetInt64(2) != 0);
            return cols;
        }

        static string IdentityType(SqliteConnection conn, (string db, string table, string col) o)
        {
            try
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT type FROM \"" + o.db.Replace("\"", "\"\"") + "\".__identity WHERE tbl = @t COLLATE NOCASE AND col = @c COLLATE NOCASE";
                cmd.Parameters.AddWithValue("@t", o.table);
                cmd.Parameters.AddWithValue("@c", o.col);
                return cmd.ExecuteScalar() as string;
            }
            catch (SqliteException) { return null; }
        }

        static bool FromDecl(Column c, string decl, List<object[]> rows, int i)
        {
            string d = decl.ToUpperInvariant();
            var m = Regex.Match(d, @"\(\s*\d+\s*,\s*(\d+)\s*\)");
            if (d.Contains("BIGINT")) c.Type = TdsType.BigInt;
            else if (d.Contains("DEC") || d.Contains("NUMERIC") || d.Contains("MONEY")) { c.Type = TdsType.Decimal; c.Scale = (byte)(m.Success ? int.Parse(m.Groups[1].Value) : d.Contains("MONEY") ? 4 : 0); }
            else if (d.Contains("INT")) c.Type = TdsType.Int;
            else if (d == "BIT" || d.StartsWith("BOOL")) c.Type = TdsType.Bit;
            else if (d.Contains("FLOA") || d.Contains("REAL") || d.Contains("DOUB")) c.Type = TdsType.Float;
            else if (d.Contains("DATE") || d.Contains("TIME")) c.Type = TdsType.DateTime;
            else if (d.Contains("CHAR") || d.Contains("TEXT") || d.Contains("CLOB") || d.Contains("XML") || d == "SYSNAME") c.Type = TdsType.NVarChar;
            else if (d.Contains("BINARY") || d.Contains("BLOB") || d.Contains("IMAGE")) c.Type = TdsType.VarBinary;
            else if (d.Contains("UNIQUEIDENTIFIER")) c.Type = TdsType.Guid;
            else return false;
            var conv = new object[rows.Count];
            for (int r = 0; r < rows.Count; r++)
            {
                object v = rows[r][i];
                if (v == null) continue;
                object x = Convert(c, v);
                if (x == null) return false;
                conv[r] = x;
            }
            if (c.Type == TdsType.Int && conv.Any(x => x != null && ((long)x < int.MinValue || (long)x > int.MaxValue))) c.Type = TdsType.BigInt;
            for (int r = 0; r < rows.Count; r++)
                rows[r][i] = conv[r] == null ? null : c.Type == TdsType.Int ? (int)(long)conv[r] : conv[r];
            SetMax(c, rows, i);
            return true;
        }

        /// <summary>把 SQLite 的值转成列类型的值；不能转时返回 null。Int 先以 long 返回。</summary>
        static object Convert(Column c, object v)
        {
            var inv = CultureInfo.InvariantCulture;
            try
            {
                switch (c.Type)
                {
                    case TdsType.Int:
                    case TdsType.BigInt:
                        if (v is long) return v;
                        if (v is double d && d == Math.Floor(d)) return (long)d;
                        return v is string s && long.TryParse(s, NumberStyles.Integer, inv, out var n) ? n : null;
                    case TdsType.Bit:
                        if (v is long l) return l != 0;
                        if (v is double dd) return dd != 0;
                        return v is string bs ? (bs == "1" || bs.Equals("true", StringComparison.OrdinalIgnoreCase) ? true : bs == "0" || bs.Equals("false", StringComparison.OrdinalIgnoreCase) ? false : null) : null;
                    case TdsType.Float:
                        if (v is long || v is double) return System.Convert.ToDouble(v);
                        return v is string fs && double.TryParse(fs, NumberStyles.Float, inv, out var f) ? f : null;
                    case TdsType.Decimal:
                        if (v is long || v is double) return System.Convert.ToDecimal(v);
                        return v is string ds && decimal.TryParse(ds, NumberStyles.Float, inv, out var dm) ? dm : null;
                    case TdsType.DateTime:
                        return v is string t ? Functions.ParseDate(t) : null;
                    case TdsType.NVarChar:
                        return v is byte[] ? null : v is double dv ? dv.ToString("R", inv) : System.Convert.ToString(v, inv);
                    case TdsType.VarBinary:
                        return v as byte[];
                    case TdsType.Guid:
                        return v is byte[] gb && gb.Length == 16 ? new Guid(gb) : v is string gs && Guid.TryParse(gs, out var g) ? g : null;
                }
            }
            catch (Exception) { }
            return null;
        }

        static void FromValues(Column c, List<object[]> rows, int i, string decl)
        {
            var vals = rows.Select(r => r[i]).Where(v => v != null).ToList();
            if (vals.Count > 0 && vals.All(v => v is long)) c.Type = vals.All(v => (long)v >= int.MinValue && (long)v <= int.MaxValue) ? TdsType.Int : TdsType.BigInt;
            else if (vals.Count > 0 && vals.All(v => v is long || v is double)) c.Type = TdsType.Float;
            else if (vals.Count > 0 && vals.All(v => v is byte[])) c.Type = TdsType.VarBinary;
            // 没有可用声明类型（表达式、CREATE TABLE AS 复制的日期列）：按日期的存储格式认出日期
            else if (vals.Count > 0 && vals.All(v => v is string s && Regex.IsMatch(s, @"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}$"))) c.Type = TdsType.DateTime;
            else c.Type = TdsType.NVarChar;
            foreach (var r in rows)
                if (r[i] != null) r[i] = c.Type == TdsType.Int ? (int)(long)r[i] : c.Type == TdsType.Float ? System.Convert.ToDouble(r[i]) : Convert(c, r[i]);
            SetMax(c, rows, i);
        }

        static void SetMax(Column c, List<object[]> rows, int i)
        {
            if (c.Type == TdsType.NVarChar) c.Max = rows.Any(r => r[i] is string s && s.Length > 4000);
            if (c.Type == TdsType.VarBinary) c.Max = rows.Any(r => r[i] is byte[] b && b.Length > 8000);
        }
    }
}
