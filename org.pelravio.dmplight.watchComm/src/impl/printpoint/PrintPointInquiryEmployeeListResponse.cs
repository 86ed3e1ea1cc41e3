/*
 * Decodes a device reply into a list of PrintPointEmployee records when the object is built. Byte
 * 0 is skipped and byte 1 gives a BCD record count. Each record that follows is 61 bytes long: a
 * 6-byte BCD id, a 52-byte name and a 3-byte BCD password.
 */
using System;
using System.Collections.Generic;
using System.Text;
using org.pelravio.dmplight.watchComm.api;
using org.pelravio.dmplight.watchComm.business;

namespace org.pelravio.dmplight.watchComm.impl.printpoint
{
    class PrintPointInquiryEmployeeListResponse : AbstractMessage
    {
        /// <summary>
        /// The constructor fills this list once, and Employees returns the list itself, so callers
        /// can change it.
        /// </summary>
        private List<PrintPointEmployee> _employees = new List<PrintPointEmployee>();

        public List<PrintPointEmployee> Employees
        {
            get { return _employees; }
        }

        internal PrintPointInquiryEmployeeListResponse(Byte[] data)
            : base()
        {
            String pis = "";
            String name = "";
            String password = "";


            Byte[] aux;
            int qty;
            int forIndex = 0;
            // Reading starts at 1, so byte 0 is never read here.
            int index = 1;
            
            // A single BCD byte holds the count, so 0x12 gives 12 records. A count of zero leaves
            // the list empty. Data shorter than 2 + 61 × count throws IndexOutOfRangeException.
            qty = Util.BCDtoInt32(new Byte[] { data[index++] });

            for (forIndex = 0; forIndex < qty; forIndex++)
            {
                // The first byte read goes into aux[5], so the wire order is reversed before the
                // BCD conversion.
                aux = new Byte[6];
                aux[5] = data[index++];
                aux[4] = data[index++];
                aux[3] = data[index++];
                aux[2] = data[index++];
                aux[1] = data[index++];
                aux[0] = data[index++];
                // The id is zero-padded to 12 digits, so 1234 becomes "000000001234".
                pis = Util.BCDtoInt64(aux).ToString().PadLeft(12, Char.Parse("0"));

                name = String.Empty;
                // The name is read byte by byte as Latin-1, the code page it was sent in. The full 52
                // bytes are kept, so any padding remains in the name.
                for (int nIndex = 0; nIndex < 52; nIndex++)
                {
                    name += System.Text.Encoding.GetEncoding(28591).GetChars(new Byte[] { data[index++] })[0];
                }

                aux = new Byte[3];
                aux[2] = data[index++];
                aux[1] = data[index++];
                aux[0] = data[index++];
                // The password is padded to 6 digits, so 42 becomes "000042".
                password = Util.BCDtoInt64(aux).ToString().PadLeft(6, Char.Parse("0"));

                PrintPointEmployee thePrintPointEmploye = new PrintPointEmployee();
                thePrintPointEmploye.Pis = pis;
                thePrintPointEmploye.Name = name;
                thePrintPointEmploye.Password = password;
                // Records are added in the order they arrive.
                _employees.Add(thePrintPointEmploye);
            }
        }

        #region Overrides

        public override byte[] GetData()
        {
            throw new NotImplementedException();
        }

        public override int GetSize()
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
