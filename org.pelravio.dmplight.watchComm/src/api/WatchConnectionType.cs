using System;

namespace org.pelravio.dmplight.watchComm.api
{
    /// <summary>
    /// How the caller uses the connection: NEW_PROCESS opens one for each job and closes it after.
    /// </summary>
    public enum WatchConnectionType
    {
        NEW_PROCESS
    }
}
