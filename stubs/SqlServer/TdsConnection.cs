// Stand-in for Microsoft SQL Server: one TDS 7.4 client connection (messages in, tokens out).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Numerics;
using System.Text;

namespace SqlServer
{
    internal class TdsConnection : IResultSink
    {
        private const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
        private const ushort More = 1, Error = 2, Counted = 0x10, Attention = 0x20;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        // VERSION 16.0.1000, ENCRYPTION 2 (not supported), INSTOPT, THREADID, MARS off; offsets and lengths big-endian.
        private static readonly byte[] PreLoginAnswer =
        {
            0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF, 16, 0, 3, 0xE8, 0, 0, 2, 0, 0
        };
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private readonly Engine engine;
        private readonly Stream input, output;
        private readonly int spid;
        private int packetSize = 4096, newPacketSize;
        private Session session;
        private BinaryWriter w;
        private bool inRpc;

        public TdsConnection(Engine engine, TcpClient client, int spid)
        {
            this.engine = engine;
            this.spid = spid;
            client.NoDelay = true;
            input = client.GetStream();
            output = new BufferedStream(input, 65536);
        }

        public void Run()
        {
            while (true)
            {
                byte[] msg = ReadMessage(out byte type);
                w = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                inRpc = type == 3;
                try
                {
                    if (type == 0x12)
                    {
                        // The same pre-login answer goes back whatever the client sends, and it
                        // offers no encryption, so no TLS handshake can follow, unlike SQL Server,
                        // which can negotiate TLS at this point.
                        w.Write(PreLoginAnswer);
                    }
                    else if (type == 0x10)
                    {
                        Login(msg);
                    }
                    else if (type == 6)
                    {
                        // An attention is only acknowledged: each request runs to its end before
                        // the next message is read, so nothing is cancelled, while SQL Server
                        // stops the running batch.
                        DoneToken(Done, Attention, 0, 0);
                    }
                    else if (session == null)
                    {
                        return;
                    }
                    else if (type == 1 || type == 3)
                    {
                        Request(msg);
                    }
                    else
                    {
                        // Other message types, such as bulk load or transaction manager requests,
                        // are answered with an error, though SQL Server handles them.
                        throw new SqlError("Unsupported TDS message type " + type + ".");
                    }
                }
                catch (Exception e)
                {
                    // Results sent before the error stay; the connection stays usable.
                    ErrorToken(e);
                    DoneToken(inRpc ? DoneProc : Done, Error, 0, 0);
                }
                Send();
                if (newPacketSize > 0)
                {
                    packetSize = newPacketSize;
                    newPacketSize = 0;
                }
            }
        }

        // One message, its packets joined; the end of the connection throws.
        private byte[] ReadMessage(out byte type)
        {
            MemoryStream body = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                input.ReadExactly(header);
                byte[] data = new byte[((header[2] << 8) | header[3]) - 8];
                input.ReadExactly(data);
                body.Write(data);
            }
            while ((header[1] & 1) == 0);
            type = header[0];
            return body.ToArray();
        }

        private void Send()
        {
            byte[] all = ((MemoryStream)w.BaseStream).ToArray();
            int max = packetSize - 8, pos = 0;
            byte id = 1;
            do
            {
                int n = Math.Min(max, all.Length - pos);
                bool last = pos + n == all.Length;
                int len = n + 8;
                output.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)(len >> 8), (byte)len, (byte)(spid >> 8), (byte)spid, id++, 0 }, 0, 8);
                output.Write(all, pos, n);
                pos += n;
            }
            while (pos < all.Length);
            output.Flush();
        }

        /// <summary>
        /// No credentials are read or checked, so every login succeeds, unlike SQL Server, which
        /// refuses bad ones.
        /// </summary>
        private void Login(byte[] msg)
        {
            string db = LoginString(msg, 68);
            if (db.Length == 0)
            {
                db = "master";
            }
            int size = (int)BitConverter.ToUInt32(msg, 8);
            size = size == 0 ? 4096 : Math.Clamp(size, 512, 32767);
            lock (engine)
            {
                engine.EnsureDatabase(db);
                session = engine.OpenSession(db);
            }
            EnvChange(1, db, "master");
            w.Write(new byte[] { 0xE3, 8, 0, 7, 5 });
            w.Write(Collation);
            w.Write((byte)0);
            EnvChange(4, size.ToString(Inv), packetSize.ToString(Inv));
            string prog = "Microsoft SQL Server";
            w.Write((byte)0xAD);
            w.Write((ushort)(10 + prog.Length * 2));
            w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
            BVarChar(prog);
            w.Write(new byte[] { 16, 0, 0x03, 0xE8 });
            DoneToken(Done, 0, 0, 0);
            newPacketSize = size;
        }

        private static string LoginString(byte[] msg, int at)
        {
            int off = BitConverter.ToUInt16(msg, at), len = BitConverter.ToUInt16(msg, at + 2);
            return Encoding.Unicode.GetString(msg, off, len * 2);
        }

        private void Request(byte[] msg)
        {
            int p = 0;
            if (msg.Length >= 4)
            {
                uint total = BitConverter.ToUInt32(msg, 0);
                if (total >= 4 && total < 0x10000 && total <= msg.Length)
                {
                    p = (int)total;
                }
            }
            Dictionary<string, object> ps = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            string sql = inRpc ? ReadRpc(msg, p, ps) : Encoding.Unicode.GetString(msg, p, msg.Length - p);
            lock (engine)
            {
                session.Execute(sql, ps, this);
            }
            if (inRpc)
            {
                w.Write((byte)0x79);
                w.Write(0);
            }
            DoneToken(inRpc ? DoneProc : Done, 0, 0, 0);
        }

        // sp_executesql only: gives @stmt; the parameters after @params go into ps.
        private static string ReadRpc(byte[] m, int p, Dictionary<string, object> ps)
        {
            int nameLen = BitConverter.ToUInt16(m, p);
            string proc = nameLen == 0xFFFF ? "#" + BitConverter.ToUInt16(m, p + 2) : Encoding.Unicode.GetString(m, p + 2, nameLen * 2);
            p += nameLen == 0xFFFF ? 6 : 4 + nameLen * 2;
            // Only sp_executesql, by name or by its procedure id, can be called; any other stored
            // procedure gives error 2812 here, while SQL Server runs it.
            if (proc != "#10" && !proc.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                throw new SqlError("Could not find stored procedure '" + proc + "'.", 2812);
            }
            string stmt = null;
            for (int i = 0; p < m.Length && m[p] < 0x80; i++)
            {
                string name = Encoding.Unicode.GetString(m, p + 1, m[p] * 2);
                p += 2 + m[p] * 2;
                object v = ReadValue(m, ref p);
                // The @params declaration is never read, so values keep the types they were sent
                // with and names it does not declare are not refused, unlike SQL Server.
                if (i == 0)
                {
                    stmt = v as string;
                }
                else if (i > 1)
                {
                    ps[name] = v;
                }
            }
            return stmt ?? throw new SqlError("Procedure expects parameter '@statement' of type 'ntext/nchar/nvarchar'.", 214);
        }

        private static object ReadValue(byte[] m, ref int p)
        {
            byte t = m[p++];
            int len;
            switch (t)
            {
                case 0x26: case 0x68: case 0x6D:
                    p++;
                    len = m[p++];
                    break;
                case 0x6A: case 0x6C:
                    int scale = m[p + 2];
                    p += 3;
                    len = m[p++];
                    if (len == 0)
                    {
                        return null;
                    }
                    BigInteger big = new BigInteger(new ReadOnlySpan<byte>(m, p + 1, len - 1), true);
                    big = m[p] == 1 ? big : -big;
                    p += len;
                    if (scale == 0 && big >= long.MinValue && big <= long.MaxValue)
                    {
                        return (long)big;
                    }
                    // A decimal with a scale, or one too large for a long, turns into a double and
                    // may lose digits, while SQL Server keeps decimals exact.
                    return (double)big / Math.Pow(10, scale);
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                    int max = BitConverter.ToUInt16(m, p);
                    p += t == 0xA5 || t == 0xAD ? 2 : 7;
                    return Text(t, max == 0xFFFF ? ReadPlp(m, ref p) : ReadBytes(m, ref p, 2));
                case 0x63: case 0x23: case 0x22:
                    p += t == 0x22 ? 4 : 9;
                    return Text(t, ReadBytes(m, ref p, 4));
                default:
                    // Date and time, money, GUID and other types not listed end here with an
                    // error, though SQL Server accepts them as parameters.
                    throw new SqlError("Unsupported parameter type 0x" + t.ToString("X2") + ".", 8016);
            }
            if (len == 0)
            {
                return null;
            }
            p += len;
            int at = p - len;
            if (t == 0x6D)
            {
                return len == 4 ? BitConverter.ToSingle(m, at) : BitConverter.ToDouble(m, at);
            }
            if (len == 8)
            {
                return BitConverter.ToInt64(m, at);
            }
            return len == 4 ? BitConverter.ToInt32(m, at) : len == 2 ? BitConverter.ToInt16(m, at) : m[at];
        }

        private static object Text(byte t, byte[] data)
        {
            if (data == null || t == 0xA5 || t == 0xAD || t == 0x22)
            {
                return data;
            }
            return t == 0xE7 || t == 0xEF || t == 0x63 ? Encoding.Unicode.GetString(data) : Encoding.Latin1.GetString(data);
        }

        private static byte[] ReadBytes(byte[] m, ref int p, int lenSize)
        {
            uint len = lenSize == 2 ? BitConverter.ToUInt16(m, p) : BitConverter.ToUInt32(m, p);
            p += lenSize;
            if (len == (lenSize == 2 ? 0xFFFF : 0xFFFFFFFF))
            {
                return null;
            }
            p += (int)len;
            return m[(p - (int)len)..p];
        }

        private static byte[] ReadPlp(byte[] m, ref int p)
        {
            ulong total = BitConverter.ToUInt64(m, p);
            p += 8;
            if (total == ulong.MaxValue)
            {
                return null;
            }
            MemoryStream data = new MemoryStream();
            int chunk;
            while ((chunk = (int)BitConverter.ToUInt32(m, p)) != 0)
            {
                data.Write(m, p + 4, chunk);
                p += 4 + chunk;
            }
            p += 4;
            return data.ToArray();
        }

        public void Rows(ResultSet rs)
        {
            long start = w.BaseStream.Position;
            try
            {
                w.Write((byte)0x81);
                w.Write((ushort)rs.Columns.Count);
                foreach (Column c in rs.Columns)
                {
                    w.Write(0);
                    w.Write((ushort)1);
                    switch (c.Type)
                    {
                        case ColType.Int: w.Write(new byte[] { 0x26, 4 }); break;
                        case ColType.BigInt: w.Write(new byte[] { 0x26, 8 }); break;
                        case ColType.Float: w.Write(new byte[] { 0x6D, 8 }); break;
                        case ColType.NVarChar: w.Write(new byte[] { 0xE7, 0xFF, 0xFF }); w.Write(Collation); break;
                        default: w.Write(new byte[] { 0xA5, 0xFF, 0xFF }); break;
                    }
                    string name = c.Name ?? "";
                    BVarChar(name.Length > 128 ? name.Substring(0, 128) : name);
                }
                foreach (object[] row in rs.Rows)
                {
                    w.Write((byte)0xD1);
                    for (int i = 0; i < rs.Columns.Count; i++)
                    {
                        WriteValue(rs.Columns[i].Type, row[i]);
                    }
                }
                DoneToken(inRpc ? DoneInProc : Done, More | Counted, 0xC1, rs.Rows.Count);
            }
            catch (Exception)
            {
                // A value that fails to convert leaves no half token behind.
                w.BaseStream.SetLength(start);
                throw;
            }
        }

        private void WriteValue(ColType type, object v)
        {
            bool plp = type == ColType.NVarChar || type == ColType.VarBinary;
            if (v == null || v is DBNull)
            {
                if (plp)
                {
                    w.Write(ulong.MaxValue);
                }
                else
                {
                    w.Write((byte)0);
                }
                return;
            }
            switch (type)
            {
                case ColType.Int: w.Write((byte)4); w.Write(Convert.ToInt32(v, Inv)); return;
                case ColType.BigInt: w.Write((byte)8); w.Write(Convert.ToInt64(v, Inv)); return;
                case ColType.Float: w.Write((byte)8); w.Write(Convert.ToDouble(v, Inv)); return;
            }
            byte[] data = type == ColType.VarBinary ? v as byte[] : null;
            data = data ?? Encoding.Unicode.GetBytes(v is byte[] b ? Convert.ToHexString(b) : Convert.ToString(v, Inv));
            w.Write((ulong)data.Length);
            if (data.Length > 0)
            {
                w.Write(data.Length);
                w.Write(data);
            }
            w.Write(0);
        }

        public void Count(int rows, bool inProc)
        {
            DoneToken(inProc || inRpc ? DoneInProc : Done, More | Counted, 0xC3, rows);
        }

        private void DoneToken(byte token, ushort status, ushort cmd, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write(cmd);
            w.Write(count);
        }

        private void ErrorToken(Exception e)
        {
            SqlError se = e as SqlError;
            string msg = e.Message ?? e.GetType().Name, server = "localhost";
            msg = msg.Length > 4000 ? msg.Substring(0, 4000) : msg;
            w.Write((byte)0xAA);
            w.Write((ushort)(14 + 2 * (msg.Length + server.Length)));
            w.Write(se != null ? se.Number : 50000);
            // Every error goes out with state 1 and severity 16, whatever its cause, where SQL
            // Server sends each error's own state and class.
            w.Write(new byte[] { 1, 16 });
            w.Write((ushort)msg.Length);
            w.Write(Encoding.Unicode.GetBytes(msg));
            BVarChar(server);
            BVarChar("");
            w.Write(1);
        }

        private void EnvChange(byte type, string newValue, string oldValue)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(3 + 2 * (newValue.Length + oldValue.Length)));
            w.Write(type);
            BVarChar(newValue);
            BVarChar(oldValue);
        }

        private void BVarChar(string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }
    }
}
