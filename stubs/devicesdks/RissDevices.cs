// Stands in for the Riss.Devices SDK (Device, DeviceConnection, CommunicationType): only the members TCPComm uses, over a plain TCP socket.
using System.Net.Sockets;

namespace Riss.Devices
{
    public enum CommunicationType
    {
        TcpIp
    }

    public class Device
    {
        public int DN { get; set; }
        public string Password { get; set; }
        public string Model { get; set; }
        public int ConnectionModel { get; set; }
        public string IpAddress { get; set; }
        public int IpPort { get; set; }
        public CommunicationType CommunicationType { get; set; }
    }

    public class DeviceConnection
    {
        private readonly Device device;
        private TcpClient client;

        private DeviceConnection(Device device)
        {
            this.device = device;
        }

        public static DeviceConnection CreateConnection(ref Device device)
        {
            return new DeviceConnection(device);
        }

        /// <summary>Returns 1 once connected, -1 when the device cannot be reached.</summary>
        public int Open()
        {
            try
            {
                client = new TcpClient();
                client.Connect(device.IpAddress, device.IpPort);
                return 1;
            }
            catch (SocketException)
            {
                client = null;
                return -1;
            }
        }

        public void Close()
        {
            if (client != null)
            {
                client.Close();
                client = null;
            }
        }
    }
}
