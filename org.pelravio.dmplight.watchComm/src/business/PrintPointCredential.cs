using System;

namespace org.pelravio.dmplight.watchComm.business
{
    /// <summary>
    /// A badge number (20 digits) that identifies an employee at the watch.
    /// </summary>
    public class PrintPointCredential
    {
        private String _credential;

        public String Credential
        {
            get { return _credential; }
            set { _credential = value; }
        }
    }
}
