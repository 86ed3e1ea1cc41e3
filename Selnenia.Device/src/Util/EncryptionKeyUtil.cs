/*
 * Converts a 16-byte key to and from a text form of four dash-separated decimal groups. Each group
 * holds four key bytes in big-endian order. parse_encryption_key and format_encryption_key are
 * inverses, since every group written fits an unsigned 32-bit value.
 */
using System;

namespace Selnenia.Device.Util
{
    public static class EncryptionKeyUtil
    {
        public static bool parse_encryption_key(string key, out byte[] result)
        {
            if (key == null)
                throw new ArgumentNullException("key");
            result = null;
            string[] leg = key.Split(new char[]{'-'});
            // Anything other than exactly three dashes fails with result left null; a null key
            // throws instead.
            if (leg.Length != 4)
                return false;
            uint l0, l1, l2, l3;
            if (!UInt32.TryParse(leg[0], out l0) ||
                !UInt32.TryParse(leg[1], out l1) ||
                !UInt32.TryParse(leg[2], out l2) ||
                !UInt32.TryParse(leg[3], out l3))
                return false;
            result = new byte[16];
            result[ 0] = (byte)(l0 >> 24);
            result[ 1] = (byte)(l0 >> 16);
            result[ 2] = (byte)(l0 >>  8);
            result[ 3] = (byte)(l0 >>  0);
            result[ 4] = (byte)(l1 >> 24);
            result[ 5] = (byte)(l1 >> 16);
            result[ 6] = (byte)(l1 >>  8);
            result[ 7] = (byte)(l1 >>  0);
            result[ 8] = (byte)(l2 >> 24);
            result[ 9] = (byte)(l2 >> 16);
            result[10] = (byte)(l2 >>  8);
            result[11] = (byte)(l2 >>  0);
            // Example: a last group of 258 (0x00000102) fills bytes 12 to 15 with 0, 0, 1, 2.
            result[12] = (byte)(l3 >> 24);
            result[13] = (byte)(l3 >> 16);
            result[14] = (byte)(l3 >>  8);
            result[15] = (byte)(l3 >>  0);
            return true;
        }

        public static string format_encryption_key(byte[] key)
        {
            if (key == null)
                throw new ArgumentNullException("key");
            if (key.Length != 16)
                throw new ArgumentOutOfRangeException("key");
            uint l0 = ((uint)key[ 0] << 24) | ((uint)key[ 1] << 16) | ((uint)key[ 2] <<  8) | ((uint)key[ 3] <<  0);
            uint l1 = ((uint)key[ 4] << 24) | ((uint)key[ 5] << 16) | ((uint)key[ 6] <<  8) | ((uint)key[ 7] <<  0);
            uint l2 = ((uint)key[ 8] << 24) | ((uint)key[ 9] << 16) | ((uint)key[10] <<  8) | ((uint)key[11] <<  0);
            uint l3 = ((uint)key[12] << 24) | ((uint)key[13] << 16) | ((uint)key[14] <<  8) | ((uint)key[15] <<  0);
            // Ten digits is the width of the largest UInt32, so every group is zero-padded to the
            // same length; for example, 1 becomes 0000000001.
            return String.Format("{0:0000000000}-{1:0000000000}-{2:0000000000}-{3:0000000000}", l0, l1, l2, l3);
        }
    }
}
