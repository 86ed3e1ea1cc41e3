// Stands in for the zkemkeeper SDK (CZKEM, CZKEMClass): only the members TCPComm calls, over a plain TCP socket.
using System.Net.Sockets;

namespace zkemkeeper
{
    public interface CZKEM
    {
        bool Connect_Net(string IPAdd, int Portl);
        bool GetLastError(ref int dwErrorCode);
        void Disconnect();
    }

    public class CZKEMClass : CZKEM
    {
        private TcpClient client;
        private int lastError;

        public bool Connect_Net(string IPAdd, int Portl)
        {
            try
            {
                client = new TcpClient();
                // Only a TCP connection is opened here and no bytes are exchanged, whereas the
                // zkemkeeper SDK also performs the device's own connect handshake.
                client.Connect(IPAdd, Portl);
                lastError = 0;
                return true;
            }
            catch (SocketException e)
            {
                client = null;
                lastError = e.ErrorCode;
                return false;
            }
        }

        public bool GetLastError(ref int dwErrorCode)
        {
            dwErrorCode = lastError;
            return true;
        }

        public void Disconnect()
        {
            if (client != null)
            {
                client.Close();
                client = null;
            }
        }
    }
}
