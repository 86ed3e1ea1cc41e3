using System;

namespace org.pelravio.dmplight.watchComm.api
{
    /// <summary>
    /// Direction of a frame reported by WatchComm's MonitoringSendReceiveMessageEvent.
    /// </summary>
    public enum MonitoringSendReceiveType
    {
        SEND,
        RECEIVE
    }
}
