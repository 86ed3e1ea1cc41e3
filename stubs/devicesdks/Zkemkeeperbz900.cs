// Stands in for the zkemkeeperbz900 SDK (CBZ900, CBZ900Class): only the members TCPComm calls, over a plain TCP socket.
using System.Net.Sockets;

namespace zkemkeeperbz900
{
    public interface CBZ900
    {
        bool SetCommPassword(int CommKey);
        bool SetAesPassword(string password);
        bool Connect_Net(string IPAdd, int Portl);
        bool SetOprateCPF(int dwMachineNumber, string cpf);
        bool GetLastError(ref int dwErrorCode);
        void Disconnect();
    }

    public class CBZ900Class : CBZ900
    {
        private TcpClient client;
        private int lastError;
        private int commKey;
        private string aesPassword;
        private string operatorCpf;

        public bool SetCommPassword(int CommKey)
        {
            // The key is only stored here and Connect_Net never uses it, whereas the SDK applies
            // the comm key when it connects.
            commKey = CommKey;
            return true;
        }

        public bool SetAesPassword(string password)
        {
            aesPassword = password;
            return true;
        }

        public bool Connect_Net(string IPAdd, int Portl)
        {
            try
            {
                client = new TcpClient();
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

        /// <summary>Only a connected device takes an operator CPF, and only one of 11 digits.</summary>
        public bool SetOprateCPF(int dwMachineNumber, string cpf)
        {
            long n;
            if (client == null || cpf == null || cpf.Length != 11 || !long.TryParse(cpf, out n))
            {
                lastError = -1;
                return false;
            }
            operatorCpf = cpf;
            return true;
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
