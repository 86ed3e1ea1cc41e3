// Stands in for the NU1100 native library's wrapper (NU1100SBXPCDLLImport): only the calls TCPComm makes, over a plain TCP socket.
using System.Collections.Generic;
using System.Net.Sockets;

namespace org.pelravio.dmplight.watchComm.impl.NU1100
{
    public static class NU1100SBXPCDLLImport
    {
        private static readonly Dictionary<int, TcpClient> clients = new Dictionary<int, TcpClient>();

        public static bool ConnectTcpip(int dwMachineNumber, string lpszIPAddress, int dwPortNumber, int dwPassWord)
        {
            try
            {
                TcpClient client = new TcpClient();
                client.Connect(lpszIPAddress, dwPortNumber);
                lock (clients)
                {
                    Disconnect(dwMachineNumber);
                    clients[dwMachineNumber] = client;
                }
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public static void Disconnect(int dwMachineNumber)
        {
            lock (clients)
            {
                TcpClient client;
                if (clients.TryGetValue(dwMachineNumber, out client))
                {
                    client.Close();
                    clients.Remove(dwMachineNumber);
                }
            }
        }
    }
}
