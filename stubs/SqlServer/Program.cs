// SQL Server stand-in (SQL Server cannot be had here). It speaks the part of SQL Server's wire
// protocol (TDS 7.4) that Mono's System.Data.SqlClient uses - pre-login without encryption, login,
// SQL batches, RPC sp_executesql with parameters, transactions, attention - on 127.0.0.1 and hands
// every statement, untranslated, to PostgreSQL through Npgsql: one PostgreSQL database per database
// name logged in to (lower-cased). PostgreSQL's errors come back as SQL errors (SqlException). It also
// answers the SQL Browser instance query on UDP 127.0.0.1:1434 with its TCP port, for any instance.
// Start: mono SqlServer.exe <tcp port> "Host=127.0.0.1;Port=5432;Username=postgres;Password=..."
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Threading;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn
{
    static class Program
    {
        static int port;

        static void Main(string[] args)
        {
            port = int.Parse(args[0]);
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Browser) { IsBackground = true }.Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1:{0}, statements to PostgreSQL", port);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => new Session(client, args[1]).Run()) { IsBackground = true }.Start();
            }
        }

        // SQL Browser: 0x04 + name asks for one instance, 0x02/0x03 for all of them; the answer is
        // 0x05, a length and "ServerName;..;InstanceName;..;tcp;<port>;;".
        static void Browser()
        {
            try
            {
                using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434)))
                    while (true)
                    {
                        var from = new IPEndPoint(IPAddress.Any, 0);
                        byte[] q = udp.Receive(ref from);
                        if (q.Length == 0 || q[0] < 2 || q[0] > 4) continue;
                        string instance = q[0] == 4 ? Encoding.ASCII.GetString(q, 1, q.Length - 1).TrimEnd('\0') : "MSSQLSERVER";
                        byte[] text = Encoding.ASCII.GetBytes(string.Format("ServerName;{0};InstanceName;{1};IsClustered;No;Version;11.0.0.0;tcp;{2};;", Environment.MachineName, instance, port));
                        var answer = new byte[3 + text.Length];
                        answer[0] = 5;
                        answer[1] = (byte)text.Length;
                        answer[2] = (byte)(text.Length >> 8);
                        text.CopyTo(answer, 3);
                        udp.Send(answer, answer.Length, from);
                    }
            }
            catch (SocketException e)
            {
                Console.WriteLine("SQL Browser not answering on UDP 1434: " + e.Message);
            }
        }
    }

    class Session
    {
        readonly NetworkStream net;
        readonly string pg;
        readonly MemoryStream output = new MemoryStream();
        readonly BinaryWriter w;
        NpgsqlConnection db;
        NpgsqlTransaction tran;
        int packetSize = 4096;

        public Session(TcpClient client, string pg)
        {
            net = client.GetStream();
            this.pg = pg;
            w = new BinaryWriter(output, Encoding.Unicode);
        }

        public void Run()
        {
            try
            {
                byte type, status;
                byte[] m;
                while ((m = Read(out type, out status)) != null)
                {
                    // Only an open transaction is rolled back on a reset; SQL Server also resets
                    // the rest of the session state, such as temporary tables and SET options.
                    if ((status & 0x08) != 0 && tran != null)   // connection reset by the client's pool
                    {
                        tran.Rollback();
                        tran = null;
                    }
                    switch (type)
                    {
                        case 0x12: PreLogin(); break;
                        case 0x10: Login(m); break;
                        case 0x01: Batch(m); break;
                        case 0x03: Rpc(m); break;
                        case 0x0E: TransactionRequest(m); break;
                        case 0x06: Done(0xFD, 0x20, 0, 0); break;   // attention
                        default: throw new NotSupportedException("TDS message type " + type);
                    }
                    Send();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            finally
            {
                if (db != null) db.Dispose();
                net.Dispose();
            }
        }

        byte[] Read(out byte type, out byte status)
        {
            var m = new MemoryStream();
            type = status = 0;
            byte[] header;
            do
            {
                header = ReadExactly(8);
                byte[] body = header == null ? null : ReadExactly((header[2] << 8 | header[3]) - 8);
                if (body == null) return null;
                if (m.Length == 0) { type = header[0]; status = header[1]; }
                m.Write(body, 0, body.Length);
            } while ((header[1] & 1) == 0);
            return m.ToArray();
        }

        byte[] ReadExactly(int n)
        {
            var b = new byte[n];
            for (int i = 0, r; i < n; i += r)
                if ((r = net.Read(b, i, n - i)) == 0) return null;
            return b;
        }

        // Sends what the tokens wrote as one reply (type 0x04) in packets of the agreed size.
        void Send()
        {
            byte[] data = output.ToArray();
            output.SetLength(0);
            int chunk = packetSize - 8, id = 1;
            for (int at = 0; ; at += chunk)
            {
                int n = Math.Min(chunk, data.Length - at);
                bool last = at + n >= data.Length;
                var p = new byte[8 + n];
                p[0] = 0x04;
                p[1] = (byte)(last ? 1 : 0);
                p[2] = (byte)((n + 8) >> 8);
                p[3] = (byte)(n + 8);
                p[6] = (byte)id++;
                Buffer.BlockCopy(data, at, p, 8, n);
                net.Write(p, 0, p.Length);
                if (last) break;
            }
        }

        void PreLogin()
        {
            // VERSION 11.0, ENCRYPTION not supported, INSTOPT matched, THREADID, MARS off
            byte[][] options = { new byte[] { 11, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            int at = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                w.Write((byte)i);
                w.Write(new[] { (byte)(at >> 8), (byte)at, (byte)0, (byte)options[i].Length });
                at += options[i].Length;
            }
            w.Write((byte)0xFF);
            foreach (var o in options) w.Write(o);
        }

        void Login(byte[] m)
        {
            packetSize = BitConverter.ToInt32(m, 8);
            string database = Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, 68), BitConverter.ToUInt16(m, 70) * 2);
            // The login's user name and password are never read, so any login succeeds and works
            // with the PostgreSQL credentials from the connection string, while SQL Server rejects
            // a wrong login.
            var csb = new NpgsqlConnectionStringBuilder(pg);
            if (database != "") csb.Database = database.ToLowerInvariant();
            db = new NpgsqlConnection(csb.ConnectionString);
            try
            {
                db.Open();
            }
            catch (Exception e)
            {
                Error(e);
                Done(0xFD, 0x02, 0, 0);
                return;
            }
            EnvChange(1, database, "");
            EnvChange(4, packetSize.ToString(), packetSize.ToString());
            w.Write(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });   // collation Latin1 CI_AS
            const string program = "SQL Server stand-in";
            w.Write((byte)0xAD);
            w.Write((short)(10 + program.Length * 2));
            w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
            BVarChar(program);
            w.Write(new byte[] { 11, 0, 0, 0 });
            Done(0xFD, 0, 0, 0);
        }

        void Batch(byte[] m)
        {
            int at = BitConverter.ToInt32(m, 0);   // past ALL_HEADERS
            Execute(Encoding.Unicode.GetString(m, at, m.Length - at), new List<NpgsqlParameter>(), 0xFD);
            Done(0xFD, 0, 0, 0);
        }

        void Rpc(byte[] m)
        {
            int at = BitConverter.ToInt32(m, 0);
            int nameLength = BitConverter.ToUInt16(m, at);
            string proc = nameLength == 0xFFFF ? "#" + BitConverter.ToUInt16(m, at + 2) : Encoding.Unicode.GetString(m, at + 2, nameLength * 2);
            at += (nameLength == 0xFFFF ? 4 : 2 + nameLength * 2) + 2;   // name, option flags
            var parameters = new List<NpgsqlParameter>();
            while (at < m.Length && m[at] != 0x80 && m[at] != 0xFF)
            {
                string name = Encoding.Unicode.GetString(m, at + 1, m[at] * 2);
                // The status flags are skipped and no RETURNVALUE token is ever written, so output
                // parameters get no value back, unlike SQL Server, which returns them after the
                // call.
                at += 1 + m[at] * 2 + 1;   // name, status flags
                NpgsqlDbType type;
                object value = Value(m, ref at, out type);
                parameters.Add(new NpgsqlParameter(name, type) { Value = value });
            }
            // Any procedure other than sp_executesql gets an error here, while SQL Server runs it.
            if (proc == "#10" || proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                Execute((string)parameters[0].Value, parameters.GetRange(2, parameters.Count - 2), 0xFF);
            else
            {
                Error(new NotSupportedException("The stand-in runs sp_executesql only, not " + proc));
                Done(0xFF, 0x03, 0, 0);
            }
            w.Write((byte)0x79);
            w.Write(0);
            Done(0xFE, 0, 0, 0);
        }

        void TransactionRequest(byte[] m)
        {
            int request = BitConverter.ToUInt16(m, BitConverter.ToInt32(m, 0));
            byte[] id = BitConverter.GetBytes(1L), none = new byte[0];
            try
            {
                // Only begin, commit and rollback act; any other transaction request, such as a
                // savepoint, gets a plain DONE and changes nothing, whereas SQL Server carries it
                // out.
                if (request == 5)   // begin
                {
                    tran = db.BeginTransaction();
                    EnvChange(8, id, none);
                }
                else if (request == 7 || request == 8)   // commit, rollback
                {
                    if (request == 7) tran.Commit(); else tran.Rollback();
                    tran = null;
                    EnvChange(request == 7 ? 9 : 10, none, id);
                }
            }
            catch (Exception e)
            {
                Error(e);
                Done(0xFD, 0x03, 0, 0);
            }
            Done(0xFD, 0, 0, 0);
        }

        // Runs the statements; each result set and each row count goes back with its DONE token.
        void Execute(string sql, List<NpgsqlParameter> parameters, byte done)
        {
            try
            {
                using (var cmd = new NpgsqlCommand(sql, db, tran) { CommandTimeout = 0 })
                {
                    cmd.Parameters.AddRange(parameters.ToArray());
                    using (var r = cmd.ExecuteReader())
                    {
                        do
                            if (r.FieldCount > 0) ResultSet(r, done);
                        while (r.NextResult());
                        foreach (var s in r.Statements)
                            if (s.StatementType != StatementType.Select)
                                Done(done, s.StatementType == StatementType.Other ? 0x01 : 0x11,
                                     s.StatementType == StatementType.Insert ? 0xC3 : s.StatementType == StatementType.Delete ? 0xC4 : 0xC5, (long)s.Rows);
                    }
                }
            }
            catch (Exception e)
            {
                Error(e);
                Done(done, 0x03, 0, 0);
            }
        }

        void ResultSet(NpgsqlDataReader r, byte done)
        {
            int n = r.FieldCount;
            var rows = new List<object[]>();
            while (r.Read())
            {
                var row = new object[n];
                r.GetValues(row);
                rows.Add(row);
            }
            var types = new byte[n];
            var scales = new int[n];
            w.Write((byte)0x81);
            w.Write((short)n);
            for (int i = 0; i < n; i++)
            {
                Type t = r.GetFieldType(i);
                // Column metadata comes from the .NET type of the values, not from the declared
                // column. Every integer column is INTN and every text column is nvarchar(max).
                // Decimals are reported with precision 38 and the largest scale found in the rows.
                // SQL Server reports each column's declared type, length, precision and scale.
                types[i] = t == typeof(int) || t == typeof(short) || t == typeof(long) ? (byte)0x26 : t == typeof(bool) ? (byte)0x68
                    : t == typeof(double) || t == typeof(float) ? (byte)0x6D : t == typeof(decimal) ? (byte)0x6A : t == typeof(Guid) ? (byte)0x24
                    : t == typeof(DateTime) ? (r.GetDataTypeName(i) == "date" ? (byte)0x28 : (byte)0x2A) : t == typeof(byte[]) ? (byte)0xA5 : (byte)0xE7;
                w.Write(0);                 // user type
                w.Write((short)1);          // nullable
                w.Write(types[i]);
                switch (types[i])
                {
                    case 0x26: case 0x68: case 0x6D: case 0x24:
                        w.Write((byte)(t == typeof(bool) ? 1 : t == typeof(Guid) ? 16 : System.Runtime.InteropServices.Marshal.SizeOf(t)));
                        break;
                    case 0x6A:
                        foreach (var row in rows)
                            if (row[i] is decimal) scales[i] = Math.Max(scales[i], decimal.GetBits((decimal)row[i])[3] >> 16 & 0xFF);
                        w.Write(new byte[] { 17, 38, (byte)scales[i] });
                        break;
                    case 0x2A: w.Write((byte)7); break;
                    case 0xA5: w.Write((ushort)0xFFFF); break;
                    case 0xE7: w.Write((ushort)0xFFFF); w.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }); break;
                }
                BVarChar(r.GetName(i));
            }
            foreach (var row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < n; i++) Write(types[i], scales[i], row[i]);
            }
            Done(done, 0x11, 0xC1, rows.Count);
        }

        void Write(byte type, int scale, object v)
        {
            if (v == DBNull.Value)
            {
                if (type == 0xA5 || type == 0xE7) w.Write(ulong.MaxValue); else w.Write((byte)0);
                return;
            }
            switch (type)
            {
                case 0x26:
                    if (v is short) { w.Write((byte)2); w.Write((short)v); }
                    else if (v is int) { w.Write((byte)4); w.Write((int)v); }
                    else { w.Write((byte)8); w.Write((long)v); }
                    break;
                case 0x68: w.Write((byte)1); w.Write((bool)v); break;
                case 0x6D:
                    if (v is float) { w.Write((byte)4); w.Write((float)v); } else { w.Write((byte)8); w.Write((double)v); }
                    break;
                case 0x6A:
                    decimal d = (decimal)v;
                    int[] bits = decimal.GetBits(d);
                    var mantissa = new BigInteger((uint)bits[0]) | new BigInteger((uint)bits[1]) << 32 | new BigInteger((uint)bits[2]) << 64;
                    var bytes = new byte[16];
                    byte[] mb = (mantissa * BigInteger.Pow(10, scale - (bits[3] >> 16 & 0xFF))).ToByteArray();
                    Array.Copy(mb, bytes, Math.Min(mb.Length, 16));
                    w.Write((byte)17);
                    w.Write((byte)(d < 0 ? 0 : 1));
                    w.Write(bytes);
                    break;
                case 0x24: w.Write((byte)16); w.Write(((Guid)v).ToByteArray()); break;
                case 0x28: w.Write((byte)3); Days((DateTime)v); break;
                case 0x2A:
                    w.Write((byte)8);
                    long ticks = ((DateTime)v).TimeOfDay.Ticks;
                    w.Write((uint)ticks);
                    w.Write((byte)(ticks >> 32));
                    Days((DateTime)v);
                    break;
                default:
                    byte[] data = v as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                    w.Write((ulong)data.Length);
                    if (data.Length > 0) { w.Write(data.Length); w.Write(data); }
                    w.Write(0);
                    break;
            }
        }

        void Days(DateTime d)
        {
            int days = (int)(d.Date.Ticks / TimeSpan.TicksPerDay);
            w.Write(new[] { (byte)days, (byte)(days >> 8), (byte)(days >> 16) });
        }

        // One RPC parameter: TYPE_INFO, then the value, as SqlClient sends them.
        static object Value(byte[] m, ref int at, out NpgsqlDbType type)
        {
            byte t = m[at++];
            int max = 0, scale = 0;
            switch (t)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24: max = m[at++]; break;
                case 0x6A: case 0x6C: scale = m[at + 2]; at += 3; break;
                case 0x28: break;
                case 0x29: case 0x2A: case 0x2B: scale = m[at++]; break;
                case 0xA7: case 0xAF: case 0xE7: case 0xEF: max = BitConverter.ToUInt16(m, at); at += 7; break;
                case 0xA5: case 0xAD: max = BitConverter.ToUInt16(m, at); at += 2; break;
                default: throw new NotSupportedException("parameter type 0x" + t.ToString("X2"));
            }
            byte[] v = null;
            if (t >= 0xA5 && max == 0xFFFF)   // PLP: total length, chunks, 0
            {
                bool isNull = BitConverter.ToUInt64(m, at) == ulong.MaxValue;
                at += 8;
                var chunks = new MemoryStream();
                for (int c; !isNull && (c = BitConverter.ToInt32(m, at)) != 0; at += c) chunks.Write(m, at += 4, c);
                if (!isNull) { at += 4; v = chunks.ToArray(); }
            }
            else
            {
                int n = t >= 0xA5 ? BitConverter.ToUInt16(m, at) : m[at];
                at += t >= 0xA5 ? 2 : 1;
                if (t >= 0xA5 ? n != 0xFFFF : n != 0) { v = new byte[n]; Array.Copy(m, at, v, 0, n); at += n; }
            }
            int size = v == null ? max : v.Length;
            switch (t)
            {
                case 0x26:
                    type = size == 8 ? NpgsqlDbType.Bigint : size == 4 ? NpgsqlDbType.Integer : NpgsqlDbType.Smallint;
                    if (v == null) return DBNull.Value;
                    return size == 8 ? BitConverter.ToInt64(v, 0) : size == 4 ? BitConverter.ToInt32(v, 0) : size == 2 ? (object)BitConverter.ToInt16(v, 0) : (short)v[0];
                case 0x68: type = NpgsqlDbType.Boolean; return v == null ? DBNull.Value : (object)(v[0] != 0);
                case 0x6D:
                    type = size == 4 ? NpgsqlDbType.Real : NpgsqlDbType.Double;
                    return v == null ? DBNull.Value : size == 4 ? BitConverter.ToSingle(v, 0) : (object)BitConverter.ToDouble(v, 0);
                case 0x6F:
                    type = NpgsqlDbType.Timestamp;
                    if (v == null) return DBNull.Value;
                    return size == 4 ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(v, 0)).AddMinutes(BitConverter.ToUInt16(v, 2))
                        : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(v, 0)).AddTicks((BitConverter.ToUInt32(v, 4) * 100000L + 1) / 3);
                case 0x6A: case 0x6C:
                    type = NpgsqlDbType.Numeric;
                    if (v == null) return DBNull.Value;
                    var digits = new byte[17];
                    Array.Copy(v, 1, digits, 0, v.Length - 1);
                    decimal d = new decimal(BitConverter.ToInt32(digits, 0), BitConverter.ToInt32(digits, 4), BitConverter.ToInt32(digits, 8), v[0] == 0, (byte)scale);
                    return d;
                case 0x24: type = NpgsqlDbType.Uuid; return v == null ? DBNull.Value : (object)new Guid(v);
                case 0x28: type = NpgsqlDbType.Date; return v == null ? DBNull.Value : (object)new DateTime((v[0] | v[1] << 8 | v[2] << 16) * TimeSpan.TicksPerDay);
                case 0x29: case 0x2A: case 0x2B:
                    type = t == 0x29 ? NpgsqlDbType.Time : t == 0x2A ? NpgsqlDbType.Timestamp : NpgsqlDbType.TimestampTz;
                    if (v == null) return DBNull.Value;
                    int timeLength = scale < 3 ? 3 : scale < 5 ? 4 : 5;
                    long units = 0;
                    for (int i = timeLength - 1; i >= 0; i--) units = units << 8 | v[i];
                    var time = new TimeSpan(units * (long)Math.Pow(10, 7 - scale));
                    if (t == 0x29) return time;
                    var date = new DateTime((v[timeLength] | v[timeLength + 1] << 8 | v[timeLength + 2] << 16) * TimeSpan.TicksPerDay) + time;
                    return t == 0x2A ? (object)date : new DateTimeOffset(date, TimeSpan.Zero);
                case 0xA5: case 0xAD: type = NpgsqlDbType.Bytea; return v == null ? DBNull.Value : (object)v;
                default:
                    type = NpgsqlDbType.Text;
                    if (v == null) return DBNull.Value;
                    return t == 0xE7 || t == 0xEF ? Encoding.Unicode.GetString(v) : Encoding.GetEncoding(1252).GetString(v);
            }
        }

        void Error(Exception e)
        {
            var pe = e as PostgresException;
            string message = pe != null ? pe.MessageText : e.Message;
            w.Write((byte)0xAA);
            w.Write((short)(14 + message.Length * 2));
            // Every error carries number 50000, state 1 and class 16, so SqlException.Number is
            // always 50000; SQL Server sends each error's own number, state and severity.
            w.Write(50000);
            w.Write(new byte[] { 1, 16 });   // state, class
            w.Write((short)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            w.Write(new byte[] { 0, 0 });    // server, procedure
            w.Write(0);                      // line
        }

        void Done(byte token, int status, int command, long rows)
        {
            w.Write(token);
            w.Write((short)status);
            w.Write((short)command);
            w.Write(rows);
        }

        void EnvChange(int type, string value, string old)
        {
            EnvChange(type, Encoding.Unicode.GetBytes(value), Encoding.Unicode.GetBytes(old), 2);
        }

        void EnvChange(int type, byte[] value, byte[] old, int unit = 1)
        {
            w.Write((byte)0xE3);
            w.Write((short)(3 + value.Length + old.Length));
            w.Write((byte)type);
            w.Write((byte)(value.Length / unit));
            w.Write(value);
            w.Write((byte)(old.Length / unit));
            w.Write(old);
        }

        void BVarChar(string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }
    }
}
