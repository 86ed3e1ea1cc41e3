// Stands in for the InBio native library's wrapper (InBioDLLImport): only the calls TCPComm makes, over a plain TCP socket.
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace org.pelravio.dmplight.watchComm.impl.InBio
{
    public static class InBioDLLImport
    {
        /// <summary>
        /// Takes "protocol=TCP,ipaddress=...,port=...,timeout=...,passwd=..." and returns a handle to the
        /// open connection, or IntPtr.Zero when it cannot connect.
        /// </summary>
        public static IntPtr Connect(string Parameters)
        {
            string ip = null;
            int port = 0;
            int timeout = 0;
            foreach (string pair in Parameters.Split(','))
            {
                int eq = pair.IndexOf('=');
                if (eq < 0)
                {
                    continue;
                }
                string key = pair.Substring(0, eq).Trim().ToLowerInvariant();
                string value = pair.Substring(eq + 1).Trim();
                if (key == "ipaddress") ip = value;
                else if (key == "port") int.TryParse(value, out port);
                else if (key == "timeout") int.TryParse(value, out timeout);
            }
            try
            {
                TcpClient client = new TcpClient();
                client.ReceiveTimeout = timeout;
                client.Connect(ip, port);
                return GCHandle.ToIntPtr(GCHandle.Alloc(client));
            }
            catch (Exception)
            {
                return IntPtr.Zero;
            }
        }

        public static void Disconnect(IntPtr h)
        {
            GCHandle handle = GCHandle.FromIntPtr(h);
            ((TcpClient)handle.Target).Close();
            handle.Free();
        }
    }
}
