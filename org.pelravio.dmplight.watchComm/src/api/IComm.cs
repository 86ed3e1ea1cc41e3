using System;

namespace org.pelravio.dmplight.watchComm.api
{
    /// <summary>
    /// The link a watch protocol talks through.
    /// </summary>
    public interface IComm
    {
        string IPAddress { get; }
        int IPPort { get; }
        string Password { get; }
        bool Connected { get; }

        void Open();
        void Close();
        void Send(byte[] data);
        int Receive(byte[] data);
    }
}
