/*
 * Extension methods that write and read length-prefixed UTF-8, UTF-16 and binary data, and
 * epoch-based times, through BinaryWriter and BinaryReader. Each sm_write_ method has an sm_read_
 * partner that expects exactly the layout it produced. For strings and binary data that layout is
 * a little-endian Int32 length followed by the payload; for times it is a bare unsigned integer.
 * When a seekable stream holds less than the prefix claims, the UTF-8 and binary readers shrink
 * the length, while the UTF-16 reader throws instead.
 */
using System;
using System.Text;
using System.IO;

namespace Selnenia.Device.Common
{
    /// <summary>
    /// 바이너리에서 문자열 날짜 정보를 읽고, 쓰기 위한 함수들.
    /// </summary>
    public static class SerializeUtil
    {
        /// <summary>
        /// Kind is Unspecified and DateTime subtraction ignores Kind, so no time zone conversion
        /// happens in either direction, and the readers return Unspecified values.
        /// </summary>
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1);

        /// <summary>
        /// BinaryReader의 기본확장 기능으로  UTF-8을 읽는다
        /// </summary>
        /// <param name="reader">UTF-8 문자열을 읽어올 리더
        /// </param>
        /// <returns>
        /// 문자열
        /// </returns>
        public static string sm_read_utf8(this System.IO.BinaryReader reader)
        {
            // A negative prefix passes through limit_to_remaining unchanged and makes ReadBytes
            // throw ArgumentOutOfRangeException; a prefix of zero yields an empty string.
            Int32 length = limit_to_remaining(reader, reader.ReadInt32());
					var bytes = reader.ReadBytes( length);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// BinaryReader의 기본확장 기능으로 UTF-16을 읽어오는 함수
        /// </summary>
        /// <param name="reader">UTF-16 문자열을 읽어올 리더</param>
        /// <returns>
        /// 문자열
        /// </returns>
        public static string sm_read_utf16(this System.IO.BinaryReader reader)
        {
            Int32 length = reader.ReadInt32();
            // Each character takes two bytes, so the prefix is checked against half the remaining
            // bytes; for example a prefix of 5 with 8 bytes left throws EndOfStreamException
            // before anything is read.
            if (length > 0 && reader.BaseStream.CanSeek
                && length > (reader.BaseStream.Length - reader.BaseStream.Position) / 2)
                throw new EndOfStreamException();

            // A negative prefix makes this allocation throw OverflowException.
            var chars = new char[length];

            // Each code unit is read as a little-endian UInt16, so surrogate pairs come through as
            // two chars, just as sm_write_utf16 wrote them.
            for(int i=0; i< chars.Length; i++)
                chars[i] = (char)reader.ReadUInt16();

            return new string(chars);
        }

        /// <summary>
        /// BinaryReader의 기본확장 기능으로 8비트로 표현되는 바이너리 데이터
        /// </summary>
        /// <param name="reader">바이너리 데이터를 바이트 배열로 읽어온다.</param>
        /// <returns>
        /// 바이트 배열
        /// </returns>
        public static byte[] sm_read_binary(this System.IO.BinaryReader reader)
        {
            Int32 length = limit_to_remaining(reader, reader.ReadInt32());
            return reader.ReadBytes(length);
        }

        /// <summary>
        /// For a seekable stream, a positive length larger than what is left is cut to the
        /// remaining count, so a prefix of 100 with 40 bytes left gives 40; for a non-seekable
        /// stream the prefix is kept and ReadBytes stops at the end of the stream.
        /// </summary>
        private static Int32 limit_to_remaining(System.IO.BinaryReader reader, Int32 length)
        {
            if (length > 0 && reader.BaseStream.CanSeek)
            {
                long remaining = reader.BaseStream.Length - reader.BaseStream.Position;
                if (length > remaining)
                    length = (Int32)Math.Max(0L, remaining);
            }
            return length;
        }

        /// <summary>
        /// BinaryReader의 기본확장 기능으로  유닉스 밀리초를 DateTime으로 변환하는 함수
        /// </summary>
        /// <param name="reader">유닉스 밀리초를 DateTime으로 변환하기 위해서 사용</param>
        /// <returns>
        /// 변환된 DateTime 
        /// </returns>
        public static DateTime sm_read_time64(this System.IO.BinaryReader reader)
        {
            // A stored value of 1500 gives the epoch plus 1.5 seconds.
            return SerializeUtil.Epoch.AddMilliseconds(reader.ReadUInt64());
        }

        /// <summary>
        /// BinaryReader의 기본확장 기능으로  유닉스 초를 DateTime으로 변환 하는 함수.
        /// </summary>
        /// <param name="reader">유닉스 초를 DateTime으로 변환시 사용한다. </param>
        /// <returns>
        /// 변환된 DateTime
        /// </returns>
        public static DateTime sm_read_time32(this System.IO.BinaryReader reader)
        {
            return SerializeUtil.Epoch.AddSeconds(reader.ReadUInt32());
        }

        /// <summary>
        /// UTF-8 문자열을 쓰는 기본확장 함수.
        /// </summary>
        /// <param name="writer">문자열을 쓴다</param>
        /// <param name="data">쓸 문자열</param>
        public static void sm_write_utf8(this System.IO.BinaryWriter writer, string data)
        {
            Byte[] bytes = Encoding.UTF8.GetBytes(data);
            // The prefix is the encoded byte count, not the character count: "é" writes a prefix
            // of 2 followed by two bytes.
            writer.Write(bytes.Length);
            writer.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// UTF-16 문자열을 쓰는 기본확장 함수.
        /// </summary>
        /// <param name="writer">문자열을 쓴다.</param>
        /// <param name="data">문자열을 가진다.</param>
        public static void sm_write_utf16(this System.IO.BinaryWriter writer, string data)
        {
            // Here the prefix counts UTF-16 code units, which is what sm_read_utf16 expects, and
            // each unit is written as two little-endian bytes.
            writer.Write(data.Length);
            for(int i=0; i<data.Length; i++)
                writer.Write((UInt16)data[i]);
        }

        /// <summary>
        /// 바이너리 데이터를 쓰는 기본확장 함수.
        /// </summary>
        /// <param name="writer">바이너리 데이터를 쓴다.</param>
        /// <param name="data">바이너리 데이터를 가진다.</param>
        public static void sm_write_binary(this System.IO.BinaryWriter writer, Byte[] data)
        {
            // A null array throws NullReferenceException on Length; an empty array writes only a
            // zero prefix.
            writer.Write(data.Length);
            writer.Write(data, 0, data.Length);
        }

        /// <summary>
        /// 유닉스 시간(밀리초)을 쓰는 기본확장 함수.
        /// </summary>
        /// <param name="writer">유닉스 시간을 쓴다.</param>
        /// <param name="time">쓸 시간을 가진다.</param>
        public static void sm_write_time64(this System.IO.BinaryWriter writer, DateTime time)
        {
            // The cast drops sub-millisecond ticks, so sm_read_time64 returns the time cut down to
            // whole milliseconds.
            writer.Write((UInt64)(time - SerializeUtil.Epoch).TotalMilliseconds);
        }

        /// <summary>
        /// 유닉스 시간(초)을 쓰는 기본확장 함수.
        /// </summary>
        /// <param name="writer">유닉스 시간을 쓴다.</param>
        /// <param name="time">쓸 시간을 가진다.</param>
        public static void sm_write_time32(this System.IO.BinaryWriter writer, DateTime time)
        {
            // Same as sm_write_time64 but in whole seconds held in a UInt32, so sub-second
            // precision is lost on a round trip.
            writer.Write((UInt32)(time - SerializeUtil.Epoch).TotalSeconds);
        }
    }
}
