// 替身：把客户端发来的 T-SQL 按通用规则改写成 SQLite（分句、表提示、跨库名、TOP、SELECT INTO、OUTPUT、CONVERT 等）。
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    public enum TokenKind { Word, Quoted, String, Number, Var, Temp, Symbol, Space, Comment }

    public sealed class Token
    {
        public TokenKind Kind;
        public string Text;   // 原文（Word/Number/Symbol/Var/Temp）
        public string Value;  // 去掉引号后的名字或字符串值
        public Token(TokenKind k, string text, string value = null) { Kind = k; Text = text; Value = value ?? text; }
        public string Upper => Kind == TokenKind.Word ? Text.ToUpperInvariant() : Kind == TokenKind.Symbol ? Text : "";
        public bool IsName => Kind == TokenKind.Word || Kind == TokenKind.Quoted || Kind == TokenKind.Temp;

        public string Sql()
        {
            switch (Kind)
            {
                case TokenKind.Quoted: return "\"" + Value.Replace("\"", "\"\"") + "\"";
                case TokenKind.Temp: return "\"" + Text.Replace("\"", "\"\"") + "\"";
                case TokenKind.String: return "'" + Value.Replace("'", "''") + "'";
                default: return Text;
            }
        }

        public override string ToString() => Sql();
    }

    /// <summary>改写结果：SQLite 语句、要绑定的变量、前后附加语句、RETURNING 的表。</summary>
    public sealed class Translation
    {
        public string Sql;
        public List<string> Variables = new List<string>();
        public List<string> Pre, Post;
        public string[] ReturningTable;
    }

    public static class TSql
    {
        static readonly HashSet<string> Hints = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "NOLOCK", "ROWLOCK", "UPDLOCK", "READPAST", "HOLDLOCK", "TABLOCK", "TABLOCKX", "XLOCK", "PAGLOCK", "READUNCOMMITTED", "READCOMMITTED", "REPEATABLEREAD", "SERIALIZABLE", "NOWAIT", "INDEX", "FORCESEEK", "NOEXPAND" };

        static readonly HashSet<string> TextFunctions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "LTRIM", "RTRIM", "UPPER", "LOWER", "SUBSTRING", "REPLACE", "TRIM", "STR", "SPACE", "REPLICATE", "NEWID", "GETDATE" };

        // ---------- 词法 ----------
        public static List<Token> Lex(string s)
        {
            var list = new List<Token>();
            int i = 0, n = s.Length;
            while (i < n)
            {
                char c = s[i];
                int st = i;
                if (char.IsWhiteSpace(c)) { while (i < n && char.IsWhiteSpace(s[i])) i++; list.Add(new Token(TokenKind.Space, s.Substring(st, i - st))); }
                else if (c == '-' && i + 1 < n && s[i + 1] == '-') { while (i < n && s[i] != '\n') i++; list.Add(new Token(TokenKind.Comment, "\n")); }
                else if (c == '/' && i + 1 < n && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2, StringComparison.Ordinal); i = e < 0 ? n : e + 2; list.Add(new Token(TokenKind.Comment, " ")); }
                else if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\''))
                {
                    if (c != '\'') i++;
                    var sb = new StringBuilder();
                    i++;
                    while (i < n) { if (s[i] == '\'') { if (i + 1 < n && s[i + 1] == '\'') { sb.Append('\''); i += 2; continue; } i++; break; } sb.Append(s[i++]); }
                    list.Add(new Token(TokenKind.String, s.Substring(st, i - st), sb.ToString()));
                }
                else if (c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : '"';
                    var sb = new StringBuilder();
                    i++;
                    while (i < n) { if (s[i] == close) { if (i + 1 < n && s[i + 1] == close) { sb.Append(close); i += 2; continue; } i++; break; } sb.Append(s[i++]); }
                    list.Add(new Token(TokenKind.Quoted, s.Substring(st, i - st), sb.ToString()));
                }
                else if (c == '@' || c == '#')
                {
                    i++;
                    while (i < n && (s[i] == c || IsWordChar(s[i]))) i++;
                    list.Add(new Token(c == '@' ? TokenKind.Var : TokenKind.Temp, s.Substring(st, i - st)));
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(s[i + 1])))
                {
                    while (i < n && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                    if (i < n && (s[i] == 'e' || s[i] == 'E') && i + 1 < n && (char.IsDigit(s[i + 1]) || s[i + 1] == '-' || s[i + 1] == '+')) { i += 2; while (i < n && char.IsDigit(s[i])) i++; }
                    list.Add(new Token(TokenKind.Number, s.Substring(st, i - st)));
                }
                else if (IsWordChar(c)) { while (i < n && IsWordChar(s[i])) i++; list.Add(new Token(TokenKind.Word, s.Substring(st, i - st))); }
                else
                {
                    string two = i + 1 < n ? s.Substring(i, 2) : "";
                    if (two == "!=" || two == "<>" || two == "<=" || two == ">=" || two == "||" || two == "!<" || two == "!>") { list.Add(new Token(TokenKind.Symbol, two)); i += 2; }
                    else { list.Add(new Token(TokenKind.Symbol, c.ToString())); i++; }
                }
            }
            return list;
        }

        static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '$';

        // ---------- 分句：分号、GO 行，或没有分号时下一条语句的起始关键字 ----------
        static readonly HashSet<string> Starters = new HashSet<string>
        { "SELECT", "INSERT", "UPDATE", "DELETE", "DECLARE", "SET", "USE", "CREATE", "DROP", "ALTER", "EXEC", "EXECUTE", "TRUNCATE", "PRINT", "COMMIT", "ROLLBACK", "BEGIN", "WITH", "SAVE" };

        public static List<List<Token>> Split(List<Token> all)
        {
            var toks = new List<(Token t, bool lineStart)>();
            bool nl = true;
            foreach (var t in all)
            {
                if (t.Kind == TokenKind.Space || t.Kind == TokenKind.Comment) { if (t.Text.Contains('\n')) nl = true; continue; }
                toks.Add((t, nl)); nl = false;
            }
            var stmts = new List<List<Token>>();
            var cur = new List<Token>();
            int depth = 0;
            string kind = null;
            bool seenSelect = false, seenValues = false, seenSet = false, seenDml = false;
            void Flush() { if (cur.Count > 0) stmts.Add(cur); cur = new List<Token>(); depth = 0; }
            for (int k = 0; k < toks.Count; k++)
            {
                var (t, lineStart) = toks[k];
                string u = t.Upper;
                string next = k + 1 < toks.Count ? toks[k + 1].t.Upper : "";
                if (depth == 0)
                {
                    if (u == ";") { Flush(); continue; }
                    if (u == "GO" && lineStart) { Flush(); continue; }
                    if (cur.Count > 0 && t.Kind == TokenKind.Word && Starters.Contains(u))
                    {
                        string prev = cur[cur.Count - 1].Upper;
                        bool split = true;
                        if (prev == "ON" || prev == "UNION" || prev == "ALL" || prev == "EXCEPT" || prev == "INTERSECT" || prev == "AS" && kind == "CREATE") split = false;
                        else if (u == "SELECT" && (kind == "INSERT" && !seenSelect && !seenValues || kind == "WITH" && !seenSelect && !seenDml)) split = false;
                        else if ((u == "INSERT" || u == "UPDATE" || u == "DELETE") && kind == "WITH" && !seenSelect && !seenDml) split = false;
                        else if (u == "SET" && kind == "UPDATE" && !seenSet) split = false;
                        else if (u == "WITH" && (next == "(" || next == "TIES")) split = false;
                        else if (u == "BEGIN" && next != "TRAN" && next != "TRANSACTION") split = false;
                        if (split) Flush();
                    }
                }
                if (u == "(") depth++;
                if (u == ")") depth--;
                if (cur.Count == 0) { kind = u; seenSelect = seenValues = seenSet = seenDml = false; }
                else if (depth == 0)
                {
                    if (u == "SELECT") seenSelect = true;
                    if (u == "VALUES") seenValues = true;
                    if (u == "SET") seenSet = true;
                    if (u == "INSERT" || u == "UPDATE" || u == "DELETE") seenDml = true;
                }
                cur.Add(t);
            }
            Flush();
            return stmts;
        }

        public static List<List<Token>> SplitTopLevel(List<Token> t, int from, int to, string sep)
        {
            var res = new List<List<Token>>();
            var cur = new List<Token>();
            int depth = 0;
            for (int i = from; i < to; i++)
            {
                if (t[i].Text == "(") depth++;
                if (t[i].Text == ")") depth--;
                if (depth == 0 && t[i].Kind == TokenKind.Symbol && t[i].Text == sep) { res.Add(cur); cur = new List<Token>(); continue; }
                cur.Add(t[i]);
            }
            res.Add(cur);
            return res;
        }

        /// <summary>SELECT 列表的各项（从下标 1 起，到顶层 FROM/WHERE 等为止）。</summary>
        public static List<List<Token>> SplitSelectList(List<Token> t, out int end)
        {
            int depth = 0; end = t.Count;
            for (int i = 1; i < t.Count; i++)
            {
                if (t[i].Text == "(") depth++;
                if (t[i].Text == ")") depth--;
                if (depth == 0 && t[i].Kind == TokenKind.Word && "FROM WHERE GROUP ORDER HAVING UNION INTO".Split(' ').Contains(t[i].Upper)) { end = i; break; }
            }
            return SplitTopLevel(t, 1, end, ",");
        }

        public static string Join(IEnumerable<Token> t) => string.Join(" ", t.Select(x => x.Sql()));

        static int Close(List<Token> x, int open)
        {
            int depth = 0;
            for (int i = open; i < x.Count; i++)
            {
                if (x[i].Text == "(" && x[i].Kind == TokenKind.Symbol) depth++;
                if (x[i].Text == ")" && x[i].Kind == TokenKind.Symbol && --depth == 0) return i;
            }
            return x.Count - 1;
        }

        static bool Is(List<Token> x, int i, string upper) => i >= 0 && i < x.Count && x[i].Upper == upper;
        static Token W(string s) => new Token(TokenKind.Word, s);
        static Token S(string s) => new Token(TokenKind.Symbol, s);
        static Token Str(string s) => new Token(TokenKind.String, "'" + s + "'", s);

        // ---------- 改写 ----------
        public static Translation Translate(List<Token> t, Session s)
        {
            var x = new List<Token>(t);
            var tr = new Translation();
            RemoveHints(x);
            Names(x, s);
            string kind = x[0].Upper;
            // Here TRUNCATE TABLE becomes a plain DELETE FROM, which leaves the table's
            // sqlite_sequence row as it is, so AUTOINCREMENT numbering carries on. SQL Server's
            // TRUNCATE TABLE resets the identity column back to its seed.
            if (kind == "TRUNCATE" && Is(x, 1, "TABLE")) { x.RemoveRange(0, 2); x.InsertRange(0, new[] { W("DELETE"), W("FROM") }); }
            if (kind == "CREATE" && Is(x, 1, "TABLE")) CreateTable(x, tr);
            FunctionCalls(x);
            Concat(x);
            Output(x, tr);
            Top(x);
            if (kind == "SELECT") SelectInto(x);
            tr.Variables = x.Where(k => k.Kind == TokenKind.Var).Select(k => k.Text).ToList();
            tr.Sql = Join(x);
            return tr;
        }

        /// <summary>
        /// This stub deletes table hints (WITH (NOLOCK), (UPDLOCK) and the others in Hints) from
        /// the statement, so they have no effect on locking or index choice. SQL Server applies
        /// them to the query.
        /// </summary>
        static void RemoveHints(List<Token> x)
        {
            for (int i = 0; i + 2 < x.Count; i++)
            {
                if (x[i].Upper == "WITH" && x[i + 1].Text == "(" && x[i + 2].Kind == TokenKind.Word && Hints.Contains(x[i + 2].Text))
                { x.RemoveRange(i, Close(x, i + 1) - i + 1); i--; }
                else if (i > 0 && x[i].Text == "(" && x[i - 1].IsName && x[i + 2].Text == ")" && x[i + 1].Kind == TokenKind.Word && Hints.Contains(x[i + 1].Text) && !x[i + 1].Text.Equals("INDEX", StringComparison.OrdinalIgnoreCase))
                { x.RemoveRange(i, 3); i--; }
            }
        }

        /// <summary>db..T、db.dbo.T、[db].[dbo].[T]、dbo.T：当前库去掉前缀，其他库 ATTACH 后写成 "库".T。</summary>
        static void Names(List<Token> x, Session s)
        {
            for (int i = 0; i + 2 < x.Count; i++)
            {
                if (!x[i].IsName || x[i + 1].Text != "." || (i > 0 && x[i - 1].Text == ".")) continue;
                int len;
                if (x[i + 2].Text == "." && i + 3 < x.Count && x[i + 3].IsName) len = 4;
                else if (x[i + 2].IsName && i + 4 < x.Count && x[i + 3].Text == "." && x[i + 4].IsName && x[i + 2].Value.Equals("dbo", StringComparison.OrdinalIgnoreCase)) len = 5;
                else if (x[i + 2].IsName && x[i].Value.Equals("dbo", StringComparison.OrdinalIgnoreCase) && x[i].Kind != TokenKind.Temp) { x.RemoveRange(i, 2); continue; }
                else continue;
                Token table = x[i + len - 1];
                string db = x[i].Value;
                string alias = db.Equals("tempdb", StringComparison.OrdinalIgnoreCase) ? null : s.SchemaFor(db);
                x.RemoveRange(i, len);
                if (alias == null) x.Insert(i, table);
                else x.InsertRange(i, new[] { new Token(TokenKind.Quoted, alias), S("."), table });
            }
        }

        static void FunctionCalls(List<Token> x)
        {
            for (int i = 0; i < x.Count; i++)
            {
                var k = x[i];
                if (k.Kind == TokenKind.Var)
                {
                    string u = k.Text.ToUpperInvariant();
                    // @@ROWCOUNT becomes changes(), which counts only rows changed by INSERT,
                    // UPDATE or DELETE, whereas SQL Server also sets @@ROWCOUNT after a SELECT.
                    // @@ERROR and @@TRANCOUNT here are always the literal 0, unlike SQL Server,
                    // which reports the last error number and the count of open transactions.
                    if (u == "@@IDENTITY") x[i] = W("last_insert_rowid()");
                    else if (u == "@@ROWCOUNT") x[i] = W("changes()");
                    else if (u == "@@ERROR" || u == "@@TRANCOUNT") x[i] = W("0");
                    continue;
                }
                if (k.Kind != TokenKind.Word) continue;
                if (k.Upper == "CURRENT_TIMESTAMP") { x[i] = W("getdate()"); continue; }
                if (!Is(x, i + 1, "(")) continue;
                int close = Close(x, i + 1);
                switch (k.Upper)
                {
                    case "ISNULL": x[i] = W("IFNULL"); break;
                    case "SCOPE_IDENTITY": x[i] = W("last_insert_rowid"); break;
                    case "DATEPART":
                        x[i] = W("tsql_" + k.Upper.ToLowerInvariant());
                        if (x[i + 2].Kind == TokenKind.Word) x[i + 2] = Str(x[i + 2].Text);
                        break;
                    case "CONVERT":
                        {
                            int comma = i + 2;
                            int depth = 0;
                            for (; comma < close; comma++) { if (x[comma].Text == "(") depth++; if (x[comma].Text == ")") depth--; if (depth == 0 && x[comma].Text == ",") break; }
                            string type = string.Concat(x.GetRange(i + 2, comma - i - 2).Select(y => y.Sql()));
                            x.RemoveRange(i + 2, comma - i - 2);
                            x.Insert(i + 2, Str(type));
                            x[i] = W("tsql_convert");
                            break;
                        }
                    case "CAST":
                        {
                            int depth = 0, asAt = -1;
                            for (int j = i + 1; j < close; j++) { if (x[j].Text == "(") depth++; if (x[j].Text == ")") depth--; if (depth == 1 && x[j].Upper == "AS") asAt = j; }
                            if (asAt < 0) break;
                            string type = string.Concat(x.GetRange(asAt + 1, close - asAt - 1).Select(y => y.Sql()));
                            var expr = x.GetRange(i + 2, asAt - i - 2);
                            x.RemoveRange(i + 2, close - i - 2);
                            x.InsertRange(i + 2, new[] { Str(type), S(",") }.Concat(expr));
                            x[i] = W("tsql_convert");
                            break;
                        }
                }
            }
        }

        /// <summary>+ 的一边是字符串（常量或返回字符串的函数）时改成 ||，并沿同一串 + 传开。</summary>
        static void Concat(List<Token> x)
        {
            bool TextLeft(int i)
            {
                var p = x[i - 1];
                if (p.Kind == TokenKind.String) return true;
                if (p.Text != ")") return false;
                int depth = 0, j = i - 1;
                for (; j >= 0; j--) { if (x[j].Text == ")") depth++; if (x[j].Text == "(" && --depth == 0) break; }
                return j > 0 && IsTextCall(j - 1);
            }
            bool IsTextCall(int j) => x[j].Kind == TokenKind.Word && (TextFunctions.Contains(x[j].Text) || x[j].Text == "tsql_convert" && j + 2 < x.Count && x[j + 2].Kind == TokenKind.String && x[j + 2].Value.ToUpperInvariant().Contains("CHAR"));
            bool TextRight(int i) => i + 1 < x.Count && (x[i + 1].Kind == TokenKind.String || IsTextCall(i + 1));
            int LeftStart(int i)
            {
                int j = i - 1;
                if (x[j].Text == ")") { int depth = 0; for (; j >= 0; j--) { if (x[j].Text == ")") depth++; if (x[j].Text == "(" && --depth == 0) break; } if (j > 0 && x[j - 1].Kind == TokenKind.Word) j--; }
                return j;
            }
            int RightEnd(int i)
            {
                int j = i + 1;
                if (j + 1 < x.Count && x[j].Kind == TokenKind.Word && x[j + 1].Text == "(") j++;
                if (j < x.Count && x[j].Text == "(") j = Close(x, j);
                return j;
            }
            var plus = Enumerable.Range(1, Math.Max(0, x.Count - 2)).Where(i => x[i].Kind == TokenKind.Symbol && x[i].Text == "+").ToList();
            var concat = new HashSet<int>(plus.Where(i => TextLeft(i) || TextRight(i)));
            bool changed = true;
            while (changed)
            {
                changed = false;
                foreach (int i in plus)
                {
                    if (concat.Contains(i)) continue;
                    int l = LeftStart(i) - 1, r = RightEnd(i) + 1;
                    if (concat.Contains(l) || concat.Contains(r)) { concat.Add(i); changed = true; }
                }
            }
            foreach (int i in concat) x[i] = S("||");
        }

        /// <summary>INSERT/UPDATE/DELETE ... OUTPUT Inserted.c ... 改为末尾的 RETURNING c。</summary>
        static void Output(List<Token> x, Translation tr)
        {
            string kind = x[0].Upper;
            if (kind != "INSERT" && kind != "UPDATE" && kind != "DELETE") return;
            int depth = 0, o = -1;
            for (int i = 0; i < x.Count; i++) { if (x[i].Text == "(") depth++; if (x[i].Text == ")") depth--; if (depth == 0 && x[i].Upper == "OUTPUT") { o = i; break; } }
            if (o < 0) return;
            int end = o + 1;
            depth = 0;
            for (; end < x.Count; end++) { if (x[end].Text == "(") depth++; if (x[end].Text == ")") depth--; if (depth == 0 && (x[end].Upper == "VALUES" || x[end].Upper == "SELECT" || x[end].Upper == "DEFAULT" || x[end].Upper == "FROM" || x[end].Upper == "WHERE")) break; }
            var list = x.GetRange(o + 1, end - o - 1);
            x.RemoveRange(o, end - o);
            for (int i = 0; i + 1 < list.Count; i++)
                if ((list[i].Upper == "INSERTED" || list[i].Upper == "DELETED") && list[i + 1].Text == ".") { list.RemoveRange(i, 2); i--; }
            x.Add(W("RETURNING"));
            x.AddRange(list);
            int tpos = kind == "DELETE" ? (Is(x, 1, "FROM") ? 2 : 1) : (Is(x, 1, "INTO") ? 2 : 1);
            if (Is(x, tpos + 1, ".")) tr.ReturningTable = new[] { x[tpos].Value, x[tpos + 2].Value };
            else tr.ReturningTable = new[] { null, x[tpos].Kind == TokenKind.Temp ? x[tpos].Text : x[tpos].Value };
        }

        /// <summary>SELECT [DISTINCT] TOP n / TOP (n) ... 改为该 SELECT 末尾的 LIMIT n。</summary>
        static void Top(List<Token> x)
        {
            for (int i = x.Count - 1; i >= 0; i--)
            {
                if (x[i].Upper != "SELECT") continue;
                int j = i + 1;
                if (Is(x, j, "DISTINCT") || Is(x, j, "ALL")) j++;
                if (!Is(x, j, "TOP")) continue;
                List<Token> n;
                int after;
                if (Is(x, j + 1, "(")) { int c = Close(x, j + 1); n = x.GetRange(j + 1, c - j); after = c + 1; }
                else { n = new List<Token> { x[j + 1] }; after = j + 2; }
                // PERCENT is dropped while n is kept, so TOP 10 PERCENT becomes LIMIT 10 and
                // returns ten rows. SQL Server returns that share of the result instead.
                if (Is(x, after, "PERCENT")) after++;
                // WITH TIES is dropped, so rows that tie with the last row under ORDER BY are cut
                // off at n. SQL Server returns those extra tied rows too.
                if (Is(x, after, "WITH") && Is(x, after + 1, "TIES")) after += 2;
                x.RemoveRange(j, after - j);
                int depth = 0, end = i;
                for (; end < x.Count; end++) { if (x[end].Text == "(") depth++; if (x[end].Text == ")" && --depth < 0) break; }
                x.InsertRange(end, new[] { W("LIMIT") }.Concat(n));
            }
        }

        /// <summary>SELECT ... INTO 表 FROM ... 改为 CREATE [TEMP] TABLE 表 AS SELECT ...；IDENTITY(INT,1,1) 改为 ROW_NUMBER()。</summary>
        static void SelectInto(List<Token> x)
        {
            int depth = 0, into = -1, order = -1, limit = x.Count;
            for (int i = 0; i < x.Count; i++)
            {
                if (x[i].Text == "(") depth++;
                if (x[i].Text == ")") depth--;
                if (depth != 0) continue;
                if (x[i].Upper == "INTO" && into < 0) into = i;
                if (x[i].Upper == "ORDER" && Is(x, i + 1, "BY")) order = i;
                if (x[i].Upper == "LIMIT") limit = i;
            }
            if (into < 0) return;
            var orderBy = order < 0 ? new List<Token>() : x.GetRange(order, limit - order);
            for (int i = 1; i < into; i++)
            {
                if (x[i].Upper != "IDENTITY" || !Is(x, i + 1, "(")) continue;
                int c = Close(x, i + 1);
                var args = SplitTopLevel(x, i + 2, c, ",");
                string seed = args.Count > 1 ? Join(args[1]) : "1", step = args.Count > 2 ? Join(args[2]) : "1";
                var rn = Lex("((ROW_NUMBER() OVER (" + Join(orderBy) + ") - 1) * (" + step + ") + (" + seed + "))").Where(k => k.Kind != TokenKind.Space).ToList();
                x.RemoveRange(i, c - i + 1);
                x.InsertRange(i, rn);
                into += rn.Count - (c - i + 1);
            }
            int nameEnd = into + 2;
            while (nameEnd + 1 < x.Count && x[nameEnd].Text == "." && x[nameEnd + 1].IsName) nameEnd += 2;
            var target = x.GetRange(into + 1, nameEnd - into - 1);
            x.RemoveRange(into, nameEnd - into);
            var head = new List<Token> { W("CREATE") };
            if (target[0].Kind == TokenKind.Temp) head.Add(W("TEMP"));
            head.Add(W("TABLE"));
            head.AddRange(target);
            head.Add(W("AS"));
            x.InsertRange(0, head);
        }

        /// <summary>T-SQL 的 CREATE TABLE 子集：IDENTITY、(MAX)、DECIMAL、DEFAULT GETDATE()、COLLATE。</summary>
        static void CreateTable(List<Token> x, Translation tr)
        {
            int open = x.FindIndex(k => k.Text == "(");
            if (open < 0) return;
            int close = Close(x, open);
            var nameToks = x.GetRange(2, open - 2);
            bool temp = nameToks.Count == 1 && nameToks[0].Kind == TokenKind.Temp;
            string schema = nameToks.Count == 3 ? nameToks[0].Value : temp ? "temp" : null;
            string table = nameToks[nameToks.Count - 1].Kind == TokenKind.Temp ? nameToks[nameToks.Count - 1].Text : nameToks[nameToks.Count - 1].Value;
            var defs = SplitTopLevel(x, open + 1, close, ",");
            string identityCol = null;
            long seed = 1;
            var outDefs = new List<List<Token>>();
            var idRecords = new List<(string col, string type)>();
            foreach (var d in defs)
            {
                if (d.Count == 0) continue;
                string first = d[0].Upper;
                if (first == "CONSTRAINT" || first == "PRIMARY" || first == "UNIQUE" || first == "FOREIGN" || first == "CHECK" || first == "INDEX")
                {
                    // An inline INDEX definition inside CREATE TABLE is discarded, and no index is
                    // created for it. SQL Server creates the index along with the table.
                    if (first == "INDEX") continue;
                    outDefs.Add(d);
                    continue;
                }
                // 列定义：名字、类型、约束
                int ti = 1, te = 1;
                while (te < d.Count && d[te].Kind == TokenKind.Word && !"IDENTITY NOT NULL PRIMARY UNIQUE DEFAULT CONSTRAINT CHECK REFERENCES COLLATE FOREIGN".Split(' ').Contains(d[te].Upper)) te++;
                if (Is(d, te, "(")) te = Close(d, te) + 1;
                var type = d.GetRange(ti, te - ti);
                string typeText = Join(type).Replace(" ", "");
                string baseType = type.Count > 0 ? type[0].Upper : "";
                var rest = d.GetRange(te, d.Count - te);
                int idAt = rest.FindIndex(k => k.Upper == "IDENTITY");
                if (idAt >= 0)
                {
                    if (Is(rest, idAt + 1, "("))
                    {
                        int c = Close(rest, idAt + 1);
                        var a = SplitTopLevel(rest, idAt + 2, c, ",");
                        // Only the seed argument of IDENTITY(seed, increment) is read, and the
                        // increment is ignored. The column becomes INTEGER PRIMARY KEY
                        // AUTOINCREMENT, which steps by 1, unlike SQL Server, which steps by the
                        // declared increment (for example 10, 20, 30 for IDENTITY(10,10)).
                        if (a.Count > 0 && long.TryParse(Join(a[0]).Replace(" ", ""), out var sd)) seed = sd;
                        rest.RemoveRange(idAt, c - idAt + 1);
                    }
                    else rest.RemoveAt(idAt);
                    identityCol = d[0].Value;
                    idRecords.Add((identityCol, typeText.ToUpperInvariant()));
                    for (int i = 0; i < rest.Count; i++)
                    {
                        if (rest[i].Upper == "NOT" && Is(rest, i + 1, "NULL")) { rest.RemoveRange(i, 2); i--; }
                        else if (rest[i].Upper == "NULL") { rest.RemoveAt(i); i--; }
                        else if (rest[i].Upper == "PRIMARY" && Is(rest, i + 1, "KEY")) { rest.RemoveRange(i, 2); i--; if (i >= 1 && rest[i].Upper != "CONSTRAINT" && Is(rest, i - 1, "CONSTRAINT")) { } }
                    }
                    rest.RemoveAll(k => k.Upper == "ASC" || k.Upper == "DESC");
                    // 约束名只剩下名字时去掉
                    for (int i = 0; i < rest.Count; i++) if (rest[i].Upper == "CONSTRAINT" && (i + 2 >= rest.Count)) { rest.RemoveRange(i, rest.Count - i); break; }
                    var nd = new List<Token> { d[0], W("INTEGER"), W("PRIMARY"), W("KEY"), W("AUTOINCREMENT") };
                    nd.AddRange(rest);
                    outDefs.Add(nd);
                    continue;
                }
                // (MAX) 去掉；DECIMAL/NUMERIC/MONEY 以 REAL 亲和性存放，声明里保留原类型名
                if (type.Count >= 4 && type[type.Count - 2].Upper == "MAX") type.RemoveRange(type.Count - 3, 3);
                // DECIMAL, NUMERIC, MONEY and SMALLMONEY are renamed with a _FLOAT suffix, so
                // under SQLite's affinity rules (the name contains "FLOA") the column gets REAL
                // affinity and stores binary floating-point values. SQL Server stores these types
                // as exact fixed-point numbers.
                if (baseType == "DECIMAL" || baseType == "NUMERIC" || baseType == "MONEY" || baseType == "SMALLMONEY") type[0] = W(baseType + "_FLOAT");
                bool isText = baseType.Contains("CHAR") || baseType.Contains("TEXT") || baseType == "SYSNAME";
                for (int i = 0; i < rest.Count; i++)
                {
                    if (rest[i].Upper == "DEFAULT")
                    {
                        var fn = rest.Skip(i + 1).FirstOrDefault(k => k.Kind == TokenKind.Word);
                        if (fn != null && (fn.Upper == "GETDATE" || fn.Upper == "CURRENT_TIMESTAMP" || fn.Upper == "NEWID"))
                        {
                            int endDef = i + 1;
                            if (Is(rest, endDef, "(")) endDef = Close(rest, endDef) + 1;
                            else { endDef++; if (Is(rest, endDef, "(")) endDef = Close(rest, endDef) + 1; }
                            string expr = fn.Upper == "NEWID" ? "(upper(substr(hex(randomblob(16)),1,8)||'-'||substr(hex(randomblob(16)),1,4)||'-'||substr(hex(randomblob(16)),1,4)||'-'||substr(hex(randomblob(16)),1,4)||'-'||substr(hex(randomblob(16)),1,12)))"
                                : "(strftime('%Y-%m-%d %H:%M:%f','now','localtime'))";
                            rest.RemoveRange(i + 1, endDef - i - 1);
                            rest.Insert(i + 1, W(expr));
                        }
                    }
                    if (rest[i].Upper == "COLLATE" && i + 1 < rest.Count)
                    {
                        bool ci = rest[i + 1].Value.ToUpperInvariant().Contains("_CI");
                        rest.RemoveRange(i, 2);
                        // A collation name containing _CI maps to SQLite's NOCASE, which folds
                        // case only for ASCII letters. SQL Server case-insensitive collations also
                        // treat accented and other non-ASCII letters case-insensitively.
                        if (ci) { rest.Insert(i, W("COLLATE")); rest.Insert(i + 1, W("NOCASE")); i++; }
                        else isText = false;
                    }
                }
                if (isText && !rest.Any(k => k.Upper == "COLLATE")) rest.InsertRange(0, new[] { W("COLLATE"), W("NOCASE") });
                var col = new List<Token> { d[0] };
                col.AddRange(type);
                col.AddRange(rest);
                outDefs.Add(col);
            }
            if (identityCol != null)
            {
                // IDENTITY 列是主键（rowid）：别的 PRIMARY KEY 约束改为 UNIQUE，只含该列的去掉
                for (int k = outDefs.Count - 1; k >= 0; k--)
                {
                    var d = outDefs[k];
                    int p = d.FindIndex(z => z.Upper == "PRIMARY");
                    if (p < 0 || !Is(d, p + 1, "KEY") || d[0].Value == identityCol && Is(d, 1, "INTEGER")) continue;
                    if (d[0].Upper == "CONSTRAINT" || d[0].Upper == "PRIMARY")
                    {
                        var cols = d.Skip(p + 2).Where(z => z.IsName && z.Upper != "ASC" && z.Upper != "DESC").ToList();
                        if (cols.Count == 1 && cols[0].Value.Equals(identityCol, StringComparison.OrdinalIgnoreCase)) { outDefs.RemoveAt(k); continue; }
                    }
                    d.RemoveAt(p + 1); d[p] = W("UNIQUE");
                }
            }
            var body = new List<Token>();
            for (int k = 0; k < outDefs.Count; k++) { if (k > 0) body.Add(S(",")); body.AddRange(outDefs[k]); }
            var head = new List<Token> { W("CREATE") };
            if (temp) head.Add(W("TEMP"));
            head.Add(W("TABLE"));
            head.AddRange(nameToks);
            head.Add(S("("));
            x.Clear();
            x.AddRange(head); x.AddRange(body); x.Add(S(")"));
            if (idRecords.Count > 0)
            {
                string q = schema == null ? "" : "\"" + schema.Replace("\"", "\"\"") + "\".";
                tr.Post = new List<string> { "CREATE TABLE IF NOT EXISTS " + q + "__identity(tbl TEXT, col TEXT, type TEXT)" };
                foreach (var r in idRecords)
                    tr.Post.Add("INSERT INTO " + q + "__identity VALUES('" + table.Replace("'", "''") + "','" + r.col.Replace("'", "''") + "','" + r.type.Replace("'", "''") + "')");
                if (seed != 1) tr.Post.Add("INSERT INTO " + q + "sqlite_sequence(name, seq) VALUES('" + table.Replace("'", "''") + "', " + (seed - 1) + ")");
            }
        }
    }
}
