// Stands in for the Selnenia face device (FaceAccess terminal): listens on 127.0.0.1, takes the server side of SecureTransport for each client.
// Usage: mono FaceDevice.exe [--port N] [--key K0-K1-K2-K3] [--logon name:credential]... [--data file] [--serial S] [--id-digits 8|15]
//        [--serial-tcp N] [--usb-tcp N] [--discovery]
// Console (stdin), one command a line, each sent to every session as the device's notification:
//   face <hex> | card <number> | pin <digits> | cancel | approach | verify <user|-> [status] | syslog <type> [param]
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Selnenia.Device.Connection;
using Selnenia.Device.Port;
using Selnenia.Device.Util;

namespace FaceDevice
{
    class Program : ILogonProvider
    {
        Device device_ = new Device();
        byte[] key_;
        Dictionary<string, string> logons_ = new Dictionary<string, string>();

        public IEnumerable<string> get_credentials(string login_name)
        {
            string c;
            return logons_.TryGetValue(login_name, out c) ? new[] { c } : null;
        }

        static int Main(string[] args)
        {
            var p = new Program();
            int port = NetworkCommunicationPort.PortNumber;
            for (int i = 0; i < args.Length; i++)
            {
                string v = i + 1 < args.Length ? args[i + 1] : "";
                switch (args[i])
                {
                    case "--port": port = int.Parse(v); break;
                    case "--key":
                        if (!EncryptionKeyUtil.parse_encryption_key(v, out p.key_)) { Console.Error.WriteLine("bad key: " + v); return 2; }
                        break;
                    case "--logon": int c = v.IndexOf(':'); p.logons_[v.Substring(0, c)] = v.Substring(c + 1); break;
                    case "--data": p.device_.load(v); break;
                    case "--serial": p.device_.serial = v; break;
                    case "--id-digits": p.device_.wide_ids = v != "8"; break;
                    case "--serial-tcp": Links.listen(int.Parse(v), s => new SerialLink(s), p.serve); break;
                    case "--usb-tcp": Links.listen(int.Parse(v), s => new UsbLink(s), p.serve); break;
                    case "--discovery": Links.answer_discovery("FaceAccess"); i--; break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
                }
                i++;
            }
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + port);
            new Thread(() =>
            {
                while (true)
                {
                    Socket s = listener.AcceptSocket();
                    ThreadPool.QueueUserWorkItem(_ => p.serve(new NetworkCommunicationPort(s)));
                }
            }) { IsBackground = true }.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try { p.device_.command(line); Console.WriteLine("ok"); }
                catch (Exception e) { Console.WriteLine("error: " + e.Message); }
            }
            Thread.Sleep(Timeout.Infinite); // stdin closed: go on serving until killed or shut down
            return 0;
        }

        /// <summary>Negotiates one client on the given link and serves it until it leaves.</summary>
        public void serve(ICommunicationPort link)
        {
            var t = new SecureTransport(link, key_);
            t.cipher_list = SecureTransport.CipherList_All;
            t.logon_provider = this;
            try { t.negotiate_server(10000); }
            catch (Exception e)
            {
                Console.WriteLine("session refused: " + e.Message);
                t.Dispose();
                return;
            }
            Console.WriteLine("session from " + link.RemoteEndPoint);
            var d = new MessageDispatcher();
            device_.register(d);
            device_.add_session(t);
            d.start(t);
            t.start();
        }
    }
}
