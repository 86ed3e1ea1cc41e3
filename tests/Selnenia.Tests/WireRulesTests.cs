/*
 * Checks the low-level Selnenia wire rules one test at a time: a CRC-64 appended to a frame, round
 * trips of length-prefixed fields through BinaryWriter and BinaryReader, a message header that
 * MessageBuilder writes and MessageParser reads, and the text form of a 16-byte key. Each test
 * builds its own bytes and shares nothing with the others.
 */
using System;
using System.IO;
using System.Text;
using Selnenia.Device.Common;
using Selnenia.Device.Connection;
using Selnenia.Device.Util;
using Xunit;

namespace Selnenia.Tests
{
    // The rules every Selnenia frame rests on: checksum, length-prefixed fields, message header, key text.
    public class WireRulesTests
    {
        [Fact]
        public void Crc64_VerifiesItsOwnChecksum_AndCatchesOneFlippedBit()
        {
            var crc = new Crc64();
            byte[] data = Encoding.ASCII.GetBytes("123456789");
            // The frame is the 9 data bytes followed by the checksum, and verify is then run over
            // the whole frame.
            byte[] frame = new byte[data.Length + crc.checksum_length];
            Buffer.BlockCopy(data, 0, frame, 0, data.Length);
            Buffer.BlockCopy(crc.calculate(data, 0, data.Length), 0, frame, data.Length, crc.checksum_length);

            Assert.True(crc.verify(frame, 0, frame.Length));
            // Byte 3 is '4' (0x34), and XOR with 0x10 turns it into 0x24, so a single changed bit
            // has to make verify fail.
            frame[3] ^= 0x10;
            Assert.False(crc.verify(frame, 0, frame.Length));
            Assert.NotEqual(new byte[8], crc.calculate(data, 0, data.Length));
        }

        [Fact]
        public void SerializeUtil_RoundTripsEachFieldKind()
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            var when = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            // Fields have no tags, so the reader below must call the matching sm_read_* methods in
            // the same order as these writes.
            w.sm_write_utf8("ação");
            w.sm_write_utf16("face");
            w.sm_write_binary(new byte[] { 1, 2, 3 });
            w.sm_write_time32(when);
            // time64 is checked with a 250 ms offset, so it must keep the sub-second part; time32
            // is only checked on a whole-second value.
            w.sm_write_time64(when.AddMilliseconds(250));

            var r = new BinaryReader(new MemoryStream(ms.ToArray()));
            Assert.Equal("ação", r.sm_read_utf8());
            Assert.Equal("face", r.sm_read_utf16());
            Assert.Equal(new byte[] { 1, 2, 3 }, r.sm_read_binary());
            Assert.Equal(when, r.sm_read_time32());
            Assert.Equal(when.AddMilliseconds(250), r.sm_read_time64());
        }

        [Fact]
        public void SerializeUtil_ShortData_ShrinksUtf8AndBinary_ButUtf16Throws()
        {
            // The four-byte prefix 10,0,0,0 claims 10 bytes, but only 'a' and 'b' follow it.
            byte[] claim10 = { 10, 0, 0, 0, (byte)'a', (byte)'b' };
            Assert.Equal("ab", new BinaryReader(new MemoryStream(claim10)).sm_read_utf8());
            Assert.Equal(new byte[] { (byte)'a', (byte)'b' }, new BinaryReader(new MemoryStream(claim10)).sm_read_binary());
            Assert.Throws<EndOfStreamException>(() => new BinaryReader(new MemoryStream(claim10)).sm_read_utf16());
        }

        [Fact]
        public void MessageBuilder_HeaderSetAfterBody_IsReadBackByMessageParser()
        {
            var mb = new MessageBuilder();
            // The body is written before type and tid are set, so get_bytes has to put the header
            // in front of the body whatever order the calls come in.
            mb.writer.Write(0x11223344u);
            mb.type = Command.GetVersion;
            mb.tid = 7;
            byte[] bytes = mb.get_bytes();

            var p = new MessageParser(bytes, 0, bytes.Length);
            Assert.Equal(7u, p.tid);
            Assert.Equal(Command.GetVersion, p.type);
            Assert.Equal(0x11223344u, p.reader.ReadUInt32());
            // Six bytes are too few for the header, so the parser fails as it is built.
            Assert.Throws<EndOfStreamException>(() => new MessageParser(bytes, 0, 6));
        }

        [Fact]
        public void EncryptionKey_TextFormIsBigEndianGroups_AndRejectsBadText()
        {
            byte[] key;
            Assert.True(EncryptionKeyUtil.parse_encryption_key("1-2-3-258", out key));
            // Each decimal group becomes a big-endian uint32: 258 is 0x00000102, which gives the
            // bytes 0,0,1,2.
            Assert.Equal(new byte[] { 0, 0, 0, 1, 0, 0, 0, 2, 0, 0, 0, 3, 0, 0, 1, 2 }, key);
            // Formatting pads each group to ten digits.
            Assert.Equal("0000000001-0000000002-0000000003-0000000258", EncryptionKeyUtil.format_encryption_key(key));

            Assert.False(EncryptionKeyUtil.parse_encryption_key("1-2-3", out key));
            Assert.Null(key);
            // 4294967296 is 2^32, one more than a uint32 can hold, so parsing rejects it.
            Assert.False(EncryptionKeyUtil.parse_encryption_key("1-2-3-4294967296", out key));
            // A 15-byte key is refused, because formatting needs exactly 16 bytes.
            Assert.Throws<ArgumentOutOfRangeException>(() => EncryptionKeyUtil.format_encryption_key(new byte[15]));
        }
    }
}
