using System;
using System.IO;

namespace Selnenia.Device.Port
{
    // 用于挂载在 USB 虚拟串口上的一个类 Stream 接口。
    //
    // 实现方法为接数据时，构造一个大的包，以单个格式扫描加快解包的速度；发送数据时，使用合理的
    // 算法，减少包数量，从而提升性能。
    // 
    // 测试发现 Win7 上一次发送数据的上限为 896 Bytes，WinXP SP3 上为 28546 Bytes。
    // 而无论在任何系统上，发送大的包，都不会出现作为包开头的 4 字节标记丢失的问题。
    
    // 数据包格式（均为小端模式）：
    // 
    // "QQQQ"（大写，连续 4 字节）
    // 
    // Host -> Device：请求连接。
    //   无其它数据。
    //   用于防止同时开启多个上位机程序时，产生数据错乱，同时将不能全速响应的虚拟串口设备，也过滤掉。
    // 
    // Device -> Host：响应连接请求。
    //   无其它数据。
    // 
    // Host -> Device 或 Device -> Host：数据。
    //   这里使用一个简化的数据包格式，下层数据包可包含于上层数据包中。否则将大数据包
    //   切成小比特流段，不但要大量多向量化 IO 请求，还浪费最多 12 字节。
    //   
    //   "\xA5\xA5\xA5\xA5"（连续 4 字节）
    //   Data（包中其余字节）
    // 
    internal class UsbStream : IDisposable
    {
        // 用于限制最大包长度
        public const int MaxPacketLen = 32768;

        // 包标记
        private const uint MagicConnect = 0x51515151; // "QQQQ"
        /// <summary>
        /// Both tags are four equal bytes, so their on-wire order does not depend on the shift
        /// order used to pack or unpack them.
        /// </summary>
        private const uint MagicData = 0xA5A5A5A5;    // "\xA5\xA5\xA5\xA5"

        private UsbCommunicator comm_;

        // 接收自线程相关变量
        private bool in_packet_valid_;          // true if the current packet is valid
        /// <summary>
        /// Four extra bytes hold the tag, so one packet carries up to MaxPacketLen bytes of payload
        /// (32768 + 4 = 32772 bytes).
        /// </summary>
        private byte[] in_buf_ = new byte[MaxPacketLen + 4]; // input buffer
        private uint in_packet_magic_;          // buf的4个字节
        private int in_packet_read_pos_;        // read position
        private int in_packet_len_;             // packet length (include packet header)

        // 发送自线程相关变量
        private byte[] out_buf_ = new byte[MaxPacketLen + 4]; // output buffer
        /// <summary>
        /// Starts at 4 because bytes 0 to 3 are kept for the tag, which Flush writes in; a value of
        /// 4 means nothing is queued.
        /// </summary>
        private int out_packet_len_ = 4;        // packet length to be written (include packet header)

        // 构造函数
        public UsbStream(char drive)
        {
            comm_ = new UsbCommunicator(drive);
        }

        // 由 IDisposable 接口提供的函数，先断开连接，再关闭驱动程序
        public void Dispose()
        {
            // 进程结束时，不会调用 Close 函数，有几率造成串口关闭失败的问题，所以时间就尽量短
            comm_.Connected = false;
            comm_.Dispose();
        }

        // 内部函数，非线程安全
        private bool receive_packet()
        {
            // A single Read is taken as one whole packet: the tag is expected at offset 0 of every
            // block returned.
            int recv_length = comm_.Read(in_buf_, 0, in_buf_.Length);
            // A block shorter than the tag cannot be classified; false here also covers a timeout
            // or a closed link.
            if (recv_length < 4)
                return false;

            in_packet_valid_ = true;
            in_packet_len_ = recv_length;
            in_packet_read_pos_ = 4;
            // Little-endian assembly of the first four bytes, matching the byte order Flush and
            // connect write.
            in_packet_magic_ = (uint)in_buf_[0] | ((uint)in_buf_[1] << 8) | ((uint)in_buf_[2] << 16) | ((uint)in_buf_[3] << 24);

            return true;
        }

        /******************************************************************************************
        * 接口实现
        ******************************************************************************************/

        // 类似于 Stream 的接口，除不支持异步 IO 外，一次读取数据小于 count 不算错误。
        // 只要连接断开，立刻返回读取到的数据长度，不作错误处理。
        public int Read(byte[] buffer, int offset, int count)
        {
            // recv_len tracks the write position in the caller's buffer, so the count returned is
            // recv_len minus offset.
            int recv_len = offset;

            while (count != 0)
            {
                // A fully consumed packet is dropped here, so the next pass fetches a new one
                // instead of copying zero bytes forever.
                if (in_packet_valid_ && (in_packet_len_ == in_packet_read_pos_))
                    in_packet_valid_ = false;

                // When no packet arrives, whatever has been copied so far is returned, possibly 0.
                if (!in_packet_valid_ && !receive_packet())
                    break;

                // 非数据包时停止读取
                if (in_packet_magic_ != MagicData)
                    break;

                // 将缓存中内容都输出
                int data_len = Math.Min(in_packet_len_ - in_packet_read_pos_, count);

                // Only the payload after the tag is copied, because in_packet_read_pos_ starts at
                // 4.
                Array.Copy(in_buf_, in_packet_read_pos_, buffer, recv_len, data_len);
                recv_len += data_len;
                count -= data_len;
                in_packet_read_pos_ += data_len;
            }

            return recv_len - offset;
        }

        // Stream.Write 的实现
        public int Write(byte[] buffer, int offset, int count)
        {
            if (buffer == null) throw new ArgumentNullException("buffer");
            if (offset < 0) throw new ArgumentOutOfRangeException("offset", "Offset cannot be negative.");
            if (count < 0) throw new ArgumentOutOfRangeException("count", "Count cannot be negative.");
            if (offset + count > buffer.Length) throw new ArgumentException("The sum of offset and count is larger than the buffer length.");
            int start = offset;

            while (count != 0)
            {
                // Full buffer: send it before copying more, so one call can span several packets
                // of up to 32772 bytes each.
                if (out_packet_len_ == out_buf_.Length)
                    Flush();

                // Example: 40000 bytes go out as packets of 32768 and 7232 payload bytes.
                int data_len = Math.Min(out_buf_.Length - out_packet_len_, count);
                Array.Copy(buffer, offset, out_buf_, out_packet_len_, data_len);

                offset += data_len;
                count -= data_len;
                out_packet_len_ += data_len;
            }

            // Any remainder is always sent before returning, so data never waits in out_buf_
            // across calls.
            Flush();

            // offset has been advanced past the written data, so offset - start is the count written.
            return offset - start;
        }

        // 发送数据，可不调用 Flush 驱动程序也会立即发送；但调用 Flush 时，如果缓冲区没有数据，
        // 驱动程序会刻意睡眠 1～16ms，可能是配合 Linux 端的优化……
        public void Flush()
        {
            // With only the reserved header present there is nothing to send, and no empty packet
            // is written.
            if (out_packet_len_ != 4)
            {
                out_buf_[0] = unchecked((byte)(MagicData >> 0));
                out_buf_[1] = unchecked((byte)(MagicData >> 8));
                out_buf_[2] = unchecked((byte)(MagicData >> 16));
                out_buf_[3] = (byte)(MagicData >> 24);

                // A short write of a packet is treated as failure, because the receiver parses a
                // whole block as one packet.
                if (out_packet_len_ != comm_.Write(out_buf_, 0, out_packet_len_))
                    throw new IOException();

                // Reset only after a full send; if the write throws, the queued bytes stay in the
                // buffer.
                out_packet_len_ = 4;
            }
        }

        // 清空收发缓冲状态
        public void clear()
        {
            // Any partly read packet and any unsent output are dropped.
            in_packet_valid_ = false;
            out_packet_len_ = 4;
        }

        // 连接端口
        public void connect()
        {
            comm_.Connected = true;

            // Read timeout used only during the handshake; it is set back to 0 once the handshake
            // completes.
            comm_.ReceiveTimeout = 5000;

            // Write Connect Command
            out_buf_[0] = unchecked((byte)(MagicConnect >> 0));
            out_buf_[1] = unchecked((byte)(MagicConnect >> 8));
            out_buf_[2] = unchecked((byte)(MagicConnect >> 16));
            out_buf_[3] = (byte)(MagicConnect >> 24);
            if (4 != comm_.Write(out_buf_, 0, 4))
                throw new IOException();

            // 等着查收回音……
            int deadline = Environment.TickCount + 10000;
            while (true)
            {
                // 接收失败（含超时）即视为连接失败
                if (!receive_packet())
                    throw new IOException();

                // Only a bare 4-byte connect tag counts as the reply; data packets that arrive
                // earlier are skipped.
                if (this.in_packet_magic_ == MagicConnect && this.in_packet_len_ == 4)
                    break;

                // 总等待时间超过 10 秒则放弃
                int overdue = Environment.TickCount - deadline;
                // A positive difference means 10 s have passed;
                // the subtraction still works when TickCount wraps.
                if (overdue > 0)
                    throw new IOException();
            }

            // Drops the reply packet, so Read does not see it as current input.
            clear();

            comm_.ReceiveTimeout = 0;
        }
    }
}
