/*
 * Wraps a received range of bytes and reads the eight-byte header that MessageBuilder writes. It
 * leaves reader positioned at the first body byte, ready for the handler to read.
 */
namespace Selnenia.Device.Connection
{
    /// <summary>
    /// 통신 메시지 해석.
    /// </summary>
    public class MessageParser
    {
        private uint tid_;
        private uint type_;
        private System.IO.BinaryReader reader_;

        /// <summary>
        /// 통신 메시지 리시버
        /// </summary>
        /// <param name="data">메시지 데이터.</param>
        /// <param name="offset">데이터의 시작 위치.</param>
        /// <param name="count">데이터의 길이.</param>
        internal MessageParser(byte[] data, int offset, int count)
        {
            this.reader_ = new System.IO.BinaryReader(new System.IO.MemoryStream(data, offset, count));

            // If the range holds fewer than eight bytes, one of these reads throws
            // EndOfStreamException out of the constructor.
            tid_ = this.reader_.ReadUInt32();
            type_ = this.reader_.ReadUInt32();
        }

        /// <summary>
        /// 메시지 본문을 읽기 위한 reader.
        /// </summary>
        public System.IO.BinaryReader reader
        {
            get { return this.reader_; }
        }

        /// <summary>
        ///  메시지 transaction 번호.
        /// </summary>
        internal uint tid
        {
            get { return this.tid_; }
        }

        /// <summary>
        /// 메시지 타입을 반환.
        /// </summary>
        public uint type
        {
            get { return this.type_; }
        }
    }
}
