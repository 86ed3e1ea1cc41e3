using System;

namespace org.pelravio.dmplight.watchComm.business
{
    /// <summary>
    /// A record of the watch's MRP (the memory of punch records). A record of a type this library does
    /// not read, or whose fields do not decode, is not valid.
    /// </summary>
    public class MRPRecord
    {
        private Boolean _isValid;

        public Boolean IsValid
        {
            get { return _isValid; }
            internal set { _isValid = value; }
        }
    }
}
