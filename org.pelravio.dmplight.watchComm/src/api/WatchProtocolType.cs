using System;

namespace org.pelravio.dmplight.watchComm.api
{
    /// <summary>
    /// The protocol a watch speaks. INMETRO_REP logs in with the RSA key before any other frame.
    /// </summary>
    public enum WatchProtocolType
    {
        PRINTPOINT,
        PRINTPOINT_MRP,
        INMETRO_REP
    }
}
