using System;

namespace org.pelravio.dmplight.watchComm.impl
{
    /// <summary>
    /// Which fingerprints WatchComm.InquiryFingerPrint asks for: all, or those not yet confirmed as received.
    /// </summary>
    public enum InquiryFingerPrintType
    {
        ALL = 0,
        NOT_CONFIRMED = 1
    }
}
