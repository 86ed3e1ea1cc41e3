using System;

namespace org.pelravio.dmplight.watchComm.api
{
    /// <summary>
    /// Real opens the link on Open; Offline leaves it closed. Real is the default value.
    /// </summary>
    public enum OperationType
    {
        Real,
        Offline
    }
}
