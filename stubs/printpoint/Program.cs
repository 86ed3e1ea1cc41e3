// Stands in for a MADIS / PrintPoint clock: answers WatchComm's PrintPoint packets over TCP on 127.0.0.1 from the memory in its data file.
// Usage: mono PrintPointClock.exe <data file> [port, default 3000; 0 takes a free one] [folder for CHAVE<serial>.txt, default the current one]
// Prints "listening on 127.0.0.1:<port>" once it accepts connections.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace PrintPointClock
{
    /// <summary>An error the clock answers with: code, field and record numbers.</summary>
    class ClockError : Exception
    {
        // Codes of the errors this clock gives, as WatchComm's InvalidMessageType numbers them.
        public const int NON_STANDARD_MESSAGE = 15;
        public const int UNKNOWN_FUNCTION = 18;
        public const int INVALID_DATA = 74;
        public const int LOGIN_NOT_AUTHORIZED = 85;

        public readonly int Code, Field, Record;
        public ClockError(int code, int field = 0, int record = 0) { Code = code; Field = field; Record = record; }
    }

    /// <summary>Reads the fields of a request, counting fields and records for the error it may give.</summary>
    class Reader
    {
        readonly byte[] data;
        int pos, field, record;
        public Reader(byte[] data) { this.data = data; }

        public void NextRecord() { record++; field = 0; }

        byte[] Take(int n)
        {
            field++;
            if (pos + n > data.Length) throw new ClockError(ClockError.NON_STANDARD_MESSAGE, field, record);
            byte[] b = new byte[n];
            Array.Copy(data, pos, b, 0, n);
            pos += n;
            return b;
        }

        public string Bcd(int size)
        {
            StringBuilder s = new StringBuilder();
            foreach (byte b in Take(size))
            {
                if ((b >> 4) > 9 || (b & 0x0F) > 9) throw new ClockError(ClockError.INVALID_DATA, field, record);
                s.Append((char)('0' + (b >> 4))).Append((char)('0' + (b & 0x0F)));
            }
            return s.ToString();
        }

        public int Number(int size) { return int.Parse(Bcd(size)); }

        public DateTime Date(int size, string format)
        {
            string s = Bcd(size);
            DateTime d;
            if (!DateTime.TryParseExact(s, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                throw new ClockError(ClockError.INVALID_DATA, field, record);
            return d;
        }

        public string Text(int size) { return Program.Latin1.GetString(Take(size)); }
        public int Byte() { return Take(1)[0]; }
        public byte[] Rest() { return Take(data.Length - pos); }
    }

    /// <summary>What one connection is reading through: employee page, fingerprint cursor, MRP pointer and page.</summary>
    class Session
    {
        public int EmployeePage = -1;
        public int FingerMode, FingerIndex = -1;
        public long MrpPointer = 1;
        public int MrpTypes;
        public List<Punch> MrpPage;
    }

    static class Program
    {
        public static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        const byte START = 0xFE, STOP = 0xF0, OK = 0x7E, INVALID = 0x7F;
        const int EMPLOYEES_PER_PAGE = 10, RECORDS_PER_PAGE = 10;
        static ClockMemory memory;

        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: PrintPointClock.exe <data file> [port] [CHAVE folder]");
                Environment.Exit(2);
            }
            memory = ClockMemory.Load(args[0]);
            int port = args.Length > 1 ? int.Parse(args[1]) : 3000;
            memory.WriteKeyFile(args.Length > 2 ? args[2] : Directory.GetCurrentDirectory());
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            Console.Out.Flush();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient client)
        {
            Session session = new Session();
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        byte[] header = ReadExactly(stream, 5);
                        if (header == null || header[0] != START) return;
                        byte[] rest = ReadExactly(stream, ((header[3] << 8) | header[4]) + 2);
                        if (rest == null) return;
                        byte[] packet = header.Concat(rest).ToArray();
                        byte function = header[2];
                        byte[] data = rest.Take(rest.Length - 2).ToArray();
                        byte answerFunction;
                        byte[] answer;
                        try
                        {
                            if (packet[packet.Length - 1] != STOP || packet[packet.Length - 2] != CheckSum(packet, packet.Length - 2))
                                throw new ClockError(ClockError.NON_STANDARD_MESSAGE);
                            lock (memory)
                            {
                                answer = Handle(session, function, new Reader(data));
                            }
                            answerFunction = answer == null ? OK : function;
                        }
                        catch (Exception x)
                        {
                            ClockError e = x as ClockError ?? new ClockError(ClockError.NON_STANDARD_MESSAGE);
                            answerFunction = INVALID;
                            answer = new[] { (byte)e.Code, (byte)e.Field, (byte)e.Record };
                        }
                        byte[] reply = Packet(header[1], answerFunction, answer ?? new byte[0]);
                        stream.Write(reply, 0, reply.Length);
                    }
                }
                catch (Exception)
                {
                    // The host closed or broke the connection.
                }
            }
        }

        static byte[] ReadExactly(NetworkStream stream, int count)
        {
            byte[] b = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(b, read, count - read);
                if (n <= 0) return null;
                read += n;
            }
            return b;
        }

        static byte CheckSum(byte[] packet, int count)
        {
            byte aux = 0;
            for (int i = 1; i < count; i++) aux ^= packet[i];
            return (byte)(aux & 0x7F);
        }

        static byte[] Packet(byte address, byte function, byte[] data)
        {
            byte[] p = new byte[data.Length + 7];
            p[0] = START; p[1] = address; p[2] = function;
            p[3] = (byte)(data.Length >> 8); p[4] = (byte)data.Length;
            Array.Copy(data, 0, p, 5, data.Length);
            p[p.Length - 2] = CheckSum(p, p.Length - 2);
            p[p.Length - 1] = STOP;
            return p;
        }

        static byte[] Bcd(string digits, int size)
        {
            digits = digits.PadLeft(size * 2, '0');
            byte[] b = new byte[size];
            for (int i = 0; i < size; i++) b[i] = (byte)(((digits[2 * i] - '0') << 4) | (digits[2 * i + 1] - '0'));
            return b;
        }

        static byte[] Bcd(long value, int size) { return Bcd(value.ToString(), size); }

        static byte[] Text(string s, int size) { return Latin1.GetBytes(s.PadRight(size).Substring(0, size)); }

        static byte[] Day(DateTime d) { return d == DateTime.MinValue ? new byte[4] : Bcd(d.ToString("ddMMyyyy", CultureInfo.InvariantCulture), 4); }

        /// <summary>Answers one request: data for the OK-less answer, or null for OK.</summary>
        static byte[] Handle(Session s, byte function, Reader r)
        {
            ClockMemory m = memory;
            MemoryStream a = new MemoryStream();
            Action<byte[]> put = b => a.Write(b, 0, b.Length);
            switch (function)
            {
                case 0x01: // status
                    put(Bcd(m.Serial, 9));
                    put(Bcd(m.Punches.Count == 0 ? 0 : m.Punches.Max(p => p.Nsr), 5));
                    put(Text(m.Firmware, 10));
                    put(Bcd(m.Employees.Count, 3));
                    put(Bcd(m.FingerPrints.Count, 3));
                    put(Day(m.DstStart));
                    put(Day(m.DstEnd));
                    a.WriteByte((byte)m.Paper);
                    return a.ToArray();
                case 0x02: // employer
                    put(Bcd(m.EmployerId, 7));
                    put(Bcd(m.EmployerCei, 6));
                    put(Text(m.EmployerName, 150));
                    return a.ToArray();
                case 0x03: // set date and time
                    // The stub keeps no clock of its own. The time the host sends is kept only as
                    // an offset from this machine's clock, and no time-adjustment record is added
                    // to the MRP, unlike a register under Portaria 1510, which logs each
                    // adjustment.
                    m.TimeOffsetSeconds = Math.Round((r.Date(7, "ddMMyyyyHHmmss") - DateTime.Now).TotalSeconds);
                    r.Bcd(6);
                    break;
                case 0x04: // settings
                    {
                        int count = r.Byte();
                        for (int i = 0; i < count; i++)
                        {
                            r.NextRecord();
                            int type = r.Byte();
                            if (type == 1) { m.DstStart = r.Date(4, "ddMMyyyy"); m.DstEnd = r.Date(4, "ddMMyyyy"); }
                            else if (type == 2) m.Advance = r.Byte();
                            else if (type == 3) m.Cut = r.Byte();
                            else throw new ClockError(ClockError.INVALID_DATA, 1, i + 1);
                        }
                        r.Bcd(6);
                        break;
                    }
                case 0x05: // include employees
                    {
                        int flags = r.Byte();
                        int count = r.Number(2);
                        List<Employee> list = new List<Employee>();
                        for (int i = 0; i < count; i++)
                        {
                            r.NextRecord();
                            list.Add(new Employee { Pis = r.Bcd(6), Name = r.Text(52).TrimEnd(), Password = r.Bcd(3) });
                        }
                        r.Bcd(6);
                        if ((flags & 2) != 0) m.Employees.Clear();
                        foreach (Employee e in list)
                        {
                            Employee old = m.Employees.Find(x => x.Pis == e.Pis);
                            if (old == null) m.Employees.Add(e);
                            else if ((flags & 1) != 0) { old.Name = e.Name; old.Password = e.Password; }
                        }
                        break;
                    }
                case 0x06: // exclude employees, with their credentials and fingerprints
                    {
                        int count = r.Number(2);
                        List<string> pis = new List<string>();
                        for (int i = 0; i < count; i++) { r.NextRecord(); pis.Add(r.Bcd(6)); }
                        r.Bcd(6);
                        m.Employees.RemoveAll(e => pis.Contains(e.Pis));
                        m.Credentials.RemoveAll(c => pis.Contains(c.Pis));
                        m.FingerPrints.RemoveAll(f => pis.Contains(f.Pis));
                        break;
                    }
                case 0x07: // include credentials
                    {
                        int flags = r.Byte();
                        int count = r.Number(2);
                        List<Credential> list = new List<Credential>();
                        for (int i = 0; i < count; i++)
                        {
                            r.NextRecord();
                            list.Add(new Credential { Number = r.Bcd(10), Pis = r.Bcd(6), Type = r.Byte() });
                        }
                        r.Bcd(6);
                        if ((flags & 2) != 0) m.Credentials.Clear();
                        foreach (Credential c in list)
                        {
                            m.Credentials.RemoveAll(x => x.Number == c.Number);
                            m.Credentials.Add(c);
                        }
                        break;
                    }
                case 0x08: // clear credentials
                    r.Bcd(6);
                    m.Credentials.Clear();
                    break;
                case 0x09: // masters
                    {
                        int count = r.Number(2);
                        List<Master> list = new List<Master>();
                        for (int i = 0; i < count; i++)
                        {
                            r.NextRecord();
                            list.Add(new Master { Cpf = r.Bcd(6), Card = r.Bcd(10), Password = r.Bcd(3), Permissions = r.Byte(), ResponsibleCpf = r.Bcd(6) });
                        }
                        foreach (Master x in list)
                        {
                            m.Masters.RemoveAll(o => o.Cpf == x.Cpf);
                            m.Masters.Add(x);
                        }
                        break;
                    }
                case 0x0A: // clear masters
                    m.Masters.Clear();
                    break;
                case 0x0B: // include fingerprint: sent by the host, so already received there
                    {
                        FingerPrint f = new FingerPrint { Pis = r.Bcd(6), FingerOne = r.Byte(), FingerTwo = r.Byte(), Sensor = r.Byte(), Confirmed = true };
                        r.Bcd(6);
                        f.Template = Encoding.ASCII.GetString(r.Rest());
                        m.FingerPrints.RemoveAll(x => x.Pis == f.Pis);
                        m.FingerPrints.Add(f);
                        break;
                    }
                case 0x0C: // exclude fingerprints
                    r.Bcd(6);
                    m.FingerPrints.Clear();
                    break;
                case 0x0D: // fingerprint inquiry: 0 all, 1 not confirmed
                    s.FingerMode = r.Byte();
                    s.FingerIndex = NextFinger(s, 0);
                    return FingerAnswer(s);
                case 0x0E: // fingerprint confirmation
                    if (s.FingerIndex < 0) return null;
                    m.FingerPrints[s.FingerIndex].Confirmed = true;
                    m.Save();
                    s.FingerIndex = NextFinger(s, s.FingerIndex + 1);
                    return FingerAnswer(s);
                case 0x0F: // employee list inquiry
                    s.EmployeePage = 0;
                    return EmployeePage(s);
                case 0x10: // employee list confirmation
                    if (s.EmployeePage < 0) return null;
                    s.EmployeePage++;
                    return EmployeePage(s);
                case 0x11: // MRP pointer
                    s.MrpPointer = long.Parse(r.Bcd(5));
                    s.MrpPage = null;
                    break;
                case 0x12: // MRP inquiry: bit 4 asks for punches (type 3), the only records kept
                    s.MrpTypes = r.Byte();
                    return MrpPage(s);
                case 0x13: // MRP confirmation
                    if (s.MrpPage == null || s.MrpPage.Count == 0) return null;
                    s.MrpPointer = s.MrpPage.Last().Nsr + 1;
                    byte[] next = MrpPage(s);
                    return s.MrpPage.Count == 0 ? null : next;
                case 0x14: // Inmetro login: "login\0password" encrypted with the public key
                    {
                        string[] pair;
                        try
                        {
                            pair = Encoding.UTF8.GetString(m.Rsa.Decrypt(r.Rest(), false)).Split('\0');
                        }
                        catch (CryptographicException)
                        {
                            throw new ClockError(ClockError.LOGIN_NOT_AUTHORIZED);
                        }
                        if (pair.Length != 2 || pair[0] != m.Login || pair[1] != m.Password)
                            throw new ClockError(ClockError.LOGIN_NOT_AUTHORIZED);
                        return null;
                    }
                default:
                    throw new ClockError(ClockError.UNKNOWN_FUNCTION);
            }
            m.Save();
            return null;
        }

        static int NextFinger(Session s, int from)
        {
            for (int i = from; i < memory.FingerPrints.Count; i++)
                if (s.FingerMode == 0 || !memory.FingerPrints[i].Confirmed) return i;
            return -1;
        }

        static byte[] FingerAnswer(Session s)
        {
            if (s.FingerIndex < 0) return null;
            FingerPrint f = memory.FingerPrints[s.FingerIndex];
            return Bcd(f.Pis, 6).Concat(new[] { (byte)f.FingerOne, (byte)f.FingerTwo, (byte)f.Sensor }).Concat(Encoding.ASCII.GetBytes(f.Template)).ToArray();
        }

        /// <summary>Page number and count (1 byte BCD), employees (PIS, name, password), then their credentials (count, PIS, number).</summary>
        static byte[] EmployeePage(Session s)
        {
            List<Employee> page = memory.Employees.Skip(s.EmployeePage * EMPLOYEES_PER_PAGE).Take(EMPLOYEES_PER_PAGE).ToList();
            if (s.EmployeePage > 0 && page.Count == 0)
            {
                s.EmployeePage = -1;
                return null;
            }
            List<Credential> credentials = memory.Credentials.Where(c => page.Any(e => e.Pis == c.Pis)).ToList();
            MemoryStream a = new MemoryStream();
            a.Write(Bcd(s.EmployeePage + 1, 1), 0, 1);
            a.Write(Bcd(page.Count, 1), 0, 1);
            foreach (Employee e in page)
            {
                a.Write(Bcd(e.Pis, 6), 0, 6);
                a.Write(Text(e.Name, 52), 0, 52);
                a.Write(Bcd(e.Password, 3), 0, 3);
            }
            a.Write(Bcd(credentials.Count, 1), 0, 1);
            foreach (Credential c in credentials)
            {
                a.Write(Bcd(c.Pis, 6), 0, 6);
                a.Write(Bcd(c.Number, 10), 0, 10);
            }
            return a.ToArray();
        }

        /// <summary>Count (1 byte BCD), then per record type, NSR, ddMMyyyyHHmm and PIS.</summary>
        static byte[] MrpPage(Session s)
        {
            s.MrpPage = (s.MrpTypes & 4) == 0 ? new List<Punch>()
                : memory.Punches.Where(p => p.Nsr >= s.MrpPointer).OrderBy(p => p.Nsr).Take(RECORDS_PER_PAGE).ToList();
            MemoryStream a = new MemoryStream();
            a.Write(Bcd(s.MrpPage.Count, 1), 0, 1);
            foreach (Punch p in s.MrpPage)
            {
                a.WriteByte(3);
                a.Write(Bcd(p.Nsr, 5), 0, 5);
                a.Write(Bcd(p.When.ToString("ddMMyyyyHHmm", CultureInfo.InvariantCulture), 6), 0, 6);
                a.Write(Bcd(p.Pis, 6), 0, 6);
            }
            return a.ToArray();
        }
    }
}
