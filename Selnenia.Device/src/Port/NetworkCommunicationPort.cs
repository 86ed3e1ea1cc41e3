/*
 * ICommunicationPort over a connected TCP socket, which is either passed in or opened to the fixed
 * port 5005 on an IPv4 host. Receive and send calls pass straight through to the socket's
 * asynchronous Begin/End methods with no flags, so callers must pair each Begin with the matching
 * End in the callback. Close closes the socket, while Dispose only clears the reference, after
 * which every member that touches socket_ throws NullReferenceException.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Selnenia.Device.Port
{
    /// <summary>
    /// 네트워크 소켓 인터페이스.<br/>
    /// TCP 소켓을 통한 통신 포트.
    /// </summary>
    public class NetworkCommunicationPort : ICommunicationPort, IDisposable
    {
        /// <summary>
        /// 포트 번호.<br/>
        /// 번호는 고정이다.
        /// </summary>
        public static int PortNumber { get { return 5005; } }

        private Socket socket_;
        /// <summary>
        /// 소켓 인터페이스 핸들.
        /// </summary>
        public Socket socket { get { return this.socket_; } }

        /// <summary>
        /// 소켓 인터페이스 생성자.
        /// </summary>
        /// <param name="socket">소켓 인터페이스 통신을 위한 파라미터.</param>
        public NetworkCommunicationPort(Socket socket)
        {
            // Null is rejected here, so socket_ stays non-null until Dispose.
            if (socket == null)
                throw new ArgumentNullException("socket");

            socket_ = socket;

        }

        static Socket connect(string host)
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Host name resolution and the connect both happen synchronously before the
            // constructor body runs; a failure throws SocketException out of the constructor.
            socket.Connect(host, PortNumber);
            return socket;
        }

        static Socket connect(IPAddress host)
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(host, PortNumber);
            return socket;
        }

        /// <summary>
        /// 호스트 이름으로 연결하는 소켓 인터페이스 생성자.
        /// </summary>
        /// <param name="host">연결할 호스트.</param>
        public NetworkCommunicationPort(String host) : this(connect(host))  {}

        /// <summary>
        /// IP 주소를 가진 소켓 인터페이스 생성자.
        /// </summary>
        /// <param name="host">통신시 주체가 되는 IP 주소.</param>
        public NetworkCommunicationPort(IPAddress host) : this(connect(host)) { }

        /// <summary>
        /// 비동기 수신을 시작한다.
        /// </summary>
        /// <param name="buffer">읽어드일 버퍼</param>
        /// <param name="offset">버퍼의 오프셋</param>
        /// <param name="count">버퍼의 카운터</param>
        /// <param name="callback">비동기 화를 위한 콜백 핸들</param>
        /// <param name="context">버퍼의 문맥 파라미터</param>
        /// <returns></returns>
        public IAsyncResult BeginReceive(byte[] buffer, int offset, int count, AsyncCallback callback, object context)
        {
            return this.socket_.BeginReceive(buffer, offset, count, SocketFlags.None, callback, context);
        }

        /// <summary>
        /// 비동기 수신을 완료한다.
        /// </summary>
        /// <param name="ar"></param>
        /// <returns></returns>
        public int EndReceive(IAsyncResult ar)
        {
            // Returns the number of bytes received; for a stream socket, 0 means the remote side
            // has closed the connection.
            return this.socket_.EndReceive(ar);
        }

        /// <summary>
        /// 비동기 송신을 시작한다.
        /// </summary>
        /// <param name="buffer">보낼 버퍼</param>
        /// <param name="offset">버퍼의 오프셋</param>
        /// <param name="count">버퍼의 카운터</param>
        /// <param name="callback">비동기 화를 위한 콜백 핸들</param>
        /// <param name="context">버퍼의 문맥 파라미터</param>
        /// <returns></returns>
        public IAsyncResult BeginSend(byte[] buffer, int offset, int count, AsyncCallback callback, object context)
        {
            return this.socket_.BeginSend(buffer, offset, count, SocketFlags.None, callback, context);
        }

        /// <summary>
        /// 비동기 송신을 완료한다.
        /// </summary>
        /// <param name="ar">비동기 화를 지원하기 위한 파라미터.</param>
        /// <returns></returns>
        public int EndSend(IAsyncResult ar)
        {
            return this.socket_.EndSend(ar);
        }

        /// <summary>
        /// 원격 End Point를 가지고 온다.
        /// </summary>
        public string RemoteEndPoint
        {
            // Formats as address and port, and throws once the socket has been closed.
            get { return socket_.RemoteEndPoint.ToString(); }
        }

        /// <summary>
        /// 권장하는 전송 단위 크기
        /// </summary>
        public int RecommendedMtu
        {
            // A fixed value, independent of the socket's actual buffer sizes.
            get { return 32768; }
        }
        /// <summary>
        /// 소켓 인터페이스를 닫는 함수
        /// </summary>
        public void Close()
        {
            this.socket_.Close();
        }
        /// <summary>
        /// 소켓 참조를 해제할 때 사용함.
        /// </summary>
        public void Dispose()
        {
            if (this.socket_ != null)
                this.socket_.Close();
            this.socket_ = null;
        }
    }
}
