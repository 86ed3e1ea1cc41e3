// Stands in for Microsoft SQL Server: a TDS 7.4 listener (PRELOGIN without TLS, LOGIN7, SQL batches,
// RPC sp_executesql) whose statements run on SQLite through Engine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStub
{
    static class Program
    {
        // mono SqlServerStub.exe <dbfile> [port]
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: mono SqlServerStub.exe <dbfile> [port]");
                return 2;
            }
            int port = args.Length > 1 ? int.Parse(args[1]) : 1433;
            Engine engine = new Engine(args[0]);
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + port);
            Console.Out.Flush();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Thread t = new Thread(() => new Session(client, engine).Run());
                t.IsBackground = true;
                t.Start();
            }
        }
    }

    /// <summary>One client connection: reads TDS messages and answers them.</summary>
    class Session
    {
        const int PacketSize = 4096;
        readonly TcpClient client;
        readonly Stream stream;
        readonly Engine engine;
        string database = "master";

        public Session(TcpClient client, Engine engine)
        {
            this.client = client;
            this.stream = client.GetStream();
            this.engine = engine;
        }

        public void Run()
        {
            try
            {
                byte type;
                byte[] data;
                while (ReadMessage(out type, out data))
                {
                    switch (type)
                    {
                        case 0x12: Send(PreLoginResponse()); break;
                        case 0x10: Send(LoginResponse(data)); break;
                        case 0x01: Send(Batch(data)); break;
                        case 0x03:
                            TokenWriter rw;
                            try { rw = Rpc(data); }
                            catch (NotSupportedException ex)
                            {
                                rw = new TokenWriter();
                                // Parameter types TdsReader does not know, such as XML or
                                // table-valued parameters, end in error 50000 here. SQL Server
                                // accepts those types.
                                rw.Error(50000, 16, ex.Message);
                                rw.Done(0xFE, 0x02, 0, 0);
                            }
                            Send(rw);
                            break;
                        case 0x06: // attention: everything was already answered
                            {
                                TokenWriter w = new TokenWriter();
                                w.Done(0xFD, 0x20, 0, 0);
                                Send(w);
                            }
                            break;
                        case 0x0E: // transaction manager request: no transactions here
                            {
                                TokenWriter w = new TokenWriter();
                                w.Done(0xFD, 0, 0, 0);
                                Send(w);
                            }
                            break;
                        default: return;
                    }
                }
            }
            catch (IOException) { }
            catch (Exception ex) { Console.Error.WriteLine(ex); }
            finally { client.Close(); }
        }

        bool ReadMessage(out byte type, out byte[] data)
        {
            MemoryStream ms = new MemoryStream();
            type = 0;
            data = null;
            byte[] header = new byte[8];
            while (true)
            {
                if (!ReadFully(header, 8)) return false;
                type = header[0];
                int len = (header[2] << 8) | header[3];
                byte[] body = new byte[len - 8];
                if (!ReadFully(body, body.Length)) return false;
                ms.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0) break;
            }
            data = ms.ToArray();
            return true;
        }

        bool ReadFully(byte[] buf, int count)
        {
            int off = 0;
            while (off < count)
            {
                int n = stream.Read(buf, off, count - off);
                if (n <= 0) return false;
                off += n;
            }
            return true;
        }

        void Send(TokenWriter w) { Send(w.ToArray(), 0x04); }

        void Send(byte[] payload, byte type)
        {
            int off = 0;
            byte id = 1;
            do
            {
                int n = Math.Min(PacketSize - 8, payload.Length - off);
                bool last = off + n >= payload.Length;
                byte[] pkt = new byte[n + 8];
                pkt[0] = type;
                pkt[1] = (byte)(last ? 1 : 0);
                pkt[2] = (byte)((n + 8) >> 8);
                pkt[3] = (byte)(n + 8);
                pkt[6] = id++;
                Buffer.BlockCopy(payload, off, pkt, 8, n);
                stream.Write(pkt, 0, pkt.Length);
                off += n;
            } while (off < payload.Length);
            stream.Flush();
        }

        // PRELOGIN answer: version, encryption not supported (so no TLS), no instance, no MARS.
        TokenWriter PreLoginResponse()
        {
            byte[][] values = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            TokenWriter w = new TokenWriter();
            int off = values.Length * 5 + 1;
            for (int i = 0; i < values.Length; i++)
            {
                w.Byte((byte)i);
                w.UShortBE(off);
                w.UShortBE(values[i].Length);
                off += values[i].Length;
            }
            w.Byte(0xFF);
            foreach (byte[] v in values) w.Bytes(v);
            return w;
        }

        TokenWriter LoginResponse(byte[] d)
        {
            // LOGIN7: the database name sits at the offset/length pair 68; any SQL login is accepted.
            int dbOff = BitConverter.ToUInt16(d, 68), dbLen = BitConverter.ToUInt16(d, 70);
            // The database name is taken without any check. SQL Server instead fails the login
            // when the named database cannot be opened.
            if (dbLen > 0) database = Encoding.Unicode.GetString(d, dbOff, dbLen * 2);
            TokenWriter w = new TokenWriter();
            w.EnvChange(1, database, "master");
            w.Byte(0xE3); w.UShort(8); w.Byte(7); w.Byte(5); w.Bytes(TokenWriter.Collation); w.Byte(0);
            w.EnvChange(4, PacketSize.ToString(), PacketSize.ToString());
            string prog = "Microsoft SQL Server";
            w.Byte(0xAD);
            w.UShort(1 + 4 + 1 + prog.Length * 2 + 4);
            w.Byte(1);
            w.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            w.BVarchar(prog);
            w.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
            w.Done(0xFD, 0, 0, 0);
            return w;
        }

        static int SkipAllHeaders(byte[] d)
        {
            return (int)BitConverter.ToUInt32(d, 0);
        }

        TokenWriter Batch(byte[] d)
        {
            int off = SkipAllHeaders(d);
            string sql = Encoding.Unicode.GetString(d, off, d.Length - off);
            TokenWriter w = new TokenWriter();
            engine.Run(sql, new Dictionary<string, object>(), w, false);
            return w;
        }

        TokenWriter Rpc(byte[] d)
        {
            TdsReader r = new TdsReader(d, SkipAllHeaders(d));
            int nameLen = r.UShort();
            string proc = null;
            int procId = 0;
            if (nameLen == 0xFFFF) procId = r.UShort();
            else proc = r.Chars(nameLen);
            r.UShort(); // option flags
            List<KeyValuePair<string, object>> ps = new List<KeyValuePair<string, object>>();
            while (r.Pos < d.Length)
            {
                string name = r.Chars(r.Byte());
                r.Byte(); // status flags
                ps.Add(new KeyValuePair<string, object>(name, r.TypedValue()));
            }
            TokenWriter w = new TokenWriter();
            if (procId == 10 || (proc != null && proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase)))
            {
                Dictionary<string, object> args = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                // The parameter declaration string, the second parameter, is skipped and its types
                // are never checked. SQL Server parses that declaration and converts each value to
                // the declared type.
                for (int i = 2; i < ps.Count; i++) args[ps[i].Key] = ps[i].Value;
                engine.Run((string)ps[0].Value, args, w, true);
            }
            else if (proc != null)
            {
                engine.RunProcedureRpc(proc, ps, w);
            }
            else
            {
                // Only procedure id 10 (sp_executesql) is recognised. Other numbered system
                // procedures, such as sp_prepare or sp_execute, get error 2812 here, whereas SQL
                // Server carries them out.
                w.Error(2812, 16, "Could not find stored procedure id " + procId + ".");
                w.Done(0xFE, 0x02, 0, 0);
            }
            return w;
        }
    }

    /// <summary>Reads RPC parameter values (TYPE_INFO followed by the value).</summary>
    class TdsReader
    {
        readonly byte[] d;
        public int Pos;
        public TdsReader(byte[] d, int pos) { this.d = d; Pos = pos; }
        public byte Byte() { return d[Pos++]; }
        public int UShort() { int v = BitConverter.ToUInt16(d, Pos); Pos += 2; return v; }
        public uint UInt() { uint v = BitConverter.ToUInt32(d, Pos); Pos += 4; return v; }
        public byte[] Take(int n) { byte[] b = new byte[n]; Buffer.BlockCopy(d, Pos, b, 0, n); Pos += n; return b; }
        public string Chars(int n) { string s = Encoding.Unicode.GetString(d, Pos, n * 2); Pos += n * 2; return s; }

        byte[] Plp()
        {
            ulong total = BitConverter.ToUInt64(d, Pos);
            Pos += 8;
            if (total == ulong.MaxValue) return null;
            MemoryStream ms = new MemoryStream();
            while (true)
            {
                int n = (int)UInt();
                if (n == 0) break;
                ms.Write(d, Pos, n);
                Pos += n;
            }
            return ms.ToArray();
        }

        static readonly DateTime Base1900 = new DateTime(1900, 1, 1);

        public object TypedValue()
        {
            byte t = Byte();
            switch (t)
            {
                case 0x30: return (long)Byte();
                case 0x34: return (long)BitConverter.ToInt16(Take(2), 0);
                case 0x38: return (long)BitConverter.ToInt32(Take(4), 0);
                case 0x7F: return BitConverter.ToInt64(Take(8), 0);
                case 0x32: return Byte() != 0;
                case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24:
                    {
                        Byte();
                        int n = Byte();
                        if (n == 0) return null;
                        byte[] b = Take(n);
                        if (t == 0x26) return n == 1 ? b[0] : n == 2 ? BitConverter.ToInt16(b, 0) : n == 4 ? BitConverter.ToInt32(b, 0) : BitConverter.ToInt64(b, 0);
                        if (t == 0x68) return b[0] != 0;
                        if (t == 0x6D) return n == 4 ? BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
                        if (t == 0x6E) return n == 4 ? BitConverter.ToInt32(b, 0) / 10000.0 : (((long)BitConverter.ToInt32(b, 0) << 32) | BitConverter.ToUInt32(b, 4)) / 10000.0;
                        if (t == 0x24) return new Guid(b).ToString();
                        if (n == 4) return Base1900.AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2));
                        return Base1900.AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) / 0.3));
                    }
                case 0x6A: case 0x6C:
                    {
                        Byte(); Byte();
                        int scale = Byte();
                        int n = Byte();
                        if (n == 0) return null;
                        bool pos = Byte() == 1;
                        byte[] b = Take(n - 1);
                        decimal v = 0;
                        for (int i = b.Length - 1; i >= 0; i--) v = v * 256 + b[i];
                        double dv = (double)v / Math.Pow(10, scale);
                        return pos ? dv : -dv;
                    }
                case 0x28:
                    {
                        int n = Byte();
                        if (n == 0) return null;
                        byte[] b = Take(3);
                        return new DateTime(1, 1, 1).AddDays(b[0] | (b[1] << 8) | (b[2] << 16));
                    }
                case 0x2A:
                    {
                        int scale = Byte();
                        int n = Byte();
                        if (n == 0) return null;
                        byte[] b = Take(n);
                        long units = 0;
                        for (int i = n - 4; i >= 0; i--) units = (units << 8) | b[i];
                        int days = b[n - 3] | (b[n - 2] << 8) | (b[n - 1] << 16);
                        return new DateTime(1, 1, 1).AddDays(days).AddTicks(units * (long)Math.Pow(10, 7 - scale));
                    }
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                    {
                        int max = UShort();
                        bool chars = t != 0xA5 && t != 0xAD;
                        if (chars) Take(5);
                        byte[] b;
                        if (max == 0xFFFF) b = Plp();
                        else
                        {
                            int n = UShort();
                            b = n == 0xFFFF ? null : Take(n);
                        }
                        if (b == null) return null;
                        if (!chars) return b;
                        return (t == 0xE7 || t == 0xEF) ? Encoding.Unicode.GetString(b) : Encoding.GetEncoding(28591).GetString(b);
                    }
            }
            throw new NotSupportedException("parameter type 0x" + t.ToString("X2"));
        }
    }

    /// <summary>Builds the token stream of one answer.</summary>
    class TokenWriter
    {
        // SQL_Latin1_General_CP1_CI_AS
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly DateTime Base1900 = new DateTime(1900, 1, 1);
        readonly MemoryStream ms = new MemoryStream();

        public byte[] ToArray() { return ms.ToArray(); }
        public void Byte(byte b) { ms.WriteByte(b); }
        public void Bytes(byte[] b) { ms.Write(b, 0, b.Length); }
        public void UShort(int v) { Bytes(BitConverter.GetBytes((ushort)v)); }
        public void UShortBE(int v) { Byte((byte)(v >> 8)); Byte((byte)v); }
        public void Int(int v) { Bytes(BitConverter.GetBytes(v)); }
        public void BVarchar(string s) { Byte((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public void UsVarchar(string s) { UShort(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            Byte(0xE3);
            UShort(3 + 2 * (newValue.Length + oldValue.Length));
            Byte(type);
            BVarchar(newValue);
            BVarchar(oldValue);
        }

        /// <summary>token: 0xFD DONE, 0xFE DONEPROC, 0xFF DONEINPROC.</summary>
        public void Done(byte token, int status, int curCmd, long rows)
        {
            Byte(token);
            UShort(status);
            UShort(curCmd);
            Bytes(BitConverter.GetBytes(rows));
        }

        public void Error(int number, byte severity, string message)
        {
            string server = "sqlserver-stub";
            Byte(0xAA);
            UShort(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4);
            Int(number);
            Byte(1);
            Byte(severity);
            UsVarchar(message);
            BVarchar(server);
            BVarchar("");
            Int(1);
        }

        public void ReturnStatus(int v) { Byte(0x79); Int(v); }

        public void ColMetadata(string[] names, char[] kinds)
        {
            Byte(0x81);
            UShort(names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                Int(0);
                // Every column is announced as nullable with user type 0, whatever the query
                // returns. SQL Server reports each column's real nullability.
                UShort(0x0009); // nullable, updatable unknown
                switch (kinds[i])
                {
                    case 'i': Byte(0x26); Byte(4); break;
                    case 'l': Byte(0x26); Byte(8); break;
                    case 'b': Byte(0x68); Byte(1); break;
                    case 'f': Byte(0x6D); Byte(8); break;
                    case 'd': Byte(0x6F); Byte(8); break;
                    case 'x': Byte(0xA5); UShort(0xFFFF); break;
                    // Any kind not listed above, including decimals and strings, goes out as
                    // nvarchar(max) text formatted with the invariant culture. SQL Server sends
                    // each column in its declared type instead.
                    default: Byte(0xE7); UShort(0xFFFF); Bytes(Collation); break;
                }
                BVarchar(names[i]);
            }
        }

        public void Row(object[] values, char[] kinds)
        {
            Byte(0xD1);
            for (int i = 0; i < values.Length; i++)
            {
                object v = values[i];
                bool isNull = v == null || v is DBNull;
                switch (kinds[i])
                {
                    case 'i': if (isNull) Byte(0); else { Byte(4); Int(Convert.ToInt32(v)); } break;
                    case 'l': if (isNull) Byte(0); else { Byte(8); Bytes(BitConverter.GetBytes(Convert.ToInt64(v))); } break;
                    case 'b': if (isNull) Byte(0); else { Byte(1); Byte((byte)(Convert.ToBoolean(v) ? 1 : 0)); } break;
                    case 'f': if (isNull) Byte(0); else { Byte(8); Bytes(BitConverter.GetBytes(Convert.ToDouble(v))); } break;
                    case 'd':
                        if (isNull) Byte(0);
                        else
                        {
                            DateTime dt = (DateTime)v;
                            int days = (int)(dt.Date - Base1900).TotalDays;
                            uint ticks = (uint)Math.Round(dt.TimeOfDay.TotalMilliseconds * 0.3);
                            Byte(8); Int(days); Bytes(BitConverter.GetBytes(ticks));
                        }
                        break;
                    case 'x': Plp(isNull ? null : (byte[])v); break;
                    default: Plp(isNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture))); break;
                }
            }
        }

        void Plp(byte[] b)
        {
            if (b == null) { Bytes(BitConverter.GetBytes(ulong.MaxValue)); return; }
            Bytes(BitConverter.GetBytes((ulong)b.Length));
            if (b.Length > 0) { Int(b.Length); Bytes(b); }
            Int(0);
        }
    }
}
