/*
 * Wraps a native USB library that opens a device by drive letter and moves bytes with one transfer
 * call in either direction. The constructor opens a handle and throws if the handle is zero, and
 * Close releases it once. Read and Write return 0 without transferring until Connected is set
 * true; that flag is shared between threads under a lock. Read repeats 5-second native reads until
 * data arrives, the connection is cleared, or ReceiveTimeout passes.
 */
using System;
using System.Runtime.InteropServices;
using Selnenia.Device.Connection;

namespace Selnenia.Device.Port
{
    class UsbCommunicator : IDisposable
    {
        [DllImport("Selnenia.Usb.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr usbcomm_open(char drive);

        [DllImport("Selnenia.Usb.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void usbcomm_close(IntPtr handle);

        [DllImport("Selnenia.Usb.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int usbcomm_transfer(IntPtr handle,
            [MarshalAs(UnmanagedType.LPArray)] byte[] buffer, int offset,
            int numBytesToTransfer, bool isRead, int timeout);

        private static readonly IntPtr InvalidHandle;
        private IntPtr handle_;
        private int send_timeout_;
        private int receive_timeout_;
        private bool connected_;
        private object monitor_ = new object();

        /// <summary>
        /// The static constructor runs before any instance is built, so DllPath.init is called
        /// before the first native call.
        /// </summary>
        static UsbCommunicator()
        {
            InvalidHandle = IntPtr.Zero;

            DllPath.init();
        }

        public UsbCommunicator(char drive)
        {
            handle_ = usbcomm_open(drive);

            if (handle_ == InvalidHandle)
            {
                throw new MessageTransportException(string.Format("Failed to open drive {0}:", drive));
            }

            // Writes time out after 5000 ms by default; a receive timeout of 0 means Read retries
            // without limit.
            send_timeout_ = 5000;
            receive_timeout_ = 0;
        }

        public void Dispose()
        {
            Close();
        }

        public bool Connected
        {
            get
            {
                lock (monitor_)
                {
                    return connected_;
                }
            }

            set
            {
                lock (monitor_)
                {
                    connected_ = value;
                }
            }
        }

        /// <summary>
        /// Resetting the handle makes repeated Close or Dispose calls skip the native close.
        /// </summary>
        public void Close()
        {
            if (handle_ != InvalidHandle)
            {
                usbcomm_close(handle_);
                handle_ = InvalidHandle;
            }
        }

        public int Read(byte[] buffer, int offset, int length)
        {
            int start_time = Environment.TickCount;

            for (; ; )
            {
                // The lock covers only the flag check, so clearing Connected ends the loop on the
                // next pass, after the current native transfer returns.
                lock (monitor_)
                {
                    if (!connected_)
                    {
                        return 0;
                    }
                }

                int ret = usbcomm_transfer(handle_, buffer, offset, length, true, 5000);
                if (ret != 0)
                {
                    return ret;
                }

                // The timeout is checked only after an empty transfer, so the real wait can exceed
                // ReceiveTimeout by up to one 5000 ms transfer.
                if (receive_timeout_ != 0 && Environment.TickCount - start_time > receive_timeout_)
                {
                    return 0;
                }
            }
        }

        public int Write(byte[] buffer, int offset, int length)
        {
            lock (monitor_)
            {
                if (!connected_)
                {
                    return 0;
                }
            }

            // A single transfer using SendTimeout; the result of the native call is returned as
            // is.
            return usbcomm_transfer(handle_, buffer, offset, length, false, send_timeout_);
        }

        public int SendTimeout
        {
            get { return send_timeout_; }
            set { send_timeout_ = value; }
        }

        public int ReceiveTimeout
        {
            get { return receive_timeout_; }
            set { receive_timeout_ = value; }
        }
    }
}
