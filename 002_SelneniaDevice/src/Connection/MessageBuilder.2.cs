using System;
using System.Linq;
using System.IO;

namespace Selnenia.Device.Connection
{
    /// <summary>
    /// Message layout: a 4-byte transaction id, a 4-byte type, then the payload written by the
    /// caller.
    /// </summary>
    public class MessageBuilder
    {
        private MemoryStream buffer_;
        private BinaryWriter writer_;

        public MessageBuilder()
        {
            buffer_ = new MemoryStream();
            writer_ = new BinaryWriter(buffer_);

            // tid not set yet
            writer_.Write((UInt32)0);

            // clear type
            writer_.Write((UInt32)0);
        }

        public BinaryWriter writer
        {
            get
            {
                return writer_;
            }
        }

        /// <summary>
        /// Overwrites bytes 0 to 3 and returns to the previous position so that payload writing
        /// continues where it left off.
        /// </summary>
        internal uint tid
        {
            set
            {
                long pos = buffer_.Position;
                buffer_.Seek(0, SeekOrigin.Begin);
                writer_.Write(value);
                buffer_.Seek(pos, SeekOrigin.Begin);
            }
        }

        public uint type
        {
            set
            {
                long pos = buffer_.Position;
                // Type lives at bytes 4 to 7, after the tid.
                buffer_.Seek(sizeof(UInt32), SeekOrigin.Begin);
                writer_.Write(value);
                buffer_.Seek(pos, SeekOrigin.Begin);
            }
        }

        public byte[] get_bytes()
        {
            return buffer_.ToArray();
        }
    }

    public class MessageParser
    {
        private uint tid_;
        private uint type_;
        private BinaryReader reader_;

        /// <summary>
        /// Needs at least 8 bytes for the header; a shorter range throws EndOfStreamException.
        /// </summary>
        internal MessageParser(byte[] data, int offset, int count)
        {
            reader_ = new BinaryReader(new MemoryStream(data, offset, count));
            tid_ = reader_.ReadUInt32();
            type_ = reader_.ReadUInt32();
        }

        public BinaryReader reader
        {
            get
            {
                return reader_;
            }
        }

        internal uint tid
        {
            get { return tid_; }
        }

        public uint type
        {
            get { return type_; }
        }
    }
}
