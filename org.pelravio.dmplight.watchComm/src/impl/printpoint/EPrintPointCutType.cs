using System;

namespace org.pelravio.dmplight.watchComm.impl.printpoint
{
    /// <summary>
    /// Whether the printer cuts the paper after a receipt.
    /// </summary>
    public enum EPrintPointCutType
    {
        ON = 1
    }
}
