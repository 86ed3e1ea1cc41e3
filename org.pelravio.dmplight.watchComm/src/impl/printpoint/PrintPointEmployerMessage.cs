using System;
using System.Text;
using org.pelravio.dmplight.watchComm.api;

namespace org.pelravio.dmplight.watchComm.impl.printpoint
{
    /// <summary>
    /// The watch's answer to the employer inquiry: CNPJ or CPF (7 bytes BCD), CEI (6 bytes BCD) and
    /// the company name (150 characters). A watch without employer answers zeros.
    /// </summary>
    public class PrintPointEmployerMessage
    {
        private String _cpfCnpj;
        private String _cei;
        private String _name;

        internal PrintPointEmployerMessage(Byte[] data)
        {
            _cpfCnpj = Util.FromBCD(data, 0, 7);
            _cei = Util.FromBCD(data, 7, 6);
            _name = Encoding.GetEncoding(28591).GetString(data, 13, 150);
        }

        /// <summary>14 digits.</summary>
        public String CPF_CNPJ
        {
            get { return _cpfCnpj; }
        }

        /// <summary>12 digits.</summary>
        public String CEI
        {
            get { return _cei; }
        }

        /// <summary>150 characters, padded with spaces.</summary>
        public String Name
        {
            get { return _name; }
        }
    }
}
