using System;

namespace org.pelravio.dmplight.watchComm.api
{
    /// <summary>
    /// The data part of a packet.
    /// </summary>
    internal abstract class AbstractMessage
    {
        protected AbstractMessage()
        {
        }

        public abstract Byte[] GetData();

        public abstract int GetSize();
    }
}
