using System;

namespace org.pelravio.dmplight.watchComm.api
{
    /// <summary>
    /// Thrown when the link to the watch cannot be opened or breaks.
    /// </summary>
    public class DeviceConnectionException : Exception
    {
        public DeviceConnectionException(string message)
            : base(message)
        {
        }
    }
}
