using System;

namespace Selnenia.Device.Connection
{
    /// <summary>
    /// Base type for link and transport failures, kept separate from errors that the device itself
    /// reports.
    /// </summary>
    public class MessageTransportException : Exception
    {
        public MessageTransportException()
            : base()
        {
        }
        public MessageTransportException(string error_desc)
            : base(error_desc)
        {
        }
        public MessageTransportException(string error_desc, Exception inner)
            : base(error_desc, inner)
        {
        }
    }
}
