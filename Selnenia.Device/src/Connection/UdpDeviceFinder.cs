/*
 * Discovers devices of one type by broadcasting a discover packet over UDP every DetectInterval
 * and listening on the same socket for advertise packets. The constructor builds the packet once
 * and binds the socket; start then runs the timer and the receive loop side by side.
 * found_devices_ maps each responding address to the TickCount of its last advertise packet and is
 * shared under monitor_. parse_packet adds or refreshes entries and raises on_find for new ones.
 * on_timer drops entries that have been silent longer than Expiry and raises on_expire for them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.IO;

namespace Selnenia.Device.Connection
{
    /// <summary>
    /// UDP 브로드캐스트로 디바이스를 탐색하는 기능
    /// </summary>
    public class UdpDeviceFinder : IDisposable
    {
        /// <summary>
        /// 디바이스를 찾았을 때 호출되는 델리게이트.
        /// </summary>
        /// <param name="address">디바이스의 IP 값</param>
        public delegate void OnFindHandler(System.Net.IPAddress address);
        /// <summary>
        /// 디바이스를 찾았을 때 발생하는 이벤트.
        /// </summary>
        public event OnFindHandler on_find;
        /// <summary>
        /// 디바이스 만료에 대한 메소드를 델리게이트하는 함수.<br/>
        /// 만료 탐색시 Expiry 시간이 사용됨.
        /// </summary>
        /// <param name="address">디바이스의 IP 값</param>
        public delegate void OnExpireHandler(System.Net.IPAddress address);
        /// <summary>
        /// 디바이스가 만료되었을 때 발생하는 이벤트.
        /// </summary>
        public event OnExpireHandler on_expire;

        /// <summary>
        /// 찾을 디바이스 타입으로 생성하는 함수.
        /// </summary>
        /// <param name="device_type">생성자에서 전달받은 문자열 값</param>
        public UdpDeviceFinder(String device_type)
        {
            this.device_type_ = device_type;

            using (MemoryStream packet = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(packet))
                {
                    writer.Write(DiscoverMagic1);
                    writer.Write(DiscoverMagic2);
                    writer.Write(Type_Discover);
                    // The device type is written as UTF-8 bytes with no length prefix; the zero
                    // byte that follows ends it, matching the scan in parse_packet.
                    var dt = Encoding.UTF8.GetBytes(device_type_);
                    writer.Write(dt, 0, dt.Length);
                    writer.Write((byte)0);
                    writer.Flush();

                    this.discover_packet_ = packet.ToArray();
                }
            }

            // initialize socket
            this.socket_ = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            this.socket_.EnableBroadcast = true;
            // Port 0 lets the system pick a local port; advertise packets are received through
            // this same socket on whatever port that is.
            this.socket_.Bind(new IPEndPoint(IPAddress.Any, 0));
        }

        /// <summary>
        /// 주기적인 탐색 패킷 전송과 응답 수신을 시작한다.
        /// </summary>
        public void start()
        {
            this.timer_ = new Timer(this.on_timer);
            // Due time 0 sends the first discover packet at once, then one every 2000 ms.
            this.timer_.Change(0, DetectInterval);
            this.begin_receive();
        }

        /// <summary>
        /// 자원 해제 함수.
        /// </summary>
        public void Dispose()
        {
            if (this.timer_ != null)
                this.timer_.Dispose();

            // Closing releases the port; a later on_timer or on_receive then fails on the closed or
            // cleared socket, and their catch blocks swallow the exception.
            if (this.socket_ != null)
            {
                this.socket_.Close();
                this.socket_ = null;
            }
        }

        #region -- Timer --
        private void on_timer(object state)
        {
            try
            {
                // A send failure (the network is down) still lets the expiry pass run this tick.
                try { this.socket_.SendTo(this.discover_packet_, new IPEndPoint(IPAddress.Broadcast, UdpPort)); }
                catch (SocketException) {}

                List<IPAddress> deleted_items;
                OnExpireHandler expire_handler;

                lock (this.monitor_)
                {
                    // Enumberate expired devices
                    deleted_items = new List<IPAddress>();
                    foreach(var kv in this.found_devices_)
                    {
                        // With a 10000 ms expiry, a device last heard at tick 5000 is dropped once
                        // the count passes 15000, about five missed discover intervals. In the
                        // default unchecked context, Int32 subtraction wraps, so the difference
                        // stays correct across a TickCount rollover.
                        if (Environment.TickCount - kv.Value > Expiry)
                            deleted_items.Add(kv.Key);
                    }

                    // Notify expiration
                    expire_handler = this.on_expire;
                    // Removal runs after the enumeration because removing inside the foreach over
                    // found_devices_ would break it. Handlers run while monitor_ is held, and if
                    // one throws, the remaining addresses stay listed until the next tick.
                    foreach(var item in deleted_items)
                    {
                        this.found_devices_.Remove(item);

                        if (expire_handler != null)
                            expire_handler(item);
                    }
                }
            }
            catch
            {}
        }
        #endregion
        #region -- Receive --
        private void begin_receive()
        {
            // A fresh Any endpoint is passed each time so that EndReceiveFrom can fill in the
            // sender.
            this.remote_endpoint_ = new IPEndPoint(IPAddress.Any, 0);
            this.socket_.BeginReceiveFrom(this.receive_buffer_, 0, this.receive_buffer_.Length, SocketFlags.None, ref this.remote_endpoint_, on_receive, null);
        }

        private void on_receive(IAsyncResult ar)
        {
            try
            {
                // A failed datagram is dropped and receiving goes on; a cleared or closed socket
                // ends the loop, because begin_receive then fails too.
                int len = this.socket_.EndReceiveFrom(ar, ref this.remote_endpoint_);
                this.parse_packet(len);
            }
            catch {}
            try { this.begin_receive(); }
            catch {}
        }

        private void parse_packet(int len)
        {
            try
            {
                // Only the len bytes actually received are examined; a datagram shorter than
                // twelve bytes throws on ReadUInt32 and is ignored by the catch.
                using (var stream = new MemoryStream(this.receive_buffer_, 0, len, false))
                {
                    using (var reader = new BinaryReader(stream))
                    {
                        // MAGIC1, MAGIC2, TYPE[Advertise]
                        if (reader.ReadUInt32() != DiscoverMagic1
                            || reader.ReadUInt32() != DiscoverMagic2
                            || reader.ReadUInt32() != Type_Advertise)
                            return;

                        // device type
                        int start = (int)stream.Position;
                        int end = start;

                        // Scans for the terminating zero; if none appears before len, the rest of
                        // the datagram is taken as the device type.
                        while (end != len && this.receive_buffer_[end] != 0)
                            ++end;

                        var t = Encoding.UTF8.GetString(this.receive_buffer_, start, end - start);

                        // Ordinal comparison, so any difference in case or trailing characters
                        // makes the packet ignored.
                        if (this.device_type_ != t)
                            return;

                        IPAddress address;
                        int tick;                       

                        lock (monitor_)
                        {
                            // Devices are keyed by the sender's IP alone, so two advertisers
                            // behind the same address count as one.
                            address = (this.remote_endpoint_ as IPEndPoint).Address;

                            if (this.found_devices_.TryGetValue(address, out tick))
                            { // update ip list
                                // A known device only refreshes its time and raises no event.
                                this.found_devices_[address] = Environment.TickCount;
                            }
                            else
                            { // add new ip
                                // on_find runs under monitor_ on the receive callback thread, so a
                                // slow handler delays both receiving and the expiry pass.
                                this.found_devices_.Add(address, Environment.TickCount);

                                var handler = this.on_find;
                                if (handler != null)
                                    handler(address);
                            }
                        }
                    }
                }
            }
            catch {}
        }
        #endregion

        byte[] receive_buffer_ = new Byte[MaxPacketSize];
        object monitor_ = new object();
        Dictionary<IPAddress, int> found_devices_ = new Dictionary<IPAddress, int>();

        private const int UdpPort = 20517;
        private const int MaxPacketSize = 256;

        //
        // Packet Format
        //
        //   [00:04] MAGIC[0] (0xbb83128e)
        //   [04:08] MAGIC[1] (0xbb274443)
        //   [08:12] Packet Type
        //   [12:..] Device Type ( Zero Terminated Ascii String )
        // 

        private const uint DiscoverMagic1 = 0xbb83128e;
        private const uint DiscoverMagic2 = 0xbb274443;
        private const uint Type_Discover = 0;
        private const uint Type_Advertise = 1;

        private const int DetectInterval = 2000;    // in ms
        private const int Expiry = 10000;           // in ms

        private Timer timer_;
        private String device_type_;
        private byte[] discover_packet_;
        private EndPoint remote_endpoint_;
        private Socket socket_;        
    }
}
