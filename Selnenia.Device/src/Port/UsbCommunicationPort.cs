/*
 * Adapts the blocking Read and Write of UsbStream to the asynchronous begin/end pattern by binding
 * them to delegates and running them through BeginInvoke. connect performs the stream's handshake
 * before data transfers. Close disposes the stream once and nulls it, so further Close or Dispose
 * calls do nothing.
 */
using System;

namespace Selnenia.Device.Port
{
    // 实现 ICommunicationPort 接口的类，用于使用 USB 虚拟串口
    public class UsbCommunicationPort : ICommunicationPort, IDisposable
    {
        char drive_;
        UsbStream comm_;

        /// <summary>
        /// The signature matches UsbStream.Read and Write, so both bind to this delegate type.
        /// </summary>
        private delegate int IoMethod(byte[] buffer, int offset, int count);
        private IoMethod read_;
        private IoMethod write_;

        public UsbCommunicationPort(char drive)
        {
            drive_ = drive;
            comm_ = new UsbStream(drive);

            read_ = comm_.Read;
            write_ = comm_.Write;
        }

        // 连接端口
        public void connect()
        {
            comm_.connect();
        }

        // 异步接收和发送接口
        public IAsyncResult BeginReceive(byte[] buffer, int offset, int count, AsyncCallback callback, object context)
        {
            return read_.BeginInvoke(buffer, offset, count, callback, context);
        }
        public int EndReceive(IAsyncResult ar)
        {
            // EndInvoke blocks until the read finishes and returns its byte count, which may be
            // below the requested count.
            return read_.EndInvoke(ar);
        }

        public IAsyncResult BeginSend(byte[] buffer, int offset, int count, AsyncCallback callback, object context)
        {
            return write_.BeginInvoke(buffer, offset, count, callback, context);
        }
        public int EndSend(IAsyncResult ar)
        {
            return write_.EndInvoke(ar);
        }

        // 用于识别虚拟通讯端口
        public string RemoteEndPoint
        {
            // Drive 'E' yields "E:".
            get { return String.Format("{0}:", drive_); }
        }

        // 为了兼容其它类型的端口
        public int RecommendedMtu
        {
            // This is 32768, the stream's payload limit per packet.
            get { return UsbStream.MaxPacketLen; }
        }

        public void Close()
        {
            if (comm_ != null)
            {
                comm_.Dispose();
                comm_ = null;
            }
        }

        public void Dispose()
        {
            Close();
        }
    }
}
