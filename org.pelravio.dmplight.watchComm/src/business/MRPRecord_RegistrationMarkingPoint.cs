using System;

namespace org.pelravio.dmplight.watchComm.business
{
    /// <summary>
    /// A punch record (type 3): NSR (9 digits), date and time of the punch, and PIS (12 digits).
    /// </summary>
    public class MRPRecord_RegistrationMarkingPoint : MRPRecord
    {
        private String _nsr;
        private DateTime _dateTimeMarkingPoint;
        private String _pis;

        public String NSR
        {
            get { return _nsr; }
            internal set { _nsr = value; }
        }

        public DateTime DateTimeMarkingPoint
        {
            get { return _dateTimeMarkingPoint; }
            internal set { _dateTimeMarkingPoint = value; }
        }

        public String Pis
        {
            get { return _pis; }
            internal set { _pis = value; }
        }
    }
}
