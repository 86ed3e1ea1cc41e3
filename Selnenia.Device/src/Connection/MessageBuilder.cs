/*
 * Builds a message as an eight-byte header followed by a body written through writer. The
 * transaction id sits at offset 0 and the type at offset 4, both as little-endian UInt32 values
 * that stay zero until set. The setters seek back into the header and then restore the position,
 * so they can be called before or after the body is written.
 */
using System;
using System.IO;

namespace Selnenia.Device.Connection
{
    /// <summary>
    /// 통신 메시지의 생성자 역활을 한다.
    /// </summary>
    public class MessageBuilder
    {
        private System.IO.MemoryStream buffer_;
        private System.IO.BinaryWriter writer_;
        /// <summary>
        /// 빈 메시지를 만드는 생성자.
        /// </summary>
        public MessageBuilder()
        {
            buffer_ = new MemoryStream();
            writer_ = new BinaryWriter(buffer_);

            // Reserves both header fields so that body writes start at offset 8.
            writer_.Write((UInt32)0);
            writer_.Write((UInt32)0);
        }

        /// <summary>
        /// 메시지 본문을 쓰는 writer.
        /// </summary>
        public System.IO.BinaryWriter writer
        {
            get { return writer_; }
        }

        /// <summary>
        /// 메시지의 transaction 번호를 설정하는 set연산.
        /// </summary>
        internal UInt32 tid
        {
            set
            {
                var position = buffer_.Position;
                buffer_.Seek(0, SeekOrigin.Begin);
                writer_.Write(value);
                buffer_.Seek(position, SeekOrigin.Begin);
            }
        }

        /// <summary>
        /// 메시지 타입을 설정하는 set연산.
        /// </summary>
        public UInt32 type
        {
            set
            {
                var position = buffer_.Position;
                buffer_.Seek(4, SeekOrigin.Begin);
                writer_.Write(value);
                buffer_.Seek(position, SeekOrigin.Begin);
            }
        }

        /// <summary>
        /// 메시지 버퍼를 바이트 배열로 변환.
        /// </summary>
        /// <returns>메시지 버퍼를 바이트 배열로 변환한 값을 반환.</returns>
        public byte[] get_bytes()
        {
            // Returns the whole stream, header included, regardless of the current position.
            return buffer_.ToArray();
        }
    }
}
