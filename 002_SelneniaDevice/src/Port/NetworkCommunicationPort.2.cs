using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Selnenia.Device.Port
{
    /// <summary>
    /// TCP transport; host-name and IPAddress constructors connect at once to port 5005 over IPv4
    /// only.
    /// </summary>
    public class NetworkCommunicationPort : ICommunicationPort, IDisposable
    {
        private Socket socket_;

        public Socket socket
        {
            get { return socket_; }
        }

        /// <summary>
        /// Takes ownership of a socket that is already connected.
        /// </summary>
        public NetworkCommunicationPort(Socket socket)
        {
            if (socket == null)
            {
                throw new ArgumentNullException("socket");
            }
            socket_ = socket;
        }

        private static Socket connect(string host)
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(host, 5005);
            return socket;
        }

        private static Socket connect(IPAddress host)
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(host, 5005);
            return socket;
        }

        public NetworkCommunicationPort(string host)
            : this(connect(host))
        {
        }

        public NetworkCommunicationPort(IPAddress host)
            : this(connect(host))
        {
        }

        #region Members of ICommunicationPort

        public IAsyncResult BeginReceive(byte[] buffer, int offset, int count, AsyncCallback callback, object context)
        {
            return socket_.BeginReceive(buffer, offset, count, SocketFlags.None, callback, context);
        }

        public int EndReceive(IAsyncResult ar)
        {
            return socket_.EndReceive(ar);
        }

        public IAsyncResult BeginSend(byte[] buffer, int offset, int count, AsyncCallback callback, object context)
        {
            return socket_.BeginSend(buffer, offset, count, SocketFlags.None, callback, context);
        }

        public int EndSend(IAsyncResult ar)
        {
            return socket_.EndSend(ar);
        }

        public string RemoteEndPoint
        {
            get { return socket_.RemoteEndPoint.ToString(); }
        }

        /// <summary>
        /// Suggests a 32 KB chunk size for callers splitting messages over TCP.
        /// </summary>
        public int RecommendedMtu
        {
            get { return 32 * 1024; }
        }

        public void Close()
        {
            socket_.Close();
        }

        /// <summary>
        /// Drops the reference without closing it; call Close first, or the socket stays open until
        /// it is finalized.
        /// </summary>
        public void Dispose()
        {
            socket_ = null;
        }

        #endregion
    }
}
