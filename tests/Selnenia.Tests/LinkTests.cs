using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using Selnenia.Device.Connection;
using Selnenia.Device.FaceAccess;
using Selnenia.Device.Port;
using Xunit;

namespace Selnenia.Tests
{
    // Sessions over the serial and USB links, and discovery inside network namespaces made for the run.
    public class LinkTests
    {
        /// <summary>
        /// Reads all standard output before WaitForExit so a full pipe cannot stall the child. A
        /// nonzero exit code becomes an InvalidOperationException naming the command.
        /// </summary>
        static string Run(string file, string args)
        {
            using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException(file + " " + args + " failed");
                return output;
            }
        }

        // A face with every byte value crosses the link both ways, so the link's framing and escapes carry any data.
        static void UseSession(FaceAccessDevice fa)
        {
            Assert.Equal("FaceAccess", fa.get_version().model);
            // Byte i is i mod 256, so every value from 0 to 255 appears many times over the 40000
            // bytes.
            byte[] face = Enumerable.Range(0, 40000).Select(i => (byte)i).ToArray();
            fa.add_face(new FaceData { id = 1, data = face });
            Assert.Equal(face, fa.get_face(1).data);
        }

        // Mono's SerialPort sets the modem lines, which a pty refuses, so the example that opens the pty runs with
        // stubs/serialpty preloaded.
        [Fact]
        public void Session_OverASerialLine_ThroughASocatPty()
        {
            int line = StandIn.FreePort();
            string tty = Path.Combine(Path.GetTempPath(), "selnenia-tty-" + line);
            string dir = Path.GetDirectoryName(typeof(LinkTests).Assembly.Location);
            using (var dev = new StandIn(options: "--serial-tcp " + line))
            using (var socat = Process.Start(new ProcessStartInfo("socat", string.Format("PTY,link={0},raw,echo=0 TCP:127.0.0.1:{1}", tty, line)) { UseShellExecute = false }))
            {
                try
                {
                    // socat creates the link asynchronously, so the test waits up to about five
                    // seconds for it to appear.
                    for (int i = 0; i < 50 && !File.Exists(tty); i++) Thread.Sleep(100);
                    var psi = new ProcessStartInfo("mono", string.Format("\"{0}\" serial:{1} {2} admin 1234", Path.Combine(dir, "FaceAccessExample.exe"),
                        tty, Selnenia.Device.Util.EncryptionKeyUtil.format_encryption_key(StandIn.Key))) { UseShellExecute = false, RedirectStandardOutput = true };
                    psi.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(dir, "libptysignals.so");
                    using (var example = Process.Start(psi))
                    {
                        string output = example.StandardOutput.ReadToEnd();
                        // Output is read to the end before the wait, and the wait for exit is
                        // bounded at 60 seconds.
                        Assert.True(example.WaitForExit(60000));
                        Assert.Equal(0, example.ExitCode);
                        Assert.Contains("1 Ana Souza", output);
                        Assert.Contains("2 Example user 2", output);
                    }
                }
                finally { if (!socat.HasExited) socat.Kill(); }
            }
        }

        [Fact]
        public void Session_OverUsb_ThroughTheUsbLibrary()
        {
            int usb = StandIn.FreePort();
            using (var dev = new StandIn(options: "--usb-tcp " + usb))
            {
                // The port number is published under SELNENIA_USB_U before a UsbCommunicationPort
                // for 'U' is made. No variable is set here for 'W', which the last assertion uses.
                Environment.SetEnvironmentVariable("SELNENIA_USB_U", usb.ToString());
                var port = new UsbCommunicationPort('U');
                port.connect();
                // connect runs before the port is handed to Open, which then negotiates the
                // session over it.
                using (var fa = dev.Open(port))
                    UseSession(fa);
                Assert.Throws<MessageTransportException>(() => new UsbCommunicationPort('W')); // no such drive
            }
        }

        /// <summary>
        /// libc's setns is used here to move the calling thread into a network namespace.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        static extern int setns(int fd, int nstype);

        [Fact]
        public void UdpDeviceFinder_FindsTheDevice_InsideNamespaces_AndLetsGoOfItsSocket()
        {
            // The process id keeps the namespace and interface names unique to this run.
            int id = Process.GetCurrentProcess().Id;
            string a = "selnf-a-" + id, b = "selnf-b-" + id;
            try
            {
                Run("ip", "netns add " + a);
                Run("ip", "netns add " + b);
                Run("ip", string.Format("link add sfa{0} netns {1} type veth peer name sfb{0} netns {2}", id, a, b));
                Run("ip", string.Format("-n {0} addr add 169.254.77.1/24 dev sfa{1}", a, id));
                Run("ip", string.Format("-n {0} addr add 169.254.77.2/24 dev sfb{1}", b, id));
                foreach (var ns in new[] { "-n " + a + " link set sfa" + id, "-n " + b + " link set sfb" + id, "-n " + b + " link set lo" })
                    Run("ip", ns + " up");
                // A host route for the limited broadcast address sends the finder's broadcasts out
                // of sfa. Deleting it later makes those sends fail.
                Run("ip", string.Format("-n {0} route add 255.255.255.255/32 dev sfa{1}", a, id));

                UdpDeviceFinder finder = null;
                // setns switches only the calling thread, so the finder is created on a throwaway
                // thread, and its socket stays in namespace a after that thread ends. If setns
                // fails, finder stays null and the NotNull assertion fails.
                var inA = new Thread(() =>
                {
                    using (var ns = File.OpenRead("/var/run/netns/" + a))
                        if (setns((int)ns.SafeFileHandle.DangerousGetHandle(), 0x40000000) != 0) return;
                    finder = new UdpDeviceFinder(FaceAccessDevice.device_type); // its socket lives in namespace a
                });
                inA.Start();
                inA.Join();
                Assert.NotNull(finder);
                // on_find and on_expire may fire on other threads; the blocking collection hands
                // their events to the test in order.
                var found = new System.Collections.Concurrent.BlockingCollection<string>();
                finder.on_find += ip => found.Add("find " + ip);
                finder.on_expire += ip => found.Add("expire " + ip);
                string seen;
                using (var dev = new StandIn(options: "--discovery", netns: b))
                {
                    finder.start();
                    Assert.True(found.TryTake(out seen, 10000));
                    Assert.Equal("find 169.254.77.2", seen);
                }
                Run("ip", string.Format("-n {0} route del 255.255.255.255/32 dev sfa{1}", a, id)); // sends fail from here on
                Assert.True(found.TryTake(out seen, 20000));
                Assert.Equal("expire 169.254.77.2", seen);
                // ss -Hua lists namespace a's UDP sockets without a header. The finder's socket
                // appears until Dispose and is gone afterwards.
                Assert.NotEqual("", Run("ip", "netns exec " + a + " ss -Hua").Trim());
                finder.Dispose();
                Assert.Equal("", Run("ip", "netns exec " + a + " ss -Hua").Trim());
            }
            finally
            {
                // Deleting each namespace also removes its veth end. Errors are swallowed so that
                // a partly built setup is still cleaned up.
                try { Run("ip", "netns del " + a); } catch { }
                try { Run("ip", "netns del " + b); } catch { }
            }
        }
    }
}
