// 替身：SQL Server 的 TDS 7.4 服务端（PRELOGIN、LOGIN7、SQL 批、RPC sp_executesql、事务请求、Attention）。
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>一个客户端连接：收 TDS 请求，交给 Session 执行，把结果写回。</summary>
    public sealed class TdsConnection
    {
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        readonly TcpClient client;
        readonly NetworkStream stream;
        int packetSize = 4096;
        Session session;
        string loginDatabase;
        long tranId;

        public TdsConnection(TcpClient c) { client = c; client.NoDelay = true; stream = c.GetStream(); }

        public void Run()
        {
            try
            {
                while (true)
                {
                    var msg = ReadMessage(out byte type, out byte status);
                    if (msg == null) break;
                    // Both reset bits (0x08 and 0x10) are skipped while a transaction is open. In
                    // TDS only RESETCONNECTIONSKIPTRAN keeps the transaction; RESETCONNECTION
                    // resets it as well.
                    if ((status & 0x18) != 0 && session != null && !session.InTransaction) session.Reset(loginDatabase);
                    switch (type)
                    {
                        case 0x12: PreLogin(); break;
                        case 0x10: Login(msg); break;
                        case 0x01: Batch(msg); break;
                        case 0x03: Rpc(msg); break;
                        case 0x0E: Transaction(msg); break;
                        case 0x06: { var w = new TdsWriter(); w.Done(0xFD, 0x20, 0, 0); Send(w); break; }
                        default: throw new InvalidDataException("unknown TDS packet type " + type);
                    }
                }
            }
            catch (IOException) { }
            catch (Exception e) { Console.Error.WriteLine("connection: " + e); }
            finally { session?.Dispose(); client.Close(); }
        }

        byte[] ReadMessage(out byte type, out byte status)
        {
            var body = new MemoryStream();
            type = 0; status = 0;
            var head = new byte[8];
            while (true)
            {
                if (!ReadFull(head, 8)) return null;
                type = head[0]; byte st = head[1];
                status |= st;
                int len = (head[2] << 8) | head[3];
                var buf = new byte[len - 8];
                if (!ReadFull(buf, buf.Length)) return null;
                body.Write(buf, 0, buf.Length);
                if ((st & 0x01) != 0) return body.ToArray();
            }
        }

        bool ReadFull(byte[] buf, int n)
        {
            int off = 0;
            while (off < n)
            {
                int r = stream.Read(buf, off, n - off);
                if (r <= 0) return false;
                off += r;
            }
            return true;
        }

        void Send(TdsWriter w, byte type = 0x04)
        {
            byte[] data = w.ToArray();
            int max = packetSize - 8, off = 0;
            byte id = 1;
            do
            {
                int n = Math.Min(max, data.Length - off);
                var pkt = new byte[n + 8];
                pkt[0] = type;
                pkt[1] = (byte)(off + n >= data.Length ? 1 : 0);
                pkt[2] = (byte)((n + 8) >> 8); pkt[3] = (byte)(n + 8);
                pkt[6] = id++;
                Buffer.BlockCopy(data, off, pkt, 8, n);
                stream.Write(pkt, 0, pkt.Length);
                off += n;
            } while (off < data.Length);
            stream.Flush();
        }

        void PreLogin()
        {
            // 选项：VERSION、ENCRYPTION(0x02 不支持加密)、INSTOPT、THREADID、MARS
            var opts = new List<(byte tok, byte[] data)>
            {
                (0, new byte[] { 16, 0, 0x07, 0xD0, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }),
                (3, new byte[4]), (4, new byte[] { 0 })
            };
            var ms = new MemoryStream();
            int off = opts.Count * 5 + 1;
            foreach (var o in opts)
            {
                ms.WriteByte(o.tok); ms.WriteByte((byte)(off >> 8)); ms.WriteByte((byte)off);
                ms.WriteByte((byte)(o.data.Length >> 8)); ms.WriteByte((byte)o.data.Length);
                off += o.data.Length;
            }
            ms.WriteByte(0xFF);
            foreach (var o in opts) ms.Write(o.data, 0, o.data.Length);
            var w = new TdsWriter(); w.Bytes(ms.ToArray());
            Send(w);
        }

        void Login(byte[] m)
        {
            // The user name, password and other LOGIN7 fields are never read, so any credentials
            // are accepted, whereas SQL Server would reject a bad login with error 18456. Only the
            // packet size and the database name at offset 68 are taken.
            int size = BitConverter.ToInt32(m, 8);
            string Str(int pos) { int o = BitConverter.ToUInt16(m, pos), n = BitConverter.ToUInt16(m, pos + 2); return Encoding.Unicode.GetString(m, o, n * 2); }
            string db = Str(68);
            if (string.IsNullOrEmpty(db)) db = "master";
            var w = new TdsWriter();
            try { session = new Session(db); }
            catch (Exception e)
            {
                w.Error(4060, 1, 11, "Cannot open database \"" + db + "\" requested by the login. " + e.Message);
                w.Done(0xFD, 0x02, 0, 0);
                Send(w);
                return;
            }
            loginDatabase = db;
            // A requested size outside 512–32767 is silently left at 4096, and the ENVCHANGE below
            // always names 4096 as the old value.
            if (size >= 512 && size <= 32767) packetSize = size;
            // LOGINACK：接口 1、TDS 7.4（高字节在前）、程序名、版本
            var ack = new TdsWriter();
            ack.Byte(1); ack.Bytes(new byte[] { 0x74, 0, 0, 0x04 }); ack.BVarChar("Microsoft SQL Server"); ack.Bytes(new byte[] { 16, 0, 0x07, 0xD0 });
            byte[] a = ack.ToArray();
            w.Byte(0xAD); w.UShort(a.Length); w.Bytes(a);
            w.EnvChange(1, db, "master");
            w.EnvChange(4, packetSize.ToString(), "4096");
            w.EnvChangeBytes(7, Collation, new byte[0]);
            w.Done(0xFD, 0, 0, 0);
            Send(w);
        }

        /// <summary>
        /// The ALL_HEADERS block is only stepped over. The transaction descriptor and request count
        /// inside it are never read, unlike SQL Server. A stated total of 1024 or more leaves pos
        /// at 0.
        /// </summary>
        static string AllHeadersSkipped(byte[] m, out int pos)
        {
            pos = 0;
            if (m.Length >= 4)
            {
                int total = BitConverter.ToInt32(m, 0);
                if (total >= 4 && total <= m.Length && total < 1024) pos = total;
            }
            return null;
        }

        void Batch(byte[] m)
        {
            AllHeadersSkipped(m, out int pos);
            string sql = Encoding.Unicode.GetString(m, pos, m.Length - pos);
            var w = new TdsWriter();
            Execute(w, sql, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase), false);
            Send(w);
        }

        void Rpc(byte[] m)
        {
            AllHeadersSkipped(m, out int pos);
            var r = new TdsReader(m, pos);
            int nameLen = r.UShort();
            int procId = -1; string procName = null;
            if (nameLen == 0xFFFF) procId = r.UShort(); else procName = r.UnicodeChars(nameLen);
            r.UShort(); // option flags
            var args = new List<(string name, object value)>();
            while (!r.End)
            {
                byte b = r.PeekByte();
                if (b == 0x80 || b == 0xFF) break; // 批中的下一个 RPC（不支持，忽略）
                args.Add(r.Param());
            }
            if (procName != null)
            {
                switch (procName.ToLowerInvariant().Replace("[", "").Replace("]", "").Replace("dbo.", "").Replace("sys.", ""))
                {
                    case "sp_executesql": procId = 10; break;
                }
            }
            var w = new TdsWriter();
            var pars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            void Named(int from) { for (int i = from; i < args.Count; i++) if (!string.IsNullOrEmpty(args[i].name)) pars[args[i].name.StartsWith("@") ? args[i].name : "@" + args[i].name] = args[i].value; }
            // Only sp_executesql runs, whether named or sent as ProcID 10. Every other procedure,
            // including sp_prepare, sp_prepexec and sp_execute, gets error 2812 here, whereas SQL
            // Server would run it.
            switch (procId)
            {
                case 10:
                    // The declaration string in args[1] is skipped, so parameter types are never
                    // checked against it. Unnamed arguments are dropped instead of being bound by
                    // position.
                    Named(2);
                    Execute(w, Convert.ToString(args[0].value), pars, true);
                    break;
                default:
                    w.Error(2812, 1, 16, "Could not find stored procedure '" + (procName ?? procId.ToString()) + "'.");
                    w.Done(0xFE, 0x02, 0, 0);
                    break;
            }
            Send(w);
        }

        static void FinishProc(TdsWriter w)
        {
            w.Byte(0x79); w.Int(0);
            w.Done(0xFE, 0, 0, 0);
        }

        /// <summary>执行一批语句并写出结果；inProc 时按存储过程的格式（DONEINPROC…DONEPROC）。</summary>
        void Execute(TdsWriter w, string sql, Dictionary<string, object> pars, bool inProc)
        {
            string before = session.Database;
            byte doneTok = inProc ? (byte)0xFF : (byte)0xFD;
            bool any = false;
            try
            {
                session.ExecuteBatch(sql, pars, item =>
                {
                    if (session.Database != before) { w.EnvChange(1, session.Database, before); before = session.Database; }
                    if (item.Columns != null) w.ResultSet(item.Columns, item.Rows, Collation);
                    ushort st = (ushort)(0x01 | (item.Counted ? 0x10 : 0));
                    w.Done(doneTok, st, item.Command, item.Count);
                    any = true;
                });
                if (session.Database != before) w.EnvChange(1, session.Database, before);
                if (inProc) FinishProc(w);
                else if (any) w.ClearLastMore();
                else w.Done(0xFD, 0, 0, 0);
            }
            catch (Exception e)
            {
                if (session.Database != before) w.EnvChange(1, session.Database, before);
                var se = e as SqlError;
                w.Error(se?.Number ?? 50000, 1, 16, se?.Message ?? e.Message);
                if (inProc) { w.Byte(0x79); w.Int(se == null ? -6 : -4); w.Done(0xFE, 0x02, 0, 0); }
                else w.Done(0xFD, 0x02, 0, 0);
            }
        }

        void Transaction(byte[] m)
        {
            AllHeadersSkipped(m, out int pos);
            int req = BitConverter.ToUInt16(m, pos);
            var w = new TdsWriter();
            try
            {
                byte[] id = BitConverter.GetBytes(tranId);
                // Only begin (5), promote (6), commit (7) and rollback (8) are handled; any other
                // request, such as a save point, just gets a plain DONE. The isolation level, the
                // transaction names and the flag asking commit or rollback to begin a new
                // transaction are not read.
                switch (req)
                {
                    case 5:
                        session.Begin();
                        tranId++;
                        w.EnvChangeBytes(8, BitConverter.GetBytes(tranId), new byte[0]);
                        break;
                    case 7: session.Commit(); w.EnvChangeBytes(9, new byte[0], id); break;
                    case 8: session.Rollback(); w.EnvChangeBytes(10, new byte[0], id); break;
                    case 6: w.EnvChangeBytes(8, id, new byte[0]); break; // 提升为分布式事务：不支持，原样
                }
                w.Done(0xFD, 0, 0, 0);
            }
            catch (Exception e)
            {
                w.Error(50000, 1, 16, e.Message);
                w.Done(0xFD, 0x02, 0, 0);
            }
            Send(w);
        }
    }

    /// <summary>解析 RPC 参数（TYPE_INFO 与值）。</summary>
    sealed class TdsReader
    {
        readonly byte[] b; int p;
        public TdsReader(byte[] data, int pos) { b = data; p = pos; }
        public bool End => p >= b.Length;
        public byte PeekByte() => b[p];
        public byte Byte() => b[p++];
        public int UShort() { int v = BitConverter.ToUInt16(b, p); p += 2; return v; }
        public int Int() { int v = BitConverter.ToInt32(b, p); p += 4; return v; }
        public byte[] Take(int n) { var r = new byte[n]; Buffer.BlockCopy(b, p, r, 0, n); p += n; return r; }
        public string UnicodeChars(int n) { string s = Encoding.Unicode.GetString(b, p, n * 2); p += n * 2; return s; }

        public (string, object) Param()
        {
            string name = UnicodeChars(Byte());
            Byte(); // status
            byte t = Byte();
            return (name, Value(t));
        }

        object Value(byte t)
        {
            switch (t)
            {
                case 0x30: return (long)Byte();
                case 0x34: return (long)BitConverter.ToInt16(Take(2), 0);
                case 0x38: return (long)Int();
                case 0x7F: return BitConverter.ToInt64(Take(8), 0);
                case 0x32: return Byte() != 0;
                case 0x3E: return BitConverter.ToDouble(Take(8), 0);
                case 0x3B: return (double)BitConverter.ToSingle(Take(4), 0);
                case 0x3D: return DateTimeValue(Take(8));
                case 0x3C: return MoneyValue(Take(8));
                case 0x26: // INTN
                    {
                        Byte(); int n = Byte();
                        if (n == 0) return null;
                        var d = Take(n);
                        return n == 1 ? d[0] : n == 2 ? BitConverter.ToInt16(d, 0) : n == 4 ? BitConverter.ToInt32(d, 0) : BitConverter.ToInt64(d, 0);
                    }
                case 0x68: { Byte(); int n = Byte(); return n == 0 ? null : (object)(Byte() != 0); }
                case 0x6D: { Byte(); int n = Byte(); if (n == 0) return null; var d = Take(n); return n == 4 ? BitConverter.ToSingle(d, 0) : BitConverter.ToDouble(d, 0); }
                case 0x6E: { Byte(); int n = Byte(); if (n == 0) return null; var d = Take(n); return n == 4 ? BitConverter.ToInt32(d, 0) / 10000m : MoneyValue(d); }
                case 0x6F: { Byte(); int n = Byte(); if (n == 0) return null; var d = Take(n); return n == 8 ? DateTimeValue(d) : new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(d, 0)).AddMinutes(BitConverter.ToUInt16(d, 2)); }
                case 0x6A:
                case 0x6C: // DECIMALN / NUMERICN
                    {
                        Byte(); Byte(); int scale = Byte();
                        int n = Byte();
                        if (n == 0) return null;
                        bool pos = Byte() == 1;
                        var mag = new byte[16];
                        Buffer.BlockCopy(Take(n - 1), 0, mag, 0, n - 1);
                        var d = new decimal(BitConverter.ToInt32(mag, 0), BitConverter.ToInt32(mag, 4), BitConverter.ToInt32(mag, 8), !pos, (byte)scale);
                        return d;
                    }
                case 0x24: { Byte(); int n = Byte(); return n == 0 ? null : (object)new Guid(Take(16)); }
                case 0x28: { int n = Byte(); return n == 0 ? null : (object)DateValue(Take(3)); }
                case 0x29:
                case 0x2A:
                case 0x2B:
                    {
                        int scale = Byte(); int n = Byte();
                        if (n == 0) return null;
                        var d = Take(n);
                        int tl = scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
                        long units = 0;
                        for (int i = tl - 1; i >= 0; i--) units = (units << 8) | d[i];
                        var time = TimeSpan.FromTicks(units * (long)Math.Pow(10, 7 - scale));
                        if (t == 0x29) return time;
                        var date = DateValue(new[] { d[tl], d[tl + 1], d[tl + 2] });
                        return date + time;
                    }
                case 0xE7:
                case 0xEF:
                case 0xA7:
                case 0xAF:
                    {
                        // The five collation bytes are skipped, and single-byte strings are always
                        // decoded as Latin-1, where SQL Server uses the code page of the collation
                        // that was sent.
                        int max = UShort(); Take(5);
                        var d = max == 0xFFFF ? Plp() : Short();
                        if (d == null) return null;
                        return t == 0xE7 || t == 0xEF ? Encoding.Unicode.GetString(d) : Encoding.Latin1.GetString(d);
                    }
                case 0xA5:
                case 0xAD:
                    {
                        int max = UShort();
                        return max == 0xFFFF ? Plp() : Short();
                    }
                case 0x63:
                case 0x23:
                case 0x22: // NTEXT/TEXT/IMAGE
                    {
                        Int(); if (t != 0x22) Take(5);
                        int n = Int();
                        if (n < 0) return null;
                        var d = Take(n);
                        return t == 0x63 ? Encoding.Unicode.GetString(d) : t == 0x23 ? Encoding.Latin1.GetString(d) : (object)d;
                    }
                case 0xF1: { if (Byte() != 0) { UnicodeChars(Byte()); UnicodeChars(Byte()); UnicodeChars(UShort()); } var d = Plp(); return d == null ? null : Encoding.Unicode.GetString(d); }
                // Types such as sql_variant (0x62), user-defined types and table-valued parameters
                // (0xF3) are accepted by SQL Server, but here they end the call with error 8016.
                default: throw new SqlError(8016, "The incoming RPC parameter type 0x" + t.ToString("X2") + " is not supported.");
            }
        }

        byte[] Short() { int n = UShort(); return n == 0xFFFF ? null : Take(n); }

        byte[] Plp()
        {
            ulong total = BitConverter.ToUInt64(Take(8), 0);
            if (total == ulong.MaxValue) return null;
            var ms = new MemoryStream();
            while (true)
            {
                int n = Int();
                if (n == 0) break;
                ms.Write(Take(n), 0, n);
            }
            return ms.ToArray();
        }

        static DateTime DateTimeValue(byte[] d) => new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(d, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(d, 4) * 10 / 3.0));
        static DateTime DateValue(byte[] d) => new DateTime(1, 1, 1).AddDays(d[0] | (d[1] << 8) | (d[2] << 16));
        static decimal MoneyValue(byte[] d) => (((long)BitConverter.ToInt32(d, 0) << 32) | BitConverter.ToUInt32(d, 4)) / 10000m;
    }

    /// <summary>写 TDS 令牌流。</summary>
    sealed class TdsWriter
    {
        readonly MemoryStream ms = new MemoryStream();
        int lastDonePos = -1;
        public byte[] ToArray() => ms.ToArray();
        public void Byte(int v) => ms.WriteByte((byte)v);
        public void Bytes(byte[] d) => ms.Write(d, 0, d.Length);
        public void UShort(int v) { ms.WriteByte((byte)v); ms.WriteByte((byte)(v >> 8)); }
        public void Int(int v) => Bytes(BitConverter.GetBytes(v));
        public void Long(long v) => Bytes(BitConverter.GetBytes(v));
        public void BVarChar(string s) { s ??= ""; Byte(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public void UsVarChar(string s) { s ??= ""; UShort(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

        public void EnvChange(int type, string nv, string ov)
        {
            var t = new TdsWriter(); t.Byte(type); t.BVarChar(nv); t.BVarChar(ov);
            var d = t.ToArray(); Byte(0xE3); UShort(d.Length); Bytes(d);
        }

        public void EnvChangeBytes(int type, byte[] nv, byte[] ov)
        {
            Byte(0xE3); UShort(3 + nv.Length + ov.Length); Byte(type);
            Byte(nv.Length); Bytes(nv); Byte(ov.Length); Bytes(ov);
        }

        public void Done(byte token, ushort status, ushort cmd, long count)
        {
            lastDonePos = (int)ms.Length;
            Byte(token); UShort(status); UShort(cmd); Long(count);
        }

        /// <summary>最后一个 DONE 去掉 "more" 位。</summary>
        public void ClearLastMore()
        {
            if (lastDonePos < 0) return;
            var buf = ms.GetBuffer();
            buf[lastDonePos + 1] = (byte)(buf[lastDonePos + 1] & ~0x01);
        }

        public void Error(int number, int state, int cls, string message)
        {
            var t = new TdsWriter();
            t.Int(number); t.Byte(state); t.Byte(cls); t.UsVarChar(message); t.BVarChar("U8SQL"); t.BVarChar(""); t.Int(1);
            var d = t.ToArray(); Byte(0xAA); UShort(d.Length); Bytes(d);
        }

        public void ResultSet(IList<Column> cols, IList<object[]> rows, byte[] collation)
        {
            Byte(0x81); UShort(cols.Count);
            foreach (var c in cols)
            {
                // NOT NULL 的定长类型像 SQL Server 一样以不可空的定长类型发送（值前没有长度字节）；其余一律标为可空
                bool fixedLen = c.NotNull && (c.Type == TdsType.Int || c.Type == TdsType.BigInt || c.Type == TdsType.Float || c.Type == TdsType.Bit || c.Type == TdsType.DateTime);
                Int(0); UShort((fixedLen ? 0 : 0x0001) | (c.Identity ? 0x0010 : 0x0008));
                if (fixedLen) { Byte(c.Type == TdsType.Int ? 0x38 : c.Type == TdsType.BigInt ? 0x7F : c.Type == TdsType.Float ? 0x3E : c.Type == TdsType.Bit ? 0x32 : 0x3D); BVarChar(c.Name); continue; }
                switch (c.Type)
                {
                    case TdsType.Int: Byte(0x26); Byte(4); break;
                    case TdsType.BigInt: Byte(0x26); Byte(8); break;
                    case TdsType.Float: Byte(0x6D); Byte(8); break;
                    case TdsType.Bit: Byte(0x68); Byte(1); break;
                    case TdsType.DateTime: Byte(0x6F); Byte(8); break;
                    // Precision is always sent as 38 with byte length 17, not the column's
                    // declared precision.
                    case TdsType.Decimal: Byte(0x6C); Byte(17); Byte(38); Byte(c.Scale); break;
                    case TdsType.Guid: Byte(0x24); Byte(16); break;
                    // Non-max columns always claim 8000 bytes rather than their declared length,
                    // and all of them carry the one fixed collation.
                    case TdsType.NVarChar: Byte(0xE7); UShort(c.Max ? 0xFFFF : 8000); Bytes(collation); break;
                    case TdsType.VarBinary: Byte(0xA5); UShort(c.Max ? 0xFFFF : 8000); break;
                }
                BVarChar(c.Name);
            }
            foreach (var row in rows)
            {
                Byte(0xD1);
                for (int i = 0; i < cols.Count; i++)
                {
                    int at = (int)ms.Length;
                    Value(cols[i], row[i]);
                    if (cols[i].NotNull && row[i] != null && cols[i].Type is TdsType.Int or TdsType.BigInt or TdsType.Float or TdsType.Bit or TdsType.DateTime)
                    {
                        // 定长类型：去掉刚写的长度字节
                        var buf = ms.GetBuffer(); int end = (int)ms.Length;
                        Buffer.BlockCopy(buf, at + 1, buf, at, end - at - 1);
                        ms.SetLength(end - 1);
                    }
                }
            }
        }

        void Value(Column c, object v)
        {
            bool nul = v == null || v is DBNull;
            switch (c.Type)
            {
                case TdsType.Int: if (nul) Byte(0); else { Byte(4); Int((int)v); } break;
                case TdsType.BigInt: if (nul) Byte(0); else { Byte(8); Long((long)v); } break;
                case TdsType.Float: if (nul) Byte(0); else { Byte(8); Bytes(BitConverter.GetBytes((double)v)); } break;
                case TdsType.Bit: if (nul) Byte(0); else { Byte(1); Byte((bool)v ? 1 : 0); } break;
                case TdsType.Guid: if (nul) Byte(0); else { Byte(16); Bytes(((Guid)v).ToByteArray()); } break;
                case TdsType.DateTime:
                    if (nul) Byte(0);
                    else
                    {
                        var d = (DateTime)v; var base0 = new DateTime(1900, 1, 1);
                        Byte(8); Int((d.Date - base0).Days); Bytes(BitConverter.GetBytes((uint)Math.Round((d - d.Date).TotalMilliseconds * 0.3)));
                    }
                    break;
                case TdsType.Decimal:
                    if (nul) Byte(0);
                    else
                    {
                        decimal m = (decimal)v;
                        decimal whole = decimal.Truncate(Math.Abs(Math.Round(m, c.Scale)) * (decimal)Math.Pow(10, c.Scale));
                        int[] bits = decimal.GetBits(whole);
                        Byte(17); Byte(m < 0 ? 0 : 1); Int(bits[0]); Int(bits[1]); Int(bits[2]); Int(0);
                    }
                    break;
                case TdsType.NVarChar:
                case TdsType.VarBinary:
                    {
                        byte[] d = nul ? null : v as byte[] ?? Encoding.Unicode.GetBytes((string)v);
                        if (!c.Max) { if (d == null) UShort(0xFFFF); else { UShort(d.Length); Bytes(d); } }
                        else if (d == null) Long(-1);
                        else { Long(d.Length); if (d.Length > 0) { Int(d.Length); Bytes(d); } Int(0); }
                    }
                    break;
            }
        }
    }

    public enum TdsType { Int, BigInt, Float, Decimal, Bit, DateTime, NVarChar, VarBinary, Guid }

    public sealed class Column
    {
        public string Name;
        public TdsType Type;
        public byte Scale;
        public bool Max;
        public bool Identity;
        public string BaseTable;
        public bool NotNull;
    }

    /// <summary>以 SQL Server 错误号报告给客户端的错误。</summary>
    public sealed class SqlError : Exception
    {
        public int Number { get; }
        public SqlError(int number, string message) : base(message) { Number = number; }
    }
}
