using System;

namespace org.pelravio.dmplight.watchComm.impl
{
    /// <summary>
    /// A setting sent with WatchComm.AddParcialConfiguration; the value is its type byte on the wire.
    /// </summary>
    public enum ParcialConfigurationType
    {
        DST = 1,
        AUTO_ADVANCE_LINE = 2,
        AUTO_CUT = 3
    }
}
