// Stands in for the face device's other links: the UDP discovery answer, the serial line (reached through socat) and the USB block link (reached through stubs/usb).
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Selnenia.Device.Port;

namespace FaceDevice
{
    static class Links
    {
        const uint DiscoverMagic1 = 0xbb83128e, DiscoverMagic2 = 0xbb274443;
        const int DiscoveryPort = 20517;

        /// <summary>Answers each discover packet that asks for this device type with an advertise packet to its sender.</summary>
        public static void answer_discovery(string device_type)
        {
            var udp = new UdpClient(new IPEndPoint(IPAddress.Any, DiscoveryPort));
            new Thread(() =>
            {
                while (true)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] p = udp.Receive(ref from);
                    if (p.Length < 12 || BitConverter.ToUInt32(p, 0) != DiscoverMagic1 || BitConverter.ToUInt32(p, 4) != DiscoverMagic2
                        || BitConverter.ToUInt32(p, 8) != 0)
                        continue;
                    int end = Array.IndexOf(p, (byte)0, 12);
                    if (Encoding.UTF8.GetString(p, 12, (end < 0 ? p.Length : end) - 12) != device_type) continue;
                    var ms = new MemoryStream();
                    var w = new BinaryWriter(ms);
                    w.Write(DiscoverMagic1); w.Write(DiscoverMagic2); w.Write(1u);
                    w.Write(Encoding.UTF8.GetBytes(device_type)); w.Write((byte)0);
                    udp.Send(ms.ToArray(), (int)ms.Length, from);
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>Accepts connections on 127.0.0.1:port and hands each to serve once make turns it into a link.</summary>
        public static void listen(int port, Func<Stream, ICommunicationPort> make, Action<ICommunicationPort> serve)
        {
            var l = new TcpListener(IPAddress.Loopback, port);
            l.Start();
            new Thread(() =>
            {
                while (true)
                {
                    Socket s = l.AcceptSocket();
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try { serve(make(new NetworkStream(s, true))); }
                        catch (Exception e) { Console.WriteLine("link refused: " + e.Message); s.Close(); }
                    });
                }
            }) { IsBackground = true }.Start();
        }
    }

    /// <summary>Blocking reads and writes offered through Begin/End pairs, as SecureTransport calls them.</summary>
    abstract class StreamLink : ICommunicationPort
    {
        protected readonly Stream s_;
        readonly Func<byte[], int, int, int> read_, write_;
        protected StreamLink(Stream s) { s_ = s; read_ = receive; write_ = send; }
        protected abstract int receive(byte[] b, int offset, int count);
        protected abstract int send(byte[] b, int offset, int count);
        public IAsyncResult BeginReceive(byte[] b, int o, int c, AsyncCallback cb, object st) { return read_.BeginInvoke(b, o, c, cb, st); }
        public int EndReceive(IAsyncResult ar) { return read_.EndInvoke(ar); }
        public IAsyncResult BeginSend(byte[] b, int o, int c, AsyncCallback cb, object st) { return write_.BeginInvoke(b, o, c, cb, st); }
        public int EndSend(IAsyncResult ar) { return write_.EndInvoke(ar); }
        public abstract string RemoteEndPoint { get; }
        public int RecommendedMtu { get { return 1024; } }
        public void Close() { s_.Close(); }
        public void Dispose() { s_.Dispose(); }

        protected static byte[] read_exactly(Stream s, int n)
        {
            var b = new byte[n];
            for (int p = 0, r; p < n; p += r)
                if ((r = s.Read(b, p, n - p)) <= 0) return null;
            return b;
        }
    }

    /// <summary>The serial line: the host's connect byte 0xC1 is answered with 0xC1, then data bytes go escaped
    /// (0xC0 as DB DC, 0xC1 as DB DE, 0xDB as DB DD); a raw 0xC0 or 0xC1 ends the data.</summary>
    class SerialLink : StreamLink
    {
        bool ended_;
        public SerialLink(Stream s) : base(s)
        {
            int b;
            while ((b = s.ReadByte()) != 0xC1)
                if (b < 0) throw new IOException("line closed before connect");
            s.WriteByte(0xC1);
            s.Flush();
        }
        public override string RemoteEndPoint { get { return "serial line"; } }

        protected override int receive(byte[] buf, int offset, int count)
        {
            for (int i = 0; i < count; i++)
            {
                int b = ended_ ? -1 : s_.ReadByte();
                if (b == 0xDB)
                {
                    int e = s_.ReadByte();
                    b = e == 0xDC ? 0xC0 : e == 0xDE ? 0xC1 : e == 0xDD ? 0xDB : -1;
                }
                else if (b == 0xC0 || b == 0xC1) b = -1;
                if (b < 0) { ended_ = true; return i; }
                buf[offset + i] = (byte)b;
            }
            return count;
        }

        protected override int send(byte[] buf, int offset, int count)
        {
            var ms = new MemoryStream();
            for (int i = offset; i < offset + count; i++)
            {
                byte b = buf[i];
                if (b == 0xC0 || b == 0xC1 || b == 0xDB) { ms.WriteByte(0xDB); ms.WriteByte(b == 0xC0 ? (byte)0xDC : b == 0xC1 ? (byte)0xDE : (byte)0xDD); }
                else ms.WriteByte(b);
            }
            s_.Write(ms.GetBuffer(), 0, (int)ms.Length);
            s_.Flush();
            return count;
        }
    }

    /// <summary>The USB link: whole blocks, each carried as a 4-byte length and the block (as stubs/usb sends them).
    /// The host's "QQQQ" block is answered with "QQQQ"; data blocks start with A5 A5 A5 A5.</summary>
    class UsbLink : StreamLink
    {
        const int MaxPayload = 32768;
        static readonly byte[] Connect = Encoding.ASCII.GetBytes("QQQQ"), Data = { 0xA5, 0xA5, 0xA5, 0xA5 };
        byte[] block_;
        int pos_;

        public UsbLink(Stream s) : base(s)
        {
            byte[] b = read_block();
            if (b == null || b.Length != 4 || Encoding.ASCII.GetString(b) != "QQQQ") throw new IOException("no connect block");
            write_block(Connect, 0, 0);
        }
        public override string RemoteEndPoint { get { return "usb"; } }

        byte[] read_block()
        {
            byte[] len = read_exactly(s_, 4);
            return len == null ? null : read_exactly(s_, BitConverter.ToInt32(len, 0));
        }

        void write_block(byte[] tag, int offset, int count, byte[] data = null)
        {
            var ms = new MemoryStream();
            ms.Write(BitConverter.GetBytes(4 + count), 0, 4);
            ms.Write(tag, 0, 4);
            if (data != null) ms.Write(data, offset, count);
            s_.Write(ms.GetBuffer(), 0, (int)ms.Length);
            s_.Flush();
        }

        protected override int receive(byte[] buf, int offset, int count)
        {
            while (block_ == null || pos_ == block_.Length)
            {
                block_ = read_block();
                if (block_ == null) return 0;
                pos_ = 4;
                if (block_.Length < 4 || block_[0] != 0xA5 || block_[1] != 0xA5 || block_[2] != 0xA5 || block_[3] != 0xA5) block_ = null;
            }
            int n = Math.Min(count, block_.Length - pos_);
            Array.Copy(block_, pos_, buf, offset, n);
            pos_ += n;
            return n;
        }

        protected override int send(byte[] buf, int offset, int count)
        {
            for (int p = 0; p < count; p += MaxPayload)
                write_block(Data, offset + p, Math.Min(MaxPayload, count - p), buf);
            return count;
        }
    }
}
