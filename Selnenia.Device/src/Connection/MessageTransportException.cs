using System;

namespace Selnenia.Device.Connection
{
    /// <summary>
    /// 통신 오류에 대한 오류를 처리.
    /// </summary>
    public class MessageTransportException : Exception
    {
        /// <summary>
        /// 메시지 통신 오류 발생시에 호출부.
        /// </summary>
        public MessageTransportException()
            : base()
        {
        }

        /// <summary>
        /// 오류가 발생할 시에 오류 내용을 전달함.
        /// </summary>
        /// <param name="error_desc">오류 원인을 갖는다.</param>
        public MessageTransportException(String error_desc)
            : base(error_desc)
        {
        }

        /// <summary>
        /// 오류가 발생할 시에 오류 원인 전달.
        /// </summary>
        /// <param name="error_desc">오류 원인을 갖는다.</param>
        /// <param name="inner">오류 발생부에 원인 전달.</param>
        public MessageTransportException(String error_desc, Exception inner)
            : base(error_desc, inner)
        {
        }
    }

    /// <summary>
    /// Handles the error at logon to the device through the MessageTransportException.
    /// </summary>
    public class LogonFailureExcepton : MessageTransportException
    {
        /// <summary>
        /// Inherits the exception handler class and is called when an error occurs while logging in to the device.
        /// </summary>
        public LogonFailureExcepton()
            : base("Failed to log on to server")
        {

        }
    }
}
