using System;

namespace org.pelravio.dmplight.watchComm.impl.printpoint
{
    /// <summary>
    /// The finger of a template, 0 to 9, sent as one byte.
    /// </summary>
    public enum EFingerPrintType
    {
    }
}
