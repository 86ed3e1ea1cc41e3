/*
 * Checks pieces that FaceAccessDevice rests on. EcP256 is run with seeded random keys and a seeded
 * nonce. Two SecureTransport ends are joined over a loopback TCP pair and negotiated in plain
 * text, with the server on a second thread. A MessageDispatcher's replies to failing, unregistered
 * and vanishing handlers are then read through DeviceUtil. Other tests start StandIn with no users
 * and a digit-count option to watch fw_type get set by the first add_user, and check that
 * FaceAccessDevice refuses wrong-size arguments while the session keeps answering.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Selnenia.Crypto;
using Selnenia.Device.Connection;
using Selnenia.Device.FaceAccess;
using Selnenia.Device.Port;
using Selnenia.Device.Util;
using Xunit;

namespace Selnenia.Tests
{
    // The rules the session and face-device jobs rest on: the EC key exchange, the dispatcher's error replies,
    // the user-id width chosen by the firmware type, and the face device's argument checks.
    public class SessionRulesTests
    {
        [Fact]
        public void EcP256_BothEndsDeriveOneSecret_OnlyWithTheMatchingKey_AndSizesAreChecked()
        {
            // A fixed seed makes the keys and the nonce the same on every run.
            var rnd = new Random(7);
            byte[] d = new byte[EcP256.PrivateKeySize], q = new byte[EcP256.PublicKeySize], other = new byte[EcP256.PrivateKeySize];
            rnd.NextBytes(d); rnd.NextBytes(other);
            // Random bytes serve as the private key d, and generate_key fills q with the matching
            // public key.
            EcP256.generate_key(d, q);
            byte[] nonce = new byte[EcP256.NonceSize], sent = new byte[EcP256.SharedSecretSize], msg = new byte[EcP256.MessageSize];
            rnd.NextBytes(nonce);
            // encrypt fills sent with a secret and msg with a message for the key holder.
            // Decrypting msg with d must give the same secret, and decrypting it with other must
            // give a different one.
            EcP256.encrypt(q, nonce, sent, msg);
            byte[] got = new byte[EcP256.SharedSecretSize], wrong = new byte[EcP256.SharedSecretSize];
            EcP256.decrypt(d, msg, got);
            EcP256.decrypt(other, msg, wrong);
            Assert.Equal(sent, got);
            Assert.NotEqual(sent, wrong);
            Assert.NotEqual(new byte[sent.Length], sent);
            // A 3-byte public key is refused with ArgumentException, and a null message with
            // ArgumentNullException.
            Assert.Throws<ArgumentException>(() => EcP256.encrypt(new byte[3], nonce, sent, msg));
            Assert.Throws<ArgumentNullException>(() => EcP256.decrypt(d, null, got));
        }

        [Fact]
        public void MessageDispatcher_AnswersChecks_RejectsUnknownTypes_AndReportsHandlerErrors()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            client.Connect(IPAddress.Loopback, ((IPEndPoint)l.LocalEndpoint).Port);
            // Both ends use CipherList_PlainText, so negotiation needs no key.
            using (var server = new SecureTransport(l.AcceptSocket()) { cipher_list = SecureTransport.CipherList_PlainText })
            using (var caller = new SecureTransport(client) { cipher_list = SecureTransport.CipherList_PlainText })
            {
                // The listener is stopped once its single connection has been accepted.
                l.Stop();
                Exception failed = null;
                // negotiate_server runs on its own thread, with 5000 as its argument, while
                // negotiate_client runs here; failed carries any server exception back to the Null
                // assertion.
                var s = new System.Threading.Thread(() => failed = Record.Exception(() => server.negotiate_server(5000)));
                s.Start();
                caller.negotiate_client();
                s.Join();
                Assert.Null(failed);
                // 0x100 throws a DeviceException, 0x101 throws some other exception, 0x102 has no
                // handler, and 0x103 closes the server.
                var d = new MessageDispatcher();
                d.register(0x100, (t, tr, m) => { throw new DeviceException(DeviceException.BadFlash); });
                d.register(0x101, (t, tr, m) => { throw new InvalidOperationException(); });
                d.register(0x103, (t, tr, m) => { System.Threading.Thread.Sleep(500); server.Dispose(); }); // the device goes away while the caller waits, once its send is done
                d.start(server);
                server.start();
                caller.start();

                var util = new DeviceUtil();
                util.ping(caller);
                // Each request of type t expects a reply of type t + 1. The caller should see the
                // handler's own DeviceException code, UnknownError for any other exception, and
                // CommandRejected for an unregistered type.
                foreach (var c in new[] { Tuple.Create(0x100u, DeviceException.BadFlash), Tuple.Create(0x101u, DeviceException.UnknownError), Tuple.Create(0x102u, DeviceException.CommandRejected) })
                {
                    var m = new MessageBuilder();
                    m.type = c.Item1;
                    Assert.Equal(c.Item2, Assert.Throws<DeviceException>(() => util.communicate(caller, m, c.Item1 + 1)).error);
                }
                var gone = new MessageBuilder();
                gone.type = 0x103;
                // The 0x103 handler sleeps 500 ms and then disposes the server, so the caller
                // waiting for 0x104 sees the link close and gets CommunicationError.
                Assert.Equal(DeviceException.CommunicationError, Assert.Throws<DeviceException>(() => util.communicate(caller, gone, 0x104)).error);
            }
        }

        [Fact]
        public void Session_AesSuiteWithoutAKey_IsRefused_AndADisposedPortLetsGoOfItsConnection()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            client.Connect(IPAddress.Loopback, ((IPEndPoint)l.LocalEndpoint).Port);
            // Both ends offer only suite 1, and neither SecureTransport is given a key, so the
            // client's negotiation must throw MessageTransportException.
            var aes = new uint[] { 0x00000001 };
            using (var server = new SecureTransport(l.AcceptSocket()) { cipher_list = aes })
            using (var caller = new SecureTransport(client) { cipher_list = aes })
            {
                // The server's result is discarded; only the client's refusal is checked.
                var s = new System.Threading.Thread(() => Record.Exception(() => server.negotiate_server(5000)));
                s.Start();
                Assert.Throws<MessageTransportException>(() => caller.negotiate_client());
                s.Join();
            }

            // The listener is still open, so it accepts a second connection for the disposal
            // check.
            var other = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            other.Connect(IPAddress.Loopback, ((IPEndPoint)l.LocalEndpoint).Port);
            using (Socket peer = l.AcceptSocket())
            {
                l.Stop();
                using (new NetworkCommunicationPort(other)) { } // no Close first
                peer.ReceiveTimeout = 5000;
                // Receive returning 0 means the peer saw an orderly close. The 5-second timeout
                // turns a socket left open into an exception instead of a hang.
                Assert.Equal(0, peer.Receive(new byte[1]));
            }
        }

        [Fact]
        public void FirmwareType_FromTheVersion_SetsTheUserIdWidth()
        {
            // Each case pairs an --id-digits value with the FirmwareType it should produce and an
            // id of that many digits: 12345678 for 8, and 123456789012345 for 15.
            foreach (var digits in new[] { Tuple.Create("8", FirmwareType.UserId_8Digit, 12345678L), Tuple.Create("15", FirmwareType.UserId_15Digit, 123456789012345L) })
                using (var dev = new StandIn(data: "", options: "--id-digits " + digits.Item1))
                using (var fa = dev.Open())
                {
                    // With no users loaded, fw_type is still Unknown after Open; the add_user call
                    // below sets it.
                    Assert.Equal(FirmwareType.Unknown, fa.fw_type);
                    fa.add_user(new UserInfo { id = digits.Item3, name = "x" });
                    Assert.Equal(digits.Item2, fa.fw_type);
                    // The id comes back unchanged, so the chosen width holds all of its digits.
                    Assert.Equal(digits.Item3, Assert.Single(fa.get_all_user_version()).id);
                    // The version number's top bit is clear for both digit widths.
                    Assert.Equal(0u, fa.get_version().version_number & 0x80000000u);
                }
        }

        [Fact]
        public void FaceAccessDevice_RefusesWrongSizes_BeforeSending()
        {
            using (var dev = new StandIn())
            using (var fa = dev.Open())
            {
                // Each of these calls must throw on the client, and the closing ping shows the
                // session still answers afterwards.
                Assert.Throws<ArgumentException>(() => fa.set_bells(new Bell[3], 0));
                Assert.Throws<ArgumentException>(() => fa.set_attendance_time_section(new AttendanceTimeSection[3]));
                // One byte over MaxUserPhotoSize is out of range.
                Assert.Throws<ArgumentOutOfRangeException>(() => fa.set_user_photo(1, new byte[fa.MaxUserPhotoSize + 1]));
                // NumTones itself lies past the last valid tone.
                Assert.Throws<ArgumentOutOfRangeException>(() => new Bell().tone = Bell.NumTones);
                fa.ping();
            }
        }
    }
}
