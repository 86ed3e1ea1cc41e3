/*
 * Connects to a time clock over TCP/IP, either through a plain TcpClient and NetworkStream or
 * through one of several vendor SDKs chosen by boolean flags that must be set before Open. A
 * constructor or CreateTcpComm supplies the address, port and password first. Open then tests the
 * flags in a fixed order, connects with the first one that is set, and falls back to raw TCP with
 * two attempts when none is set. Send and Receive need the client and stream that only the raw TCP
 * path or the TCPLClient setter creates, and they turn socket failures into
 * DeviceConnectionException. Close tests the flags in the same order as Open, and SetTimeOut feeds
 * one timeout to the socket and to the InBio connection string.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Runtime.CompilerServices;
using org.pelravio.dmplight.watchComm.api;

using org.pelravio.dmplight.watchComm.impl.NU1100;
using org.pelravio.dmplight.watchComm.impl.InBio;
using Selnenia.Device.FaceAccess;

namespace org.pelravio.dmplight.watchComm.api
{
	/// <summary>
    /// This is the class which provides the services for working with the WatchComm interface
    /// through TCPIP.
	/// </summary>
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    [System.Runtime.InteropServices.Guid("C6659361-1625-4746-931C-36014B146679")]
    public class TCPComm : IComm
    {
        #region Local Variables
        /// <summary>
        /// Null until Open takes the raw TCP path or the TCPLClient setter assigns one; Send,
        /// Receive, SetSendBufferSize and Connected all test or use it.
        /// </summary>
        private TcpClient client;
        /// <summary>
        /// Taken from client after each connect; Send and Receive refuse to run while it is null.
        /// </summary>
        private NetworkStream stream;
        private string ip;
        private int port;
        private string password;
        /// <summary>
        /// Milliseconds. CreateTcpComm resets it to 1000, and Open copies it into the send and
        /// receive timeouts of each new TcpClient and into the InBio connection string.
        /// </summary>
        private UInt32 receiveTimeOut;

        /// <summary>
        /// Device-family flags. Open and Close test them in the order zkemkeeper, Hanvon, ZD2911,
        /// NU1100, InBio, bz900 and act on the first that is true, so when several are set the
        /// earlier one wins. _faceFaceAccess is not part of that chain in Open; Close checks it
        /// separately.
        /// </summary>
        private bool _zkemkeeper = false;
        private bool _zkemkeeperbz900 = false;
        private bool _faceHanvon = false;
        private bool _faceFaceAccess = false;
        private bool _zd2911 = false;
        private bool _nu1100 = false;
        private bool _inBio = false;

        //zkemkeeper facial object
        private zkemkeeper.CZKEM _zkemkeeperObject = null;
        //zkemkeeperbz900 facial object
        private zkemkeeperbz900.CBZ900Class _zkemkeeperbz900Object = null;
        //The pointer points managed objects
        private IntPtr _inBioPtrObject = IntPtr.Zero;

        private string _encryptionKeyComm = null;
        //The SDK provides API and static library for reading and writing biometrics with
        private FaceAccessDevice _faceFaceAccessDevice = null;
        //Device index for FaceAccess Object
        private int _deviceNumber;

        //ZD2911 Device
        private Riss.Devices.Device _zd2911DeviceObject = null;
        //ZD2911 Connection Object
        private Riss.Devices.DeviceConnection _zd2911DeviceConnectionObject = null;
        //ZdC2911 communication password
        private string aesPassword = null;
        /// <summary>
        /// Set only by the five-argument constructor, which rejects a blank value; Open passes it
        /// to SetOprateCPF on the bz900 path.
        /// </summary>
        private string oprateCPF = null;
        /// <summary>
        /// Tracks the zkemkeeper connection only: Open and Close set it on that path, and Connected
        /// falls back to it when no TcpClient exists.
        /// </summary>
        private bool _connected = false;

        #endregion


        #region Constructors

        /// <summary>
        /// Leaves ip, port and timeout unset, so CreateTcpComm must be called before Open.
        /// </summary>
        public TCPComm () {}
        public TCPComm( string ip, int port)
        {
            CreateTcpComm(ip,port,"");
        }
        /// <summary>
        /// The device number becomes the ZD2911 DN and the device index for the NU1100 and bz900
        /// SDK calls; with the other constructors it stays 0.
        /// </summary>
        public TCPComm(int deviceNumber, string ip, int port, string password)
        {
            _deviceNumber = deviceNumber;
            CreateTcpComm(ip,port,password);
        }
        public TCPComm(string ip, int port, string password)
        {
            CreateTcpComm(ip,port,password);
        }
        /// <summary>
        /// CreateTcpComm runs first, so an invalid IP is reported before a blank CPF.
        /// </summary>
        public TCPComm(string ip, int port, string comPassword, string aesPassword, string oprateCPF)
        {
            CreateTcpComm(ip,port,comPassword);
            this.aesPassword = aesPassword;
            // A CPF made only of whitespace counts as empty and is rejected.
            if (oprateCPF.Trim() == "")
            {
                throw new Exception("Please input CPF Firstly");
            }
            else
            {
                this.oprateCPF = oprateCPF;
            }
        }

        #endregion

        /// <summary>
        /// Creates a TCPComm object
        /// </summary>
        /// <param name="ip">ip address</param>
        /// <param name="port">ip port</param>
        /// <param name="password">communication password</param>
        public void CreateTcpComm(String ip, int port, string password)
        {
            // A null or empty address is refused before any parsing.
            if (ip == null || ip.Length == 0)
                throw new InvalidOperationException();
            // Any failure while splitting a dotted number, such as too few dots, surfaces as a
            // plain Exception with the message Invalid IP.
            try
            {
                ip = IPWithoutZerosLeft(ip);
            }
            catch (Exception)
            {
                throw new Exception("Invalid IP");
            }
            // Any previous client and stream references are cleared here, not closed, so the next
            // Open starts from new objects.
            client = null;
            stream = null;
            this.ip = ip;
            this.port = port;
            this.password = password;
            // Every call restores the one-second default and overrides any earlier SetTimeOut.
            this.receiveTimeOut = 1000;
        }
        
        /// <summary>
        /// Creates a TCPComm object
        /// </summary>
        /// <param name="ip">ip address</param>
        /// <param name="port">ip port</param>
        public void CreateTcpComm(String ip, int port)
        {
            CreateTcpComm(ip, port, "");
        }

        private string IPWithoutZerosLeft(string ip)
        {
            double number;
            // Removing the dots only decides whether to split; it does not count how many dots
            // there are.
            if (Double.TryParse(ip.Replace(".", ""), out number))
            {
                // With fewer than three dots a later IndexOf returns -1 and the Substring calls
                // below throw, which CreateTcpComm turns into Invalid IP. Text after a fourth dot
                // stays in the last part, so "1.2.3.4.5" makes int.Parse fail on "4.5".
                int posIP1 = ip.IndexOf(".", 0);
                int posIP2 = ip.IndexOf(".", posIP1 + 1);
                int posIP3 = ip.IndexOf(".", posIP2 + 1);

                // int.Parse drops leading zeros, so "001" gives 1.
                int ip1 = int.Parse(ip.Substring(0, posIP1));
                int ip2 = int.Parse(ip.Substring(posIP1 + 1, posIP2 - posIP1 - 1));
                int ip3 = int.Parse(ip.Substring(posIP2 + 1, posIP3 - posIP2 - 1));
                int ip4 = int.Parse(ip.Substring(posIP3 + 1, ip.Length - posIP3 - 1));

                return ip1 + "." + ip2 + "." + ip3 + "." + ip4;
            }

            return ip;
        }

        /// <summary>
        /// Resets the send buffer size to 255 bytes when it differs from the given size.
        /// </summary>
        /// <param name="bufferSize">Packet size</param>
        public void SetSendBufferSize(long bufferSize)
        {
            // Needs a client from Open or TCPLClient. Any requested size other than the current
            // one, for example 1024 when the buffer holds 8192, sets the buffer to 255 rather than
            // to the argument; passing the current size changes nothing.
            if (client.SendBufferSize != bufferSize)
            {
                client.SendBufferSize = 255;
                // The stream is fetched again from the same client after the buffer change.
                stream = client.GetStream();
            }
        }
        
        /// <summary>
        /// Opens the underlying communication object
        /// </summary>
        public void Open()
        {
            bool bReturn = false;
            int idwErrorCode = 0;
            // Device connections are attempted only for OperationType.Real.
            if (OperationType == OperationType.Real)
            {
                /// <summary>
                /// ZkemKeeper _SDK
                /// </summary>
                if (_zkemkeeper)
                {
                    // Each Open creates a new SDK object and replaces any earlier one.
                    _zkemkeeperObject = new zkemkeeper.CZKEMClass();
                    bReturn = _zkemkeeperObject.Connect_Net(ip, port);
                    _connected = bReturn;
                    if(!bReturn)
                    {
                        int code = 0;
                        _zkemkeeperObject.GetLastError(ref code);
                        // Error codes 0 and 1 do not throw. Open then returns normally with
                        // _connected false, so callers must check Connected.
                        if (code != 0 && code != 1)
                        {
                            throw new org.pelravio.dmplight.watchComm.api.DeviceConnectionException("TCPComm has been unable to stablish TCP connection. Check parameters or contact support.");
                        }
                    }
                    return;
                }
                //Not to do anything in face recognition equipment
                else if (_faceHanvon)
                {
                    // Hanvon devices need no connection here, and Close does nothing for them
                    // either.
                    return;
                }
                /// <summary>
                ///  ZD2911 devices
                /// </summary>
                else if (_zd2911)
                {
                    _zd2911DeviceObject = new Riss.Devices.Device();
                    _zd2911DeviceObject.DN = _deviceNumber;
                    _zd2911DeviceObject.Password = password;
                    _zd2911DeviceObject.Model = "ZDC2911";
                    _zd2911DeviceObject.ConnectionModel = 5;
                    _zd2911DeviceObject.IpAddress = ip;
                    _zd2911DeviceObject.IpPort = port;
                    _zd2911DeviceObject.CommunicationType = Riss.Devices.CommunicationType.TcpIp;
                    // CreateConnection takes the device by ref. The Open that follows must return
                    // a positive value; any other value raises DeviceConnectionException.
                    _zd2911DeviceConnectionObject = Riss.Devices.DeviceConnection.CreateConnection(ref _zd2911DeviceObject);

                    //ZD2911 aspects
                    if(_zd2911DeviceConnectionObject.Open() > 0)
                    {
                        bReturn = true;
                        return;
                    }
                    else
                    {
                        throw new org.pelravio.dmplight.watchComm.api.DeviceConnectionException("TCPComm has been unable to stablish TCP connection. Check parameters or contact support.");
                    }
                }

                else if (_nu1100)
                {
                    // Shadows the field. An empty stored password becomes 0, and a non-numeric one
                    // makes Convert.ToInt32 throw FormatException before any connection is
                    // attempted.
                    int password = 0;
                    if (!String.IsNullOrEmpty(this.password))
                    {
                        password = Convert.ToInt32(this.password);
                    }

                    // _deviceNumber identifies the device to the SDK, and Close disconnects it by
                    // the same number.
                    if (NU1100SBXPCDLLImport.ConnectTcpip(_deviceNumber, ip, port, password))
                    {
                        bReturn = true;
                        return;
                    }
                    else
                    {
                        throw new org.pelravio.dmplight.watchComm.api.DeviceConnectionException("TCPComm has been unable to stablish TCP connection. Check parameters or contact support.");
                    }
                }

                /// <summary>
                ///  INBio devices
                /// </summary>
                else if (_inBio)
                {
                    // struct for protocol=TCP,ipaddress=192.168.1.54,port=4370,timeout=2000,passwd="
                    string tcpString = string.Format("protocol=TCP,ipaddress={0},port={1},timeout={2},passwd={3}", this.ip,this.port,this.GetTimeOut(), this.password);
                   // The timeout field in the string is the current receiveTimeOut, 1000 unless
                   // SetTimeOut changed it. The returned handle is kept for Close, and IntPtr.Zero
                   // means the connect failed.
                   _inBioPtrObject  =  InBioDLLImport.Connect(tcpString);
                   
                    if (this._inBioPtrObject != IntPtr.Zero)
                    {
                        bReturn = true;
                        return;
                    }
                    else
                    {
                        throw new org.pelravio.dmplight.watchComm.api.DeviceConnectionException("TCPComm has been unable to stablish TCP connection. Check parameters or contact support.");
                    }

                }
                /// <summary>
                ///  bz900 zkemkeepr New SDK
                /// </summary>
                else if (_zkemkeeperbz900)
                {
                    // Both passwords are applied before Connect_Net; an empty communication
                    // password or AES password is simply not set.
                    _zkemkeeperbz900Object = new zkemkeeperbz900.CBZ900Class();
                    if (!string.IsNullOrEmpty(password))
                    {
                        int CommPassword = Convert.ToInt32(password);
                        _zkemkeeperbz900Object.SetCommPassword(CommPassword);
                    }
                    
                    if (!string.IsNullOrEmpty(aesPassword))
                    {
                        _zkemkeeperbz900Object.SetAesPassword(this.aesPassword);
                    }
                    bReturn = _zkemkeeperbz900Object.Connect_Net(ip, port);
                    if (bReturn)
                    {
                        // After the socket connects, the operator CPF is registered for
                        // _deviceNumber. If that fails, the connection is dropped again and the
                        // SDK error code goes into the exception message.
                        if (!_zkemkeeperbz900Object.SetOprateCPF(_deviceNumber, oprateCPF))
                        {
                            _zkemkeeperbz900Object.Disconnect();
                            bReturn = false;
                            _zkemkeeperbz900Object.GetLastError(ref idwErrorCode);
                            throw new org.pelravio.dmplight.watchComm.api.DeviceConnectionException(string.Format("Wrong CPF,you should disconnect firstly and input a correct CPF,= {0}", idwErrorCode.ToString()));
                        }
                        else
                        {
                            bReturn = true;
                            return;
                        }
                    }
                    else
                    {
                        // The SDK error code is read into idwErrorCode and reported in the
                        // message.
                        _zkemkeeperbz900Object.GetLastError(ref idwErrorCode);
                        throw new org.pelravio.dmplight.watchComm.api.DeviceConnectionException(string.Format("Unable to connect the device,ErrorCode= {0}", idwErrorCode.ToString()));
                    }

                }


                // Reached only when none of the SDK flags above is true, which includes FaceAccess
                // because it has no branch here. Two attempts are made, and each failure waits 500
                // ms, including the last, so two failures add one second.
                int retry;
                for (retry = 2; retry > 0; retry--)
                {
                    try
                    {
                        // Each attempt uses a fresh TcpClient, with both timeouts taken from
                        // receiveTimeOut before Connect.
                        client = new TcpClient();
                        client.ReceiveTimeout = (int)this.receiveTimeOut;
                        client.SendTimeout = (int)this.receiveTimeOut;
                        client.Connect(ip, port);
                        stream = client.GetStream();
                    }
                    catch
                    {
                        Thread.Sleep(500);
                        continue;
                    }
                    // Leaves the loop after the first successful connect.
                    break;
                }
            }
            // After two failed attempts client exists but is not connected, so this raises
            // DeviceConnectionException.
            if (!client.Connected)
            {
                throw new org.pelravio.dmplight.watchComm.api.DeviceConnectionException("TCPComm has been unable to stablish TCP connection. Check parameters or contact support.");
            }
        }

        /// <summary>
        /// Closes the underlying communication object
        /// </summary>
        public void Close()
        {
            // Without force, nothing is closed unless OperationType is Real.
            this.Close(false);
        }

        /// <summary>
        /// Closes the underlying communication object
        /// </summary>
        /// <param name="force">If true, the connection will be closed even if it is a Offline connection.</param>
        public void Close(bool force)
        {
            // force lets the closing steps run whatever OperationType is set.
            if (this.OperationType == OperationType.Real || force)
            {
                // The zkemkeeper, Hanvon and ZD2911 branches return early, so they skip the
                // FaceAccess disposal, the socket close and the 150 ms pause below. The NU1100,
                // InBio and bz900 branches fall through to those steps.
                if (_zkemkeeper)
                {
                    if (_zkemkeeperObject != null)
                    {
                        _zkemkeeperObject.Disconnect();
                    }
                    _connected = false;
                    return;
                }
                else if (_faceHanvon)
                {
                    return;
                }
                else if (_zd2911)
                {
                    // Both ZD2911 references are cleared so the next Open builds new ones.
                    _zd2911DeviceConnectionObject.Close();
                    _zd2911DeviceObject = null;
                    _zd2911DeviceConnectionObject = null;
                    return;
                }
                else if (_nu1100)
                {
                    NU1100SBXPCDLLImport.Disconnect(_deviceNumber);
                }
                else if (_inBio)
                {
                    // The handle is reset to IntPtr.Zero so a second Close does not disconnect it
                    // again.
                    if (_inBioPtrObject != IntPtr.Zero)
                    {
                        InBioDLLImport.Disconnect(_inBioPtrObject);
                        _inBioPtrObject = IntPtr.Zero;
                    }
                }
                else if (_zkemkeeperbz900)
                {
                    if (_zkemkeeperbz900Object != null)
                    {
                        _zkemkeeperbz900Object.Disconnect();
                    }
                }

                // Checked on its own, outside the chain above, so it runs together with the
                // NU1100, InBio or bz900 branch or the plain TCP case. The transport is disposed
                // before the device.
                if (_faceFaceAccess)
                {
                    if (_faceFaceAccessDevice != null)
                    {
                        if (_faceFaceAccessDevice.transport != null)
                        {
                            _faceFaceAccessDevice.transport.Dispose();
                        }
                        _faceFaceAccessDevice.Dispose();
                        _faceFaceAccessDevice = null;
                    }
                }

                // Stream and client are closed but not set to null, so Connected keeps reading
                // client.Connected afterwards.
                if (stream != null)
                {
                    stream.Close();
                }
                if (client != null)
                {
                    client.Close();
                }
                // A fixed 150 ms pause follows every close that reaches this point.
                Thread.Sleep(150);
            }
        }

        /// <summary>
        /// Underlying object to send packets
        /// </summary>
        /// <param name="data">Data to be sent</param>
        public void Send(byte[] data)
        {
            // A write failure is raised as a connection error, as a read failure is.
            if (client != null && stream != null && stream.CanWrite)
            {
                // The whole array is written in one call. Only the message of a write failure is
                // kept in the DeviceConnectionException.
                try
                {
                    stream.Write(data, 0, data.Length);
                }
                catch(Exception e)
                {
                    throw new DeviceConnectionException(e.Message);
                }
            }
            else
            {
                // Raised when no stream exists or it cannot be written, for example before Open or
                // on an SDK path.
                throw new InvalidOperationException();
            }
        }
        
        /// <summary>
        /// Underlying object to receive packets
        /// </summary>
        /// <param name="data">The buffer where to data will be received.</param>
        /// <returns>The ammout of data received</returns>
        public int Receive(byte[] data)
        {
            // A null buffer is refused before the connection state is checked.
            if (data == null)
            {
                throw new ArgumentNullException();
            }

            int bytesReceived = 0;
            int total = data.Length;
            if (client != null && stream != null)
            {
                try
                {
                    // A single Read returns as soon as some bytes arrive, so the count can be
                    // below data.Length, for example 10 bytes into a 64-byte buffer, and callers
                    // must call again for the rest. A timeout from ReceiveTimeout arrives as an
                    // IOException wrapping a SocketException and is reported below as
                    // DeviceConnectionException.
                    bytesReceived += stream.Read(data, bytesReceived, total - bytesReceived);
                }
                catch (Exception e)
                {
                    // Exceptions that neither are a SocketException nor wrap one are not rethrown,
                    // and the method then returns 0.
                    if (e as SocketException != null)
                    {
                        throw new DeviceConnectionException(e.Message);
                    }
                    else if (e.InnerException != null && e.InnerException as SocketException != null)
                    {
                        throw new DeviceConnectionException(e.Message);
                    }
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
            // NetworkStream.Read also returns 0 once the peer has closed the connection, so 0 can
            // mean either case.
            return bytesReceived;
        }

        /// <summary>
        /// Sets the receiving timeout for sockets
        /// </summary>
        /// <param name="timeOut">The new timeout.</param>
        public void SetTimeOut(int timeOut)
        {
            // Stored for later connects as well; an existing client gets the new value at once for
            // both send and receive.
            receiveTimeOut = (uint)timeOut;
            if (client != null)
            {
                client.SendTimeout = timeOut;
                client.ReceiveTimeout = timeOut;
            }
        }

        /// <summary>
        /// Gets the current receiving timeout
        /// </summary>
        /// <returns>The timeout.</returns>
        public uint GetTimeOut()
        {
            return receiveTimeOut;
        }

        #region IComm Members

        string IComm.IPAddress
        {
            get
            {
                return ip;
            }
        }

        int IComm.IPPort
        {
            get
            {
                return port;
            }
        }

        string IComm.Password
        {
            get
            {
                return password;
            }
        }

        /// <summary>
        /// Open creates its own zkemkeeper object, so a value assigned here is replaced on the next
        /// Open of that path.
        /// </summary>
        public zkemkeeper.CZKEM ZkemkeeperObject
        {
            get { return _zkemkeeperObject; }
            set { _zkemkeeperObject = value; }
        }

        public zkemkeeperbz900.CBZ900Class Zkemkeeperbz900Object
        {
            get { return _zkemkeeperbz900Object; }
            set { _zkemkeeperbz900Object = value; }
        }


        bool IComm.Connected
        {
            get
            {
                // When a TcpClient exists its state wins, even after Close. Otherwise the flag set
                // only by the zkemkeeper path is returned, so the other SDK paths report false.
                if (client != null)
                {
                    return client.Connected;
                }
                else
                {
                    return _connected;
                }
            }
        }

        /// <summary>
        /// Use zkemkeeper SDK Devices
        /// </summary>
        public bool Zkemkeeper
        {
            get { return _zkemkeeper; }
            set { _zkemkeeper = value; }
        }

        /// <summary>
        /// Use zkemkeeperbz900 SDK Devices
        /// </summary>
        public bool Zkemkeeperbz900
        {
            get { return _zkemkeeperbz900; }
            set { _zkemkeeperbz900 = value; }
        }

        public bool FaceHanvon
        {
            get { return _faceHanvon; }
            set { _faceHanvon = value; }
        }

        public Riss.Devices.Device Zd2911DeviceObject
        {
            get { return _zd2911DeviceObject; }
            set { _zd2911DeviceObject = value; }
        }

        public Riss.Devices.DeviceConnection Zd2911DeviceConnectionObject
        {
            get { return _zd2911DeviceConnectionObject; }
            set { _zd2911DeviceConnectionObject = value; }
        }

        public IntPtr InBioPtrObject
        {
            get { return _inBioPtrObject; }
            set { _inBioPtrObject = value; }
        }

        public bool Zd2911
        {
            get { return _zd2911; }
            set { _zd2911 = value; }
        }
        
        public bool NU1100
        {
            get { return _nu1100; }
            set { _nu1100 = value; }
        }

        public bool InBio
        {
            get
            {
                return _inBio;
            }
            set
            {
                _inBio = value;
            }
        }

        
        /// <summary>
        /// TcpClient object. If the user wants to change the class comfiguration directly, he can do it here if he knows what he's doing.
        /// </summary>        
        public TcpClient TCPLClient
        {
            get
            {
                return client;
            }
            set
            {
                // The assigned client gets a 255-byte send buffer and supplies the stream.
                // GetStream fails on an unconnected client and is rethrown as
                // DeviceConnectionException, after client has already been replaced.
                client = value;
                client.SendBufferSize = 255;
                
                try
                {
                    stream = client.GetStream();
                }
                catch (Exception e)
                {
                    throw new DeviceConnectionException(e.Message);
                }

            }
        }

        /// <summary>
        /// The object's operation type
        /// </summary>
        public OperationType OperationType { get; set; }

        #endregion

        public bool FaceAccess {
            get { return _faceFaceAccess; }
            set { _faceFaceAccess = value; }
        }

        public string EncryptionKeyComm
        {
            get { return _encryptionKeyComm; }
            set { _encryptionKeyComm = value; }
        }

        public FaceAccessDevice FaceAccessDevice {
            get { return _faceFaceAccessDevice; }
            set { _faceFaceAccessDevice = value; }
        }

    }
}
