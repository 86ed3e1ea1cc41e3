/*
 * Static helpers for treating a minimum date as empty, parsing dates in the pt-BR culture,
 * checking e-mail shape and fixed-width zero padding.
 */
namespace alvoFen {
    using System;
    using System.Globalization;

    internal abstract class Util {
        public static bool IsNull(DateTime dt) {
            return dt.Equals(DateTime.MinValue);
        }

        public static DateTime ToDateTime(string strData, string formato="dd/MM/yyyy") {
            return DateTime.ParseExact(strData, formato, CultureInfo.GetCultureInfo("pt-BR"));
        }

        public static bool ValidarEmail(string email) {
            bool b = false;
            if (email.IndexOf(';') > 0) return false;
            int p = email.IndexOf('@');
            if (p > 0) {
                int p2 = email.IndexOf('.', p);
                if ((p2 - 1) > p && (p2 + 1) < email.Length && email.Substring(p2 + 1, 1) != ".") b = true;
            }
            return b;
        }

        /// <summary>
        /// Pads then keeps the last t characters, so longer text loses its left side: ("7",3) gives
        /// "007", ("12345",3) gives "345".
        /// </summary>
        public static string FmtZeros(string texto, int t) {
            if (t <= 0) return "";
            texto = texto.Trim().PadLeft(t, '0');
            texto = texto.Substring(texto.Length - t);
            return texto;
        }
    }
}
