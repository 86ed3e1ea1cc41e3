using System;
using System.Collections.Generic;

namespace org.pelravio.dmplight.watchComm.business
{
    /// <summary>
    /// An employee as the watch keeps it: PIS (12 digits), name (52 characters), password (6 digits)
    /// and the credentials that name this PIS.
    /// </summary>
    public class PrintPointEmployee
    {
        private String _pis;
        private String _name;
        private String _password;
        private List<PrintPointCredential> _credentials = new List<PrintPointCredential>();

        public String Pis
        {
            get { return _pis; }
            set { _pis = value; }
        }

        public String Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public String Password
        {
            get { return _password; }
            set { _password = value; }
        }

        public List<PrintPointCredential> Credentials
        {
            get { return _credentials; }
        }
    }
}
