using System;
using Selnenia.Device.Connection;

namespace Selnenia.Device.Connection
{
    /// <summary>
    /// Codes from 0 down to -10 are general ones; the device-specific codes count down from
    /// -1073741825 (0xBFFFFFFF).
    /// </summary>
    public class DeviceException : Exception
    {
        private int error_;

        public static readonly int Ok = 0;
        public static readonly int UnknownError = -1;
        public static readonly int InvalidParameter = -2;
        public static readonly int OutOfResource = -3;
        public static readonly int SharingViolation = -4;
        public static readonly int Canceled = -5;
        public static readonly int InvalidOperation = -6;
        public static readonly int OutOfMemory = -7;
        public static readonly int TimeOut = -8;
        public static readonly int DeviceReset = -9;
        public static readonly int IoFailure = -10;

        public static readonly int InvalidCommand = -1073741825;
        public static readonly int CommandRejected = -1073741826;
        public static readonly int InvalidJobId = -1073741827;
        public static readonly int BadFlash = -1073741828;
        public static readonly int LoginFailure = -1073741829;
        public static readonly int FirmwareIncompatible = -1073741830;
        public static readonly int CommunicationError = -1073741831;
        public static readonly int DatabaseCorrupt = -1073741832;
        public static readonly int DbTransactionAlreadyStarted = -1073741833;
        public static readonly int DbTransactionNotStarted = -1073741834;
        public static readonly int DbTransactionFailed = -1073741835;
        public static readonly int DbTransactionTimedOut = -1073741836;
        public static readonly int DbTransactionRolledBack = -1073741837;
        public static readonly int DbVersionConflict = -1073741838;
        public static readonly int DbRowNotExists = -1073741839;
        public static readonly int DbCapacityLimitExceeded = -1073741840;
        public static readonly int ResourceCorrupt = -1073741841;

        public DeviceException(int error)
            : base(string.Format("Device reported an error : {0}", error))
        {
            error_ = error;
        }

        public int error
        {
            get
            {
                return error_;
            }
        }

        /// <summary>
        /// Always returns an exception rather than throwing. A non-error message, or an unreadable
        /// code, becomes UnknownError.
        /// </summary>
        public static DeviceException from_message(MessageParser message)
        {
            try
            {
                if (message.type == Common.MessageType.ErrorResponse)
                {
                    return new DeviceException(message.reader.ReadInt32());
                }
            }
            catch
            {
            }
            return new DeviceException(UnknownError);
        }
    }
}
