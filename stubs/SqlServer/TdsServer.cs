// Stand-in for Microsoft SQL Server. It speaks TDS 7.4 (without encryption) on 127.0.0.1 and hands
// each statement on to SQLite (Mono.Data.Sqlite), one file <database>.db per database under its data
// folder. It rewrites only the T-SQL constructs that the program sends, and sends each column with
// its declared SQL type.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public class TdsServer
    {
        TcpListener listener;
        public readonly string DataDir;
        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public TdsServer(string dataDir, int port)
        {
            DataDir = dataDir;
            Directory.CreateDirectory(dataDir);
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            listener.Start();
            Thread t = new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); } catch { return; }
                    new Thread(() => new TdsSession(this, client).Run()) { IsBackground = true }.Start();
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        public void Stop() { listener.Stop(); }

        /// <summary>Runs T-SQL script files (batches separated by GO lines) on a database, as sqlcmd -i does.</summary>
        public void RunScripts(string database, IEnumerable<string> files)
        {
            using (SqliteConnection db = new SqliteConnection("Data Source=" + Path.Combine(DataDir, database + ".db") + ";Version=3"))
            {
                db.Open();
                foreach (string file in files)
                    foreach (string batch in Regex.Split(File.ReadAllText(file), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                        if (batch.Trim() != "")
                            using (SqliteCommand c = new SqliteCommand(TdsSession.Rewrite(batch, new Dictionary<string, object>(), out var bound), db))
                                c.ExecuteNonQuery();
            }
        }

        // SqlServerStandIn <port> [data folder] [--script <database> <file>...]; the folder defaults
        // to $STANDIN_DATA/sqlserver. With --script it runs the files and exits.
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
            string dir = args.Length > 1 && args[1] != "--script" ? args[1] : Path.Combine(Environment.GetEnvironmentVariable("STANDIN_DATA") ?? ".", "sqlserver");
            int script = Array.IndexOf(args, "--script");
            if (script >= 0)
            {
                new TdsServer(dir, port).RunScripts(args[script + 1], args.Skip(script + 2));
                return;
            }
            TdsServer server = new TdsServer(dir, port);
            server.Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1," + server.Port + ", data in " + dir);
            Thread.Sleep(Timeout.Infinite);
        }
    }

    class TdsSession
    {
        readonly TdsServer server;
        readonly TcpClient client;
        readonly NetworkStream stream;
        SqliteConnection db;
        const int PacketSize = 4096;

        public TdsSession(TdsServer server, TcpClient client)
        {
            this.server = server;
            this.client = client;
            stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    byte type;
                    byte[] msg = ReadMessage(out type);
                    if (msg == null) break;
                    switch (type)
                    {
                        case 0x12: Send(PreLoginResponse()); break;
                        case 0x10: Send(Login(msg)); break;
                        case 0x01: Send(Batch(msg)); break;
                        case 0x03: Send(Rpc(msg)); break;
                        case 0x06: Send(Done(0xFD, 0x20, 0, 0)); break;
                        default: Send(Concat(Error("Unsupported TDS message " + type), Done(0xFD, 0x02, 0, 0))); break;
                    }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                if (db != null) db.Dispose();
                client.Close();
            }
        }

        byte[] ReadMessage(out byte type)
        {
            MemoryStream ms = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            while (true)
            {
                if (!ReadExactly(header, 8)) return null;
                type = header[0];
                int len = (header[2] << 8) | header[3];
                byte[] body = new byte[len - 8];
                if (!ReadExactly(body, body.Length)) return null;
                ms.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0) return ms.ToArray();
            }
        }

        bool ReadExactly(byte[] buf, int n)
        {
            int read = 0;
            while (read < n)
            {
                int r = stream.Read(buf, read, n - read);
                if (r <= 0) return false;
                read += r;
            }
            return true;
        }

        void Send(byte[] payload)
        {
            int offset = 0;
            byte id = 1;
            do
            {
                int chunk = Math.Min(PacketSize - 8, payload.Length - offset);
                bool last = offset + chunk >= payload.Length;
                byte[] packet = new byte[chunk + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((chunk + 8) >> 8);
                packet[3] = (byte)(chunk + 8);
                packet[6] = id++;
                Buffer.BlockCopy(payload, offset, packet, 8, chunk);
                stream.Write(packet, 0, packet.Length);
                offset += chunk;
            } while (offset < payload.Length);
        }

        static byte[] Concat(params byte[][] parts)
        {
            MemoryStream ms = new MemoryStream();
            foreach (byte[] p in parts) ms.Write(p, 0, p.Length);
            return ms.ToArray();
        }

        // ---- login ----

        static byte[] PreLoginResponse()
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, MARS, terminator, then their data.
            return new byte[] {
                0x00, 0, 21, 0, 6,
                0x01, 0, 27, 0, 1,
                0x02, 0, 28, 0, 1,
                0x04, 0, 29, 0, 1,
                0xFF,
                15, 0, 0x07, 0xD0, 0, 0,
                0x02,
                0x00,
                0x00 };
        }

        byte[] Login(byte[] msg)
        {
            // The login never reads the user name or password, so every login succeeds, where SQL
            // Server refuses wrong credentials. A database with no file yet gets a new empty one,
            // because SQLite creates the file on open; SQL Server refuses a login to a database
            // that does not exist.
            int dbOffset = BitConverter.ToUInt16(msg, 68), dbLength = BitConverter.ToUInt16(msg, 70);
            string database = dbLength > 0 ? Encoding.Unicode.GetString(msg, dbOffset, dbLength * 2) : "master";
            db = new SqliteConnection("Data Source=" + Path.Combine(server.DataDir, database + ".db") + ";Version=3");
            db.Open();
            using (SqliteCommand c = new SqliteCommand("PRAGMA busy_timeout=10000;", db)) c.ExecuteNonQuery();

            TokenWriter w = new TokenWriter();
            w.EnvChange(1, database, "master");
            w.Byte(0xE3); w.UShort(8); w.Byte(7); w.Byte(5); w.Bytes(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }); w.Byte(0);
            // The packet size is always 4096, whatever size the login message asks for, while SQL
            // Server takes the size the client requests.
            w.EnvChange(4, PacketSize.ToString(), PacketSize.ToString());
            byte[] prog = Encoding.Unicode.GetBytes("Microsoft SQL Server");
            w.Byte(0xAD); w.UShort(1 + 4 + 1 + prog.Length + 4);
            w.Byte(1); w.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            w.Byte((byte)(prog.Length / 2)); w.Bytes(prog);
            w.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
            w.Bytes(Done(0xFD, 0, 0, 0));
            return w.ToArray();
        }

        // ---- requests ----

        static int SkipAllHeaders(byte[] msg)
        {
            return (int)BitConverter.ToUInt32(msg, 0);
        }

        byte[] Batch(byte[] msg)
        {
            int start = SkipAllHeaders(msg);
            string sql = Encoding.Unicode.GetString(msg, start, msg.Length - start);
            return Execute(sql, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase), false);
        }

        byte[] Rpc(byte[] msg)
        {
            TdsReader r = new TdsReader(msg, SkipAllHeaders(msg));
            int nameLength = r.UShort();
            string proc = nameLength == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "?") : r.UnicodeString(nameLength);
            r.UShort();
            var values = new List<KeyValuePair<string, object>>();
            var missing = new List<string>();
            while (r.Position < msg.Length)
            {
                string name = r.UnicodeString(r.Byte());
                byte status = r.Byte();
                object value = r.TypedValue();
                if ((status & 0x02) != 0) missing.Add(name);
                values.Add(new KeyValuePair<string, object>(name, value));
            }
            // Only sp_executesql, sent by its procedure id or by that exact name, is run; any
            // other stored procedure call gets this error, where SQL Server would run the
            // procedure.
            if (proc != "sp_executesql" || values.Count == 0)
                return Concat(Error("Could not find stored procedure '" + proc + "'."), Done(0xFE, 0x02, 0, 0));
            if (missing.Count > 0)
                return Concat(Error("The parameterized query expects the parameter '" + missing[0] + "', which was not supplied."), Done(0xFE, 0x02, 0, 0));
            var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 2; i < values.Count; i++) parameters[values[i].Key] = values[i].Value;
            return Execute((string)values[0].Value, parameters, true);
        }

        byte[] Execute(string sql, Dictionary<string, object> parameters, bool inProc)
        {
            byte doneToken = (byte)(inProc ? 0xFF : 0xFD);
            TokenWriter w = new TokenWriter();
            try
            {
                using (SqliteCommand cmd = new SqliteCommand(Rewrite(sql, parameters, out var bound), db))
                {
                    foreach (var p in bound) cmd.Parameters.Add(new SqliteParameter(p.Key, p.Value));
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0) WriteResult(w, reader, doneToken);
                        } while (reader.NextResult());
                        int affected = reader.RecordsAffected;
                        if (affected >= 0) w.Bytes(Done(doneToken, (ushort)(inProc ? 0x11 : 0x10), 0, affected));
                    }
                }
                if (inProc) { w.Byte(0x79); w.Int(0); w.Bytes(Done(0xFE, 0, 0, 0)); }
                else w.Bytes(Done(0xFD, 0, 0, 0));
            }
            catch (Exception e)
            {
                // Tokens already written for earlier result sets are dropped, so the client sees
                // only the error, while SQL Server sends the results that came before the failing
                // statement.
                w = new TokenWriter();
                w.Bytes(Error(e.Message));
                w.Bytes(Done(inProc ? (byte)0xFE : (byte)0xFD, 0x02, 0, 0));
            }
            return w.ToArray();
        }

        // ---- T-SQL to SQLite ----

        // Parameters outside string literals and comments; those are matched whole and kept as they are.
        static readonly Regex paramRegex = new Regex(@"'(?:[^']|'')*'|--[^\n]*|(?<!@)@(\w+)");

        internal static string Rewrite(string sql, Dictionary<string, object> parameters, out List<KeyValuePair<string, object>> bound)
        {
            sql = Regex.Replace(sql, @"@@identity", "last_insert_rowid()", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\[\s*([^\]]*?)\s*\]", "[$1]");
            sql = Regex.Replace(sql, @"INFORMATION_SCHEMA\.TABLES", "(SELECT name AS TABLE_NAME FROM sqlite_master WHERE type='table')", RegexOptions.IgnoreCase);
            if (Regex.IsMatch(sql, @"^\s*CREATE\s+TABLE", RegexOptions.IgnoreCase))
            {
                sql = Regex.Replace(sql, @"\bint\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)(\s+NOT\s+NULL)?(\s+PRIMARY\s+KEY)?", "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
                sql = Regex.Replace(sql, @"(n?varchar)\s*\(\s*max\s*\)", "$1", RegexOptions.IgnoreCase);
                sql = Regex.Replace(sql, @"(n?varchar(\s*\(\s*\d+\s*\))?)", "$1 COLLATE NOCASE", RegexOptions.IgnoreCase);
            }
            Match update = Regex.Match(sql, @"^\s*UPDATE\s+\[?(\w+)\]?\s", RegexOptions.IgnoreCase);
            if (update.Success)
                sql = Regex.Replace(sql, @"(?<![\w\]])\[?" + update.Groups[1].Value + @"\]?\.(?=[\[\w])", "", RegexOptions.IgnoreCase);
            var list = new List<KeyValuePair<string, object>>();
            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            sql = paramRegex.Replace(sql, m =>
            {
                if (!m.Groups[1].Success) return m.Value;
                string name = "@" + m.Groups[1].Value;
                if (!parameters.ContainsKey(name)) throw new Exception("Must declare the scalar variable \"" + name + "\".");
                if (!names.ContainsKey(name))
                {
                    names[name] = "@p" + names.Count;
                    list.Add(new KeyValuePair<string, object>(names[name], ToSqlite(parameters[name])));
                }
                return names[name];
            });
            bound = list;
            return sql;
        }

        static object ToSqlite(object v)
        {
            if (v == null) return DBNull.Value;
            if (v is DateTime) return ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            if (v is bool) return (bool)v ? 1L : 0L;
            // Decimal parameters are stored as double, so digits beyond a double's precision are
            // lost, unlike SQL Server's decimal columns.
            if (v is decimal) return (double)(decimal)v;
            return v;
        }

        // ---- results ----

        enum Col { Int, BigInt, Bit, Float, DateTime, NVarChar, VarBinary }

        static Col DeclaredType(string declared, object sample)
        {
            string d = (declared ?? "").ToLowerInvariant();
            if (d.Contains("bigint")) return Col.BigInt;
            if (d.Contains("int")) return Col.Int;
            if (d.Contains("bit") || d.Contains("bool")) return Col.Bit;
            // Decimal and numeric columns go to the client as 8-byte float, so it reads a double
            // where SQL Server would send a decimal value.
            if (d.Contains("float") || d.Contains("real") || d.Contains("double") || d.Contains("decimal") || d.Contains("numeric")) return Col.Float;
            if (d.Contains("date") || d.Contains("time")) return Col.DateTime;
            if (d.Contains("char") || d.Contains("text")) return Col.NVarChar;
            if (d.Contains("binary") || d.Contains("blob") || d.Contains("image")) return Col.VarBinary;
            if (sample is long) return ((long)sample >= int.MinValue && (long)sample <= int.MaxValue) ? Col.Int : Col.BigInt;
            if (sample is int) return Col.Int;
            if (sample is double || sample is float || sample is decimal) return Col.Float;
            if (sample is DateTime) return Col.DateTime;
            if (sample is bool) return Col.Bit;
            if (sample is byte[]) return Col.VarBinary;
            return Col.NVarChar;
        }

        void WriteResult(TokenWriter w, SqliteDataReader reader, byte doneToken)
        {
            int n = reader.FieldCount;
            var rows = new List<object[]>();
            while (reader.Read())
            {
                object[] row = new object[n];
                for (int i = 0; i < n; i++)
                {
                    try { row[i] = reader.GetValue(i); }
                    catch (FormatException) { row[i] = reader.GetString(i); }
                }
                rows.Add(row);
            }
            Col[] types = new Col[n];
            for (int i = 0; i < n; i++)
            {
                object sample = null;
                foreach (object[] row in rows) if (!(row[i] is DBNull)) { sample = row[i]; break; }
                types[i] = DeclaredType(reader.GetDataTypeName(i), sample);
            }

            w.Byte(0x81); w.UShort(n);
            for (int i = 0; i < n; i++)
            {
                w.Int(0); w.UShort(0x0009);
                switch (types[i])
                {
                    case Col.Int: w.Byte(0x26); w.Byte(4); break;
                    case Col.BigInt: w.Byte(0x26); w.Byte(8); break;
                    case Col.Bit: w.Byte(0x68); w.Byte(1); break;
                    case Col.Float: w.Byte(0x6D); w.Byte(8); break;
                    case Col.DateTime: w.Byte(0x6F); w.Byte(8); break;
                    case Col.NVarChar: w.Byte(0xE7); w.UShort(0xFFFF); w.Bytes(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }); break;
                    case Col.VarBinary: w.Byte(0xA5); w.UShort(0xFFFF); break;
                }
                string name = reader.GetName(i) ?? "";
                w.Byte((byte)name.Length); w.Bytes(Encoding.Unicode.GetBytes(name));
            }
            foreach (object[] row in rows)
            {
                w.Byte(0xD1);
                for (int i = 0; i < n; i++) WriteValue(w, types[i], row[i]);
            }
            w.Bytes(Done(doneToken, 0x11, 0xC1, rows.Count));
        }

        static void WriteValue(TokenWriter w, Col type, object v)
        {
            bool isNull = v == null || v is DBNull;
            switch (type)
            {
                case Col.Int:
                case Col.BigInt:
                    if (isNull) { w.Byte(0); break; }
                    long l = Convert.ToInt64(v, CultureInfo.InvariantCulture);
                    if (type == Col.Int) { w.Byte(4); w.Int((int)l); } else { w.Byte(8); w.Bytes(BitConverter.GetBytes(l)); }
                    break;
                case Col.Bit:
                    if (isNull) { w.Byte(0); break; }
                    w.Byte(1); w.Byte((byte)(Convert.ToInt64(v is bool ? ((bool)v ? 1 : 0) : v, CultureInfo.InvariantCulture) != 0 ? 1 : 0));
                    break;
                case Col.Float:
                    if (isNull) { w.Byte(0); break; }
                    w.Byte(8); w.Bytes(BitConverter.GetBytes(Convert.ToDouble(v, CultureInfo.InvariantCulture)));
                    break;
                case Col.DateTime:
                    if (isNull) { w.Byte(0); break; }
                    DateTime d = v is DateTime ? (DateTime)v : DateTime.Parse(Convert.ToString(v, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    TimeSpan sinceBase = d - new DateTime(1900, 1, 1);
                    w.Byte(8); w.Int(sinceBase.Days);
                    w.Int((int)Math.Round((sinceBase - TimeSpan.FromDays(sinceBase.Days)).TotalMilliseconds * 0.3));
                    break;
                case Col.NVarChar:
                case Col.VarBinary:
                    if (isNull) { w.Bytes(BitConverter.GetBytes(ulong.MaxValue)); break; }
                    byte[] data = type == Col.VarBinary && v is byte[] ? (byte[])v
                        : Encoding.Unicode.GetBytes(v is byte[] ? Encoding.UTF8.GetString((byte[])v) : Convert.ToString(v, CultureInfo.InvariantCulture));
                    w.Bytes(BitConverter.GetBytes((ulong)data.Length));
                    if (data.Length > 0) { w.Int(data.Length); w.Bytes(data); }
                    w.Int(0);
                    break;
            }
        }

        static byte[] Done(byte token, ushort status, ushort curCmd, long count)
        {
            TokenWriter w = new TokenWriter();
            w.Byte(token); w.UShort(status); w.UShort(curCmd); w.Bytes(BitConverter.GetBytes(count));
            return w.ToArray();
        }

        static byte[] Error(string message)
        {
            TokenWriter body = new TokenWriter();
            // Every error carries the same number, state and severity, whatever went wrong, while
            // SQL Server sends the number and severity of the actual error.
            body.Int(50000); body.Byte(1); body.Byte(16);
            body.UShort(message.Length); body.Bytes(Encoding.Unicode.GetBytes(message));
            body.Byte(0); body.Byte(0); body.Int(1);
            byte[] b = body.ToArray();
            TokenWriter w = new TokenWriter();
            w.Byte(0xAA); w.UShort(b.Length); w.Bytes(b);
            return w.ToArray();
        }
    }

    class TokenWriter
    {
        readonly MemoryStream ms = new MemoryStream();
        public void Byte(byte b) { ms.WriteByte(b); }
        public void Bytes(byte[] b) { ms.Write(b, 0, b.Length); }
        public void UShort(int v) { Bytes(BitConverter.GetBytes((ushort)v)); }
        public void Int(int v) { Bytes(BitConverter.GetBytes(v)); }
        public byte[] ToArray() { return ms.ToArray(); }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            byte[] n = Encoding.Unicode.GetBytes(newValue), o = Encoding.Unicode.GetBytes(oldValue);
            Byte(0xE3); UShort(3 + n.Length + o.Length); Byte(type);
            Byte((byte)newValue.Length); Bytes(n); Byte((byte)oldValue.Length); Bytes(o);
        }
    }

    /// <summary>Reads the typed parameter values of an RPC request (TYPE_INFO followed by the value).</summary>
    class TdsReader
    {
        readonly byte[] buf;
        public int Position;
        public TdsReader(byte[] buf, int position) { this.buf = buf; Position = position; }

        public byte Byte() { return buf[Position++]; }
        public int UShort() { int v = BitConverter.ToUInt16(buf, Position); Position += 2; return v; }
        public int Int() { int v = BitConverter.ToInt32(buf, Position); Position += 4; return v; }
        public byte[] Take(int n) { byte[] b = new byte[n]; Buffer.BlockCopy(buf, Position, b, 0, n); Position += n; return b; }
        public string UnicodeString(int chars) { string s = Encoding.Unicode.GetString(buf, Position, chars * 2); Position += chars * 2; return s; }

        byte[] Plp()
        {
            ulong total = BitConverter.ToUInt64(buf, Position); Position += 8;
            if (total == ulong.MaxValue) return null;
            MemoryStream ms = new MemoryStream();
            for (int chunk = Int(); chunk != 0; chunk = Int()) ms.Write(Take(chunk), 0, chunk);
            return ms.ToArray();
        }

        static object Number(byte[] b)
        {
            switch (b.Length)
            {
                case 1: return (long)b[0];
                case 2: return (long)BitConverter.ToInt16(b, 0);
                case 4: return (long)BitConverter.ToInt32(b, 0);
                default: return BitConverter.ToInt64(b, 0);
            }
        }

        static DateTime DateTimeValue(byte[] b)
        {
            if (b.Length == 4) return new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2));
            return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) / 0.3));
        }

        public object TypedValue()
        {
            byte type = Byte();
            byte[] b;
            switch (type)
            {
                case 0x30: return Number(Take(1));
                case 0x34: return Number(Take(2));
                case 0x38: return Number(Take(4));
                case 0x7F: return Number(Take(8));
                case 0x32: return Byte() != 0;
                case 0x3E: return BitConverter.ToDouble(Take(8), 0);
                case 0x3D: return DateTimeValue(Take(8));
                case 0x26: Byte(); b = Take(Byte()); return b.Length == 0 ? null : Number(b);
                case 0x68: Byte(); b = Take(Byte()); return b.Length == 0 ? (object)null : b[0] != 0;
                case 0x6D: Byte(); b = Take(Byte()); return b.Length == 0 ? (object)null : b.Length == 4 ? BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
                case 0x6F: Byte(); b = Take(Byte()); return b.Length == 0 ? (object)null : DateTimeValue(b);
                case 0x6A:
                case 0x6C:
                    {
                        Byte(); Byte(); int scale = Byte();
                        b = Take(Byte());
                        if (b.Length == 0) return null;
                        byte[] mag = new byte[17];
                        Buffer.BlockCopy(b, 1, mag, 0, b.Length - 1);
                        decimal d = (decimal)new System.Numerics.BigInteger(mag) / (decimal)Math.Pow(10, scale);
                        return b[0] == 1 ? d : -d;
                    }
                case 0x2A: { int scale = Byte(); b = Take(Byte()); if (b.Length == 0) return null; return DateTime2(b, scale); }
                case 0x28: { Byte(); b = Take(Byte()); if (b.Length == 0) return null; return DateTime2(b, -1); }
                case 0x24: Byte(); b = Take(Byte()); return b.Length == 0 ? (object)null : new Guid(b).ToString();
                case 0xE7:
                case 0xEF:
                case 0xA7:
                case 0xAF:
                    {
                        int max = UShort(); Take(5);
                        b = max == 0xFFFF ? Plp() : ReadShortLengthValue();
                        if (b == null) return null;
                        return type >= 0xE7 ? Encoding.Unicode.GetString(b) : Encoding.UTF8.GetString(b);
                    }
                case 0xA5:
                case 0xAD:
                    {
                        int max = UShort();
                        return max == 0xFFFF ? Plp() : ReadShortLengthValue();
                    }
                case 0x63:
                case 0x23:
                    {
                        Int(); Take(5);
                        int len = Int();
                        if (len < 0) return null;
                        b = Take(len);
                        return type == 0x63 ? Encoding.Unicode.GetString(b) : Encoding.UTF8.GetString(b);
                    }
                default: throw new NotSupportedException("TDS type 0x" + type.ToString("X2"));
            }
        }

        byte[] ReadShortLengthValue()
        {
            int len = UShort();
            return len == 0xFFFF ? null : Take(len);
        }

        static DateTime DateTime2(byte[] b, int scale)
        {
            int dateStart = scale < 0 ? 0 : b.Length - 3;
            int days = b[dateStart] | (b[dateStart + 1] << 8) | (b[dateStart + 2] << 16);
            DateTime d = new DateTime(1, 1, 1).AddDays(days);
            if (scale < 0) return d;
            long time = 0;
            for (int i = dateStart - 1; i >= 0; i--) time = (time << 8) | b[i];
            return d.AddTicks(time * (long)Math.Pow(10, 7 - scale));
        }
    }
}
