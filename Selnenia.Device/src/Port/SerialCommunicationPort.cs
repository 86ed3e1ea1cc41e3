/*
 * Carries byte data over a serial port in a framed form. The byte values Reset, Connect and Escape
 * are reserved on the wire: send replaces each one in the data with Escape plus a substitute byte,
 * and receive restores it. The constructor opens the port and wraps its stream in separate read
 * and write buffers. connect performs a one-byte handshake before data flows. The Begin/End
 * methods run receive and send on delegate threads. After receive meets a control byte, the end of
 * the stream or an unknown escape, every later receive returns 0.
 */
using System;
using System.IO;
using System.IO.Ports;

namespace Selnenia.Device.Port
{
    public class SerialCommunicationPort : ICommunicationPort, IDisposable
    {
        /// <summary>
        /// Reset and Connect are control bytes that never appear raw inside data, so receive treats
        /// either one as the end of the data flow.
        /// </summary>
        private const int Reset = 0xc0;
        private const int Connect = 0xc1;

        /// <summary>
        /// Escape introduces a substitute byte: data byte 0xc0 goes out as 0xdb 0xdc, and 0xdb
        /// itself goes out as 0xdb 0xdd.
        /// </summary>
        private const int Escape = 0xdb;
        private const int EscapeOfReset = 0xdc;
        private const int EscapeOfEscape = 0xdd;
        private const int EscapeOfConnect = 0xde;

        /// <summary>
        /// In milliseconds; used both as the port's write timeout and as the handshake deadline in
        /// connect.
        /// </summary>
        private const int ConnectTimeout = 15 * 1000;

        /// <summary>
        /// These delegates wrap receive and send so that BeginInvoke/EndInvoke can provide the
        /// asynchronous interface methods.
        /// </summary>
        private delegate int SynchronousReceive(byte[] buffer, int offset, int count);
        private delegate int SynchronousSend(byte[] buffer, int offset, int count);

        private SerialPort port_;
        private BufferedStream read_buffer_;
        private BufferedStream write_buffer_;
        /// <summary>
        /// Set once and never cleared, so a halted port never yields data again.
        /// </summary>
        private bool receive_halted_;
        private SynchronousReceive receive_delegate;
        private SynchronousSend send_delegate;

        public SerialCommunicationPort(string name, int baudrate)
        {
            // If any step throws, success stays false, so finally disposes the half-opened port
            // and the exception still propagates.
            bool success = false;
            try
            {
                port_ = new SerialPort(name);
                port_.BaudRate = baudrate;
                port_.WriteTimeout = ConnectTimeout;
                port_.Open();
                // Separate buffers over the same base stream keep read-ahead data apart from
                // pending writes.
                read_buffer_ = new BufferedStream(port_.BaseStream);
                write_buffer_ = new BufferedStream(port_.BaseStream);
                receive_halted_ = false;
                receive_delegate = new SynchronousReceive(receive);
                send_delegate = new SynchronousSend(send);
                success = true;
            }
            finally
            {
                if (!success && port_ != null)
                {
                    port_.Dispose();
                }
            }
        }

        public SerialCommunicationPort(string name)
            : this(name, 115200)
        {
        }

        private void write_byte(byte b)
        {
            write_buffer_.WriteByte(b);
        }

        private int read_byte()
        {
            return read_buffer_.ReadByte();
        }

        /// <summary>
        /// Sends one raw Connect byte, flushed so it leaves at once, then discards incoming bytes
        /// until the device answers with Connect.
        /// </summary>
        public void connect()
        {
            port_.ReadTimeout = ConnectTimeout;
            try
            {
                write_byte(Connect);
                write_buffer_.Flush();

                int start_time = Environment.TickCount;
                for (; ; )
                {
                    int b = read_byte();
                    if (b == -1)
                    {
                        throw new IOException("Connection terminated unexpectedly");
                    }
                    if (b == Connect)
                    {
                        break;
                    }

                    // Elapsed time is checked only after a non-Connect byte arrives; subtracting
                    // TickCount values stays correct across its wraparound.
                    if (Environment.TickCount - start_time >= ConnectTimeout)
                    {
                        throw new IOException("Failed to connect to device");
                    }
                }
            }
            finally
            {
                // Restores blocking reads so that receive waits indefinitely for data after the
                // handshake.
                port_.ReadTimeout = SerialPort.InfiniteTimeout;
            }
        }

        /// <summary>
        /// Decodes up to count data bytes into buffer from offset. It returns count, or the number
        /// decoded so far if the stream ends, a control byte arrives or an escape is unknown. For
        /// example, wire bytes 0x41 0xdb 0xdc 0xc0 with count 4 store 0x41 and 0xc0, then stop on
        /// the raw 0xc0 and return 2.
        /// </summary>
        private int receive(byte[] buffer, int offset, int count)
        {
            if (receive_halted_)
            {
                return 0;
            }

            for (int i = 0; i < count; ++i)
            {
                int b = read_byte();
                if (b == -1)
                {
                    receive_halted_ = true;
                    return i;
                }

                if (b == Reset || b == Connect)
                {
                    receive_halted_ = true;
                    return i;
                }

                if (b == Escape)
                {
                    b = read_byte();
                    if (b == -1)
                    {
                        receive_halted_ = true;
                        return i;
                    }

                    if (b == EscapeOfEscape)
                    {
                        buffer[offset + i] = Escape;
                    }
                    else if (b == EscapeOfReset)
                    {
                        buffer[offset + i] = Reset;
                    }
                    else if (b == EscapeOfConnect)
                    {
                        buffer[offset + i] = Connect;
                    }
                    else
                    {
                        // Any byte after Escape other than the three substitutes is invalid
                        // framing and halts reception.
                        receive_halted_ = true;
                        return i;
                    }
                }
                else
                {
                    buffer[offset + i] = (byte)b;
                }
            }

            return count;
        }

        /// <summary>
        /// Escapes each reserved byte into two wire bytes and flushes once at the end. The return
        /// value counts input bytes, not wire bytes: three input bytes that include one 0xc1 write
        /// four bytes but return 3.
        /// </summary>
        private int send(byte[] buffer, int offset, int count)
        {
            for (int i = 0; i < count; ++i)
            {
                byte b = buffer[offset + i];
                if (b == Reset)
                {
                    write_byte(Escape);
                    write_byte(EscapeOfReset);
                }
                else if (b == Connect)
                {
                    write_byte(Escape);
                    write_byte(EscapeOfConnect);
                }
                else if (b == Escape)
                {
                    write_byte(Escape);
                    write_byte(EscapeOfEscape);
                }
                else
                {
                    write_byte(b);
                }
            }

            write_buffer_.Flush();
            return count;
        }

        #region Members of ICommunicationPort

        /// <summary>
        /// Runs receive on a thread-pool thread; the caller gets the byte count from EndReceive
        /// with the returned IAsyncResult.
        /// </summary>
        public IAsyncResult BeginReceive(byte[] buffer, int offset, int count, AsyncCallback callback, object context)
        {
            return receive_delegate.BeginInvoke(buffer, offset, count, callback, context);
        }

        public int EndReceive(IAsyncResult ar)
        {
            return receive_delegate.EndInvoke(ar);
        }

        public IAsyncResult BeginSend(byte[] buffer, int offset, int count, AsyncCallback callback, object context)
        {
            return send_delegate.BeginInvoke(buffer, offset, count, callback, context);
        }

        public int EndSend(IAsyncResult ar)
        {
            return send_delegate.EndInvoke(ar);
        }

        public string RemoteEndPoint
        {
            get { return port_.PortName; }
        }

        public int RecommendedMtu
        {
            get { return 1024; }
        }

        public void Close()
        {
            port_.Close();
        }

        public void Dispose()
        {
            port_.Dispose();
        }

        #endregion
    }
}
