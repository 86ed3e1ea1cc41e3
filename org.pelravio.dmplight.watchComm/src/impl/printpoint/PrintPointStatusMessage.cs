using System;
using System.Globalization;
using System.Text;
using org.pelravio.dmplight.watchComm.api;

namespace org.pelravio.dmplight.watchComm.impl.printpoint
{
    /// <summary>
    /// The watch's answer to the status inquiry: serial (9 bytes BCD), last NSR (5 bytes BCD),
    /// firmware (10 characters), employees and fingerprint records held (3 bytes BCD each), DST start
    /// and end (4 bytes BCD ddMMyyyy each, zeros when none) and the paper roll state (1 byte).
    /// </summary>
    public class PrintPointStatusMessage
    {
        private String _serialNumber;
        private Int32 _finallyNSR;
        private String _firmwareVersion;
        private Int32 _employeesOccupation;
        private Int32 _fingerPrintOccupation;
        private DateTime _dstStart;
        private DateTime _dstEnd;
        private BobbinStateType _bobbinState;

        internal PrintPointStatusMessage(Byte[] data)
        {
            _serialNumber = Util.FromBCD(data, 0, 9).Substring(1);
            _finallyNSR = Int32.Parse(Util.FromBCD(data, 9, 5));
            _firmwareVersion = Encoding.Default.GetString(data, 14, 10).Trim();
            _employeesOccupation = Int32.Parse(Util.FromBCD(data, 24, 3));
            _fingerPrintOccupation = Int32.Parse(Util.FromBCD(data, 27, 3));
            _dstStart = ReadDate(data, 30);
            _dstEnd = ReadDate(data, 34);
            _bobbinState = (BobbinStateType)data[38];
        }

        internal static DateTime ReadDate(Byte[] data, int offset)
        {
            String digits = Util.FromBCD(data, offset, 4);
            if (digits.Equals("00000000"))
            {
                return DateTime.MinValue;
            }
            return DateTime.ParseExact(digits, "ddMMyyyy", CultureInfo.InvariantCulture);
        }

        /// <summary>Manufacturing number, 17 digits.</summary>
        public String SerialNumber
        {
            get { return _serialNumber; }
        }

        /// <summary>NSR of the last record in the MRP.</summary>
        public Int32 FinallyNSR
        {
            get { return _finallyNSR; }
        }

        public String FirmwareVersion
        {
            get { return _firmwareVersion; }
        }

        public Int32 EmployeesOccupation
        {
            get { return _employeesOccupation; }
        }

        /// <summary>Fingerprint records held, one per employee with up to two fingers.</summary>
        public Int32 FingerPrintOccupation
        {
            get { return _fingerPrintOccupation; }
        }

        /// <summary>DateTime.MinValue when no DST is set.</summary>
        public DateTime DSTStart
        {
            get { return _dstStart; }
        }

        public DateTime DSTEnd
        {
            get { return _dstEnd; }
        }

        public BobbinStateType BobbinState
        {
            get { return _bobbinState; }
        }
    }
}
