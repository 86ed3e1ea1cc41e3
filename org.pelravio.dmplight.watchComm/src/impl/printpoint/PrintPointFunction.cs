using System;

namespace org.pelravio.dmplight.watchComm.impl.printpoint
{
    /// <summary>
    /// The function byte of a PrintPoint packet. A request is answered with its own function and
    /// data, with OK and no data, or with INVALID and the error code, field and record numbers.
    /// </summary>
    internal enum PrintPointFunction : byte
    {
        StatusInquiry = 0x01,
        EmployerInquiry = 0x02,
        SetDateTime = 0x03,
        ParcialSettings = 0x04,
        IncludeEmployees = 0x05,
        ExcludeEmployees = 0x06,
        IncludeCredentials = 0x07,
        ClearCredentials = 0x08,
        SendMasters = 0x09,
        ClearMasters = 0x0A,
        IncludeFingerPrint = 0x0B,
        ExcludeFingerPrints = 0x0C,
        FingerPrintInquiry = 0x0D,
        FingerPrintConfirmation = 0x0E,
        EmployeeListInquiry = 0x0F,
        EmployeeListConfirmation = 0x10,
        RepositionMRPPointer = 0x11,
        MRPRecordsInquiry = 0x12,
        MRPRecordsConfirmation = 0x13,
        Login = 0x14,
        OK = 0x7E,
        Invalid = 0x7F
    }
}
