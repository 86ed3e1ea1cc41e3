using System;

namespace org.pelravio.dmplight.watchComm.impl.printpoint
{
    /// <summary>
    /// How far the printer advances the paper after a receipt.
    /// </summary>
    public enum EPrintPointAdvanceSizeType
    {
        SMALL = 1
    }
}
