using System;
using System.Text;
using org.pelravio.dmplight.watchComm.api;

namespace org.pelravio.dmplight.watchComm.impl.printpoint
{
    /// <summary>
    /// One fingerprint record of the watch: PIS (6 bytes BCD), the two fingers and the sensor (one
    /// byte each), then the template text (each finger's size prefix and hex template) to the end.
    /// </summary>
    public class PrintPointFingerPrintMessage
    {
        private String _pis;
        private EFingerPrintType _fingerprintTypeOne;
        private EFingerPrintType _fingerprintTypeTwo;
        private String _fingerPrint;

        internal PrintPointFingerPrintMessage(Byte[] data)
        {
            _pis = Util.FromBCD(data, 0, 6);
            _fingerprintTypeOne = (EFingerPrintType)data[6];
            _fingerprintTypeTwo = (EFingerPrintType)data[7];
            _fingerPrint = Encoding.ASCII.GetString(data, 9, data.Length - 9);
        }

        public String PIS
        {
            get { return _pis; }
        }

        public EFingerPrintType FingerprintTypeOne
        {
            get { return _fingerprintTypeOne; }
        }

        public EFingerPrintType FingerprintTypeTwo
        {
            get { return _fingerprintTypeTwo; }
        }

        public String FingerPrint
        {
            get { return _fingerPrint; }
        }
    }
}
