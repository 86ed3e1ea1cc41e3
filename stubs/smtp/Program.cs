// Stands in for the SMTP server MyMail sends through (port 587): ESMTP with STARTTLS and AUTH LOGIN / PLAIN,
// keeping each message it accepts as a file in a folder.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace SmtpStub
{
    static class Program
    {
        // mono SmtpStub.exe <maildir> [port] [certificate.pfx]
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: mono SmtpStub.exe <maildir> [port] [certificate.pfx]");
                return 2;
            }
            Directory.CreateDirectory(args[0]);
            int port = args.Length > 1 ? int.Parse(args[1]) : 587;
            string pfx = args.Length > 2 ? args[2] : "/etc/ssl/private/smtp-standin.pfx";
            X509Certificate2 cert = new X509Certificate2(pfx, "");
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + port);
            Console.Out.Flush();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Thread t = new Thread(() => new Session(client, cert, args[0]).Run());
                t.IsBackground = true;
                t.Start();
            }
        }
    }

    /// <summary>One client connection. AUTH is offered only after STARTTLS, and MAIL needs a login.</summary>
    class Session
    {
        static readonly Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");
        static int count;
        readonly TcpClient client;
        readonly X509Certificate2 cert;
        readonly string maildir;
        Stream stream;
        bool tls;
        string user, from;
        StringBuilder rcpts = new StringBuilder();

        public Session(TcpClient client, X509Certificate2 cert, string maildir)
        {
            this.client = client;
            this.cert = cert;
            this.maildir = maildir;
            this.stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                Reply("220 127.0.0.1 ESMTP stand-in ready");
                string line;
                while ((line = ReadLine()) != null)
                {
                    string verb = line.Split(' ')[0].ToUpperInvariant();
                    string arg = line.Length > verb.Length ? line.Substring(verb.Length + 1) : "";
                    switch (verb)
                    {
                        case "EHLO":
                            Reply(tls ? "250-127.0.0.1\r\n250-AUTH LOGIN PLAIN\r\n250 8BITMIME"
                                      : "250-127.0.0.1\r\n250-STARTTLS\r\n250 8BITMIME");
                            break;
                        case "HELO": Reply("250 127.0.0.1"); break;
                        case "STARTTLS":
                            if (tls) { Reply("503 TLS already active"); break; }
                            Reply("220 Ready to start TLS");
                            SslStream ssl = new SslStream(stream, false);
                            ssl.AuthenticateAsServer(cert, false, SslProtocols.Tls12 | SslProtocols.Tls11 | SslProtocols.Tls, false);
                            stream = ssl;
                            tls = true;
                            user = from = null;
                            rcpts.Clear();
                            break;
                        case "AUTH": Auth(arg); break;
                        case "MAIL":
                            if (user == null) Reply("530 Authentication required");
                            else { from = Address(arg); rcpts.Clear(); Reply("250 OK"); }
                            break;
                        case "RCPT":
                            if (from == null) { Reply("503 MAIL first"); break; }
                            // Every recipient is accepted as written, with no check that the
                            // mailbox or domain exists or that relaying is allowed, so RCPT is
                            // never refused here the way a real server may refuse it with a 5xx
                            // reply.
                            rcpts.Append(rcpts.Length > 0 ? ", " : "").Append(Address(arg));
                            Reply("250 OK");
                            break;
                        case "DATA":
                            if (rcpts.Length == 0) { Reply("503 RCPT first"); break; }
                            Reply("354 End data with <CR><LF>.<CR><LF>");
                            Save();
                            Reply("250 OK queued");
                            from = null;
                            rcpts.Clear();
                            break;
                        case "RSET": from = null; rcpts.Clear(); Reply("250 OK"); break;
                        case "NOOP": Reply("250 OK"); break;
                        case "QUIT": Reply("221 Bye"); return;
                        default: Reply("502 Command not implemented"); break;
                    }
                }
            }
            catch (Exception ex) { Console.Error.WriteLine("session: " + ex.Message); }
            finally { client.Close(); }
        }

        void Auth(string arg)
        {
            if (!tls) { Reply("538 Encryption required"); return; }
            string[] p = arg.Split(' ');
            string mech = p[0].ToUpperInvariant();
            string u, pw;
            if (mech == "LOGIN")
            {
                u = p.Length > 1 ? B64(p[1]) : Ask("VXNlcm5hbWU6");
                pw = Ask("UGFzc3dvcmQ6");
            }
            else if (mech == "PLAIN")
            {
                string[] f = (p.Length > 1 ? B64(p[1]) : Ask("")).Split('\0');
                if (f.Length != 3) { Reply("501 Bad PLAIN response"); return; }
                u = f[1]; pw = f[2];
            }
            else { Reply("504 Unrecognized authentication type"); return; }
            // Any non-empty username and password are accepted, and nothing is checked against
            // accounts, unlike a real submission server, which answers 535 to credentials it does
            // not know.
            if (string.IsNullOrEmpty(u) || string.IsNullOrEmpty(pw)) { Reply("535 Authentication failed"); return; }
            user = u;
            Reply("235 Authentication successful");
        }

        string Ask(string challenge)
        {
            Reply("334 " + challenge);
            return B64(ReadLine() ?? "");
        }

        static string B64(string s)
        {
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(s.Trim())); }
            catch (FormatException) { return ""; }
        }

        static string Address(string arg)
        {
            int a = arg.IndexOf('<'), b = arg.IndexOf('>');
            return a >= 0 && b > a ? arg.Substring(a + 1, b - a - 1) : arg.Substring(arg.IndexOf(':') + 1).Trim();
        }

        /// <summary>Reads the message up to the lone dot, undoes dot-stuffing and writes it with the envelope
        /// on top, as &lt;maildir&gt;/&lt;time&gt;-&lt;n&gt;.eml (renamed into place once complete).</summary>
        void Save()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("X-Auth-User: ").Append(user).Append("\r\n");
            sb.Append("X-Envelope-From: ").Append(from).Append("\r\n");
            sb.Append("X-Envelope-To: ").Append(rcpts).Append("\r\n");
            string line;
            while ((line = ReadLine()) != null && line != ".")
                sb.Append(line.StartsWith(".") ? line.Substring(1) : line).Append("\r\n");
            string name = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Interlocked.Increment(ref count);
            string tmp = Path.Combine(maildir, name + ".tmp");
            File.WriteAllBytes(tmp, Latin1.GetBytes(sb.ToString()));
            File.Move(tmp, Path.Combine(maildir, name + ".eml"));
        }

        void Reply(string text)
        {
            byte[] b = Latin1.GetBytes(text + "\r\n");
            stream.Write(b, 0, b.Length);
            stream.Flush();
        }

        // Byte by byte, so nothing is read ahead of the TLS handshake that STARTTLS starts.
        string ReadLine()
        {
            MemoryStream ms = new MemoryStream();
            int c;
            while ((c = stream.ReadByte()) >= 0)
            {
                if (c == '\n')
                {
                    byte[] b = ms.ToArray();
                    int n = b.Length > 0 && b[b.Length - 1] == '\r' ? b.Length - 1 : b.Length;
                    return Latin1.GetString(b, 0, n);
                }
                ms.WriteByte((byte)c);
            }
            return ms.Length > 0 ? Latin1.GetString(ms.ToArray()) : null;
        }
    }
}
