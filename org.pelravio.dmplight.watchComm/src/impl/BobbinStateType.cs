using System;

namespace org.pelravio.dmplight.watchComm.impl
{
    /// <summary>
    /// State of the paper roll, as the watch's status reports it.
    /// </summary>
    public enum BobbinStateType
    {
        NOT_INSTALLED = 0,
        INSTALLED = 1,
        INSTALLED_WITH_COUNTER = 2,
        FEW = 3
    }
}
