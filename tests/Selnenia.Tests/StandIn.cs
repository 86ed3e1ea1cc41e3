using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Selnenia.Device.Connection;
using Selnenia.Device.FaceAccess;
using Selnenia.Device.Port;
using Selnenia.Device.Util;

namespace Selnenia.Tests
{
    // Starts stubs/facedevice (copied beside the tests) with mono on a free port of 127.0.0.1 and a temp data file.
    public sealed class StandIn : IDisposable
    {
        public static readonly byte[] Key = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 };
        public const string Serial = "FA-TEST-0042";
        public readonly int Port;
        readonly Process process_;
        readonly string data_ = Path.GetTempFileName();
        readonly BlockingCollection<string> output_ = new BlockingCollection<string>();

        /// <summary>
        /// Binding to port 0 lets the OS pick an unused loopback port; the listener is then stopped
        /// and the number is returned for the caller to use.
        /// </summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>netns: the network namespace to start it in (through ip netns exec).</summary>
        public StandIn(string data = "user 1 Ana Souza\nverify 1\nverify - 0\n", string options = "", string netns = null)
        {
            Port = FreePort();
            // The data argument is written verbatim, and tests pass "" for a device with no users.
            File.WriteAllText(data_, data);
            string exe = Path.Combine(Path.GetDirectoryName(typeof(StandIn).Assembly.Location), "FaceDevice.exe");
            string args = string.Format("\"{0}\" --port {1} --key {2} --logon admin:1234 --data \"{3}\" --serial {4} {5}",
                exe, Port, EncryptionKeyUtil.format_encryption_key(Key), data_, Serial, options);
            // With netns set, ip netns exec runs mono inside that namespace; otherwise mono is
            // started directly.
            process_ = Process.Start(new ProcessStartInfo(netns == null ? "mono" : "ip", netns == null ? args : "netns exec " + netns + " mono " + args)
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            // The reader is a background thread so it cannot keep the test process alive.
            // CompleteAdding at end of output makes TryTake return false at once instead of
            // waiting out its timeout.
            new Thread(() => { string s; while ((s = process_.StandardOutput.ReadLine()) != null) output_.Add(s); output_.CompleteAdding(); }) { IsBackground = true }.Start();
            string first;
            // Waits up to 20 seconds for the first line. If the line never comes or does not start
            // with "listening", the process is cleaned up before throwing, since the caller never
            // receives an object to dispose.
            if (!output_.TryTake(out first, 20000) || !first.StartsWith("listening"))
            {
                Dispose();
                throw new InvalidOperationException("stand-in did not start: " + first);
            }
        }

        /// <summary>
        /// Returns true if the process ends within ms milliseconds.
        /// </summary>
        public bool HasExited(int ms) { return process_.WaitForExit(ms); }

        /// <summary>Something happening at the device (see the stand-in's console commands).</summary>
        public void Send(string command)
        {
            process_.StandardInput.WriteLine(command);
            process_.StandardInput.Flush();
        }

        public SecureTransport Connect(uint[] ciphers = null, string credential = "1234", ICommunicationPort link = null)
        {
            if (link == null)
            {
                var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                s.Connect(IPAddress.Loopback, Port);
                link = new NetworkCommunicationPort(s);
            }
            var t = new SecureTransport(link, Key);
            if (ciphers != null) t.cipher_list = ciphers;
            t.logon_name = "admin";
            t.logon_credential = credential;
            // Negotiation runs here, so the returned transport is already negotiated.
            t.negotiate_client();
            return t;
        }

        public FaceAccessDevice Open(ICommunicationPort link = null)
        {
            // start is called before returning, so callers receive a device ready for requests.
            var d = new FaceAccessDevice(Connect(link: link));
            d.start();
            return d;
        }

        public void Dispose()
        {
            // Each step is wrapped separately so that Dispose still reaches the file deletion,
            // including when it runs after a failed start.
            try { if (!process_.HasExited) process_.Kill(); process_.WaitForExit(5000); } catch { }
            try { process_.StandardInput.Close(); } catch { } // its pending preamble would fault later, in a finalizer
            process_.Dispose();
            File.Delete(data_);
        }
    }
}
