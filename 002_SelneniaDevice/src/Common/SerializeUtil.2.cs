using System;
using System.IO;
using System.Text;

using Selnenia.Crypto;

namespace Selnenia.Device.Common
{
    public static class SerializeUtil
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1);

        /// <summary>
        /// Reads a signed 32-bit length prefix and rejects a negative one before it can size a
        /// buffer.
        /// </summary>
        private static int read_length(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            if (count < 0)
            {
                throw new InvalidDataException("Negative length in message");
            }
            return count;
        }

        /// <summary>
        /// A non-seekable stream reports long.MaxValue, so the length prefix alone bounds the read
        /// there.
        /// </summary>
        private static long remaining_bytes(BinaryReader reader)
        {
            Stream stream = reader.BaseStream;
            if (!stream.CanSeek)
            {
                return long.MaxValue;
            }
            return Math.Max(0L, stream.Length - stream.Position);
        }

        public static string sm_read_utf8(this BinaryReader reader)
        {
            int nb_bytes = read_length(reader);
            // Caps the read at what the stream holds, so a length beyond the data returns a short
            // string instead of throwing.
            byte[] data_utf8 = reader.ReadBytes((int)Math.Min((long)nb_bytes, remaining_bytes(reader)));
            return Encoding.UTF8.GetString(data_utf8);
        }
        public static string sm_read_utf16(this BinaryReader reader)
        {
            int nb_chars = read_length(reader);
            // Checks the whole char count first so a huge length fails before the array is
            // allocated; the cast to long keeps the product from overflowing int.
            if ((long)nb_chars * sizeof(UInt16) > remaining_bytes(reader))
            {
                throw new EndOfStreamException();
            }
            char[] data = new char[nb_chars];
            for (int i = 0; i < data.Length; ++i)
            {
                data[i] = (char)reader.ReadUInt16();
            }
            return new string(data);
        }
        public static byte[] sm_read_binary(this BinaryReader reader)
        {
            int nb_bytes = read_length(reader);
            byte[] data = reader.ReadBytes((int)Math.Min((long)nb_bytes, remaining_bytes(reader)));
            return data;
        }
        public static DateTime sm_read_time64(this BinaryReader reader)
        {
            // Milliseconds since 1970-01-01; the DateTime Kind is Unspecified, so no time zone is
            // applied.
            return Epoch.AddMilliseconds(reader.ReadUInt64());
        }
        public static DateTime sm_read_time32(this BinaryReader reader)
        {
            // Seconds since 1970-01-01 in an unsigned 32-bit field.
            return Epoch.AddSeconds(reader.ReadUInt32());
        }

        public static void sm_write_utf8(this BinaryWriter writer, string data)
        {
            byte[] data_utf8 = Encoding.UTF8.GetBytes(data);
            writer.Write(data_utf8.Length);
            writer.Write(data_utf8, 0, data_utf8.Length);
        }
        /// <summary>
        /// Writes the length in UTF-16 code units followed by each unit as a little-endian UInt16,
        /// the layout sm_read_utf16 expects.
        /// </summary>
        public static void sm_write_utf16(this BinaryWriter writer, string data)
        {
            writer.Write(data.Length);
            for (int i = 0; i < data.Length; ++i)
            {
                writer.Write((UInt16)data[i]);
            }
        }
        public static void sm_write_binary(this BinaryWriter writer, byte[] data)
        {
            writer.Write(data.Length);
            writer.Write(data, 0, data.Length);
        }
        public static void sm_write_time64(this BinaryWriter writer, DateTime time)
        {
            // Fractional milliseconds are truncated by the cast; a time before 1970 gives a
            // negative value that does not fit UInt64.
            writer.Write((UInt64)(time - Epoch).TotalMilliseconds);
        }
        public static void sm_write_time32(this BinaryWriter writer, DateTime time)
        {
            writer.Write((UInt32)(time - Epoch).TotalSeconds);
        }
    }
}
