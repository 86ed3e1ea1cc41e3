using System;
using System.Text;

namespace org.pelravio.dmplight.watchComm.api
{
    /// <summary>
    /// BCD helpers. The arrays the BCDto* methods take hold the least significant digit pair first;
    /// on the wire a BCD field is sent most significant pair first, so readers reverse it.
    /// </summary>
    internal static class Util
    {
        public static Int32 BCDtoInt32(Byte[] bcd)
        {
            return (Int32)BCDtoInt64(bcd);
        }

        public static Int64 BCDtoInt64(Byte[] bcd)
        {
            Int64 value = 0;
            for (int i = bcd.Length - 1; i >= 0; i--)
            {
                value = value * 100 + (bcd[i] >> 4) * 10 + (bcd[i] & 0x0F);
            }
            return value;
        }

        /// <summary>
        /// A field of size bytes as sent on the wire: the digits padded on the left with zeros, two to a
        /// byte, the first pair first. Null counts as empty.
        /// </summary>
        public static Byte[] ToBCD(String digits, int size)
        {
            digits = (digits ?? "").Trim().PadLeft(size * 2, '0');
            if (digits.Length > size * 2)
            {
                throw new ArgumentException("The value " + digits + " has more than " + (size * 2) + " digits.");
            }
            Byte[] bcd = new Byte[size];
            for (int i = 0; i < size; i++)
            {
                int high = digits[2 * i] - '0';
                int low = digits[2 * i + 1] - '0';
                if (high < 0 || high > 9 || low < 0 || low > 9)
                {
                    throw new ArgumentException("The value " + digits + " is not a number.");
                }
                bcd[i] = (Byte)((high << 4) | low);
            }
            return bcd;
        }

        /// <summary>
        /// The digits of a wire BCD field of size bytes starting at offset.
        /// </summary>
        public static String FromBCD(Byte[] data, int offset, int size)
        {
            StringBuilder digits = new StringBuilder(size * 2);
            for (int i = offset; i < offset + size; i++)
            {
                digits.Append((char)('0' + (data[i] >> 4))).Append((char)('0' + (data[i] & 0x0F)));
            }
            return digits.ToString();
        }

        /// <summary>
        /// Text in a field of size bytes, in Latin-1 (a single-byte code page, as Windows' default; Mono's is UTF-8), cut or padded with spaces.
        /// </summary>
        public static Byte[] ToText(String text, int size)
        {
            Byte[] field = new Byte[size];
            Byte[] bytes = Encoding.GetEncoding(28591).GetBytes(text ?? "");
            for (int i = 0; i < size; i++)
            {
                field[i] = i < bytes.Length ? bytes[i] : (Byte)' ';
            }
            return field;
        }

        public static Byte[] HexToBytes(String hex)
        {
            hex = hex.Trim();
            Byte[] bytes = new Byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            }
            return bytes;
        }

        public static String ToHex(Byte[] data)
        {
            return BitConverter.ToString(data).Replace("-", "");
        }
    }
}
