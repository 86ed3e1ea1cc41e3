// Example: connects to a face device, lists its users, adds one, reads the verification logs and disconnects.
// Usage: mono FaceAccessExample.exe <address> <key K0-K1-K2-K3> <logon name> <credential>
// The address is an IP address (port 5005), serial:<device> or usb:<drive letter>.
using System;
using System.Linq;
using System.Net;
using Selnenia.Device.Connection;
using Selnenia.Device.FaceAccess;
using Selnenia.Device.Port;
using Selnenia.Device.Util;

namespace FaceAccessExample
{
    static class Program
    {
        static int Main(string[] args)
        {
            byte[] key;
            // The argument count is checked first, so the key is parsed only when exactly four
            // arguments are given. Either failure prints the usage and exits with 2, which keeps
            // it apart from the 1 returned when logon is refused.
            if (args.Length != 4 || !EncryptionKeyUtil.parse_encryption_key(args[1], out key))
            {
                Console.Error.WriteLine("usage: FaceAccessExample <address|serial:device|usb:drive> <key K0-K1-K2-K3> <logon name> <credential>");
                return 2;
            }
            // open has already connected the serial or USB port before it is wrapped. The logon
            // name and credential are assigned before negotiate_client runs.
            var transport = new SecureTransport(open(args[0]), key);
            transport.logon_name = args[2];
            transport.logon_credential = args[3];
            try { transport.negotiate_client(); }
            catch (LogonFailureExcepton) { Console.Error.WriteLine("logon refused"); return 1; }
            // The using block disposes the device when the block ends, including when a call
            // inside it throws; "disconnected" is printed only on a normal exit.
            using (var device = new FaceAccessDevice(transport))
            {
                device.start();
                VersionInfo v = device.get_version();
                Console.WriteLine("{0} {1}, room {2}", v.model, v.version_string, device.get_room_id());

                print_users(device);
                // The new id is one above the highest id on the device: ids 3 and 7 give 8.
                // DefaultIfEmpty(0) makes an empty device give 1 instead of Max throwing.
                long id = device.get_all_user_version().Select(u => u.id).DefaultIfEmpty(0).Max() + 1;
                device.add_user(new UserInfo { id = id, name = "Example user " + id, pin = "1234" });
                Console.WriteLine("added user {0}", id);
                print_users(device);

                long start, end;
                // Both ends come back through out parameters and are passed unchanged as the range
                // to read.
                device.get_verification_log_range(out start, out end);
                Console.WriteLine("verification logs {0}..{1}:", start, end);
                foreach (VerificationLog l in device.get_verification_logs(start, end))
                    Console.WriteLine("  {0} {1:yyyy-MM-dd HH:mm:ss} user {2} {3}{4}", l.id, l.time,
                        l.user.HasValue ? l.user.Value.ToString() : "-", l.status, l.has_photo ? " (photo)" : "");
            }
            Console.WriteLine("disconnected");
            return 0;
        }

        /// <summary>
        /// "serial:" is 7 characters, so the rest of the string names the serial device. For "usb:"
        /// only the single character at index 4 is used, so "usb:E" gives drive E. Serial and USB
        /// ports are connected here; the network port is returned as constructed, and
        /// IPAddress.Parse throws on text that is not an IP address.
        /// </summary>
        static ICommunicationPort open(string address)
        {
            if (address.StartsWith("serial:"))
            {
                var serial = new SerialCommunicationPort(address.Substring(7));
                serial.connect();
                return serial;
            }
            if (address.StartsWith("usb:"))
            {
                var usb = new UsbCommunicationPort(address[4]);
                usb.connect();
                return usb;
            }
            return new NetworkCommunicationPort(IPAddress.Parse(address));
        }

        static void print_users(FaceAccessDevice device)
        {
            // get_user is called once for each listed id to fetch the name.
            UserVersion[] users = device.get_all_user_version();
            Console.WriteLine("users ({0}):", users.Length);
            foreach (UserVersion u in users)
                Console.WriteLine("  {0} {1}", u.id, device.get_user(u.id).name);
        }
    }
}
