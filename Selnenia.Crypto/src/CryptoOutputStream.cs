/*
 * Splits written bytes into length-framed messages, encrypts each in CBC mode through a
 * BlockTransform and writes it to the underlying stream. Write fills buffer_ after the reserved
 * header slot. flush_buffer stores the length, zero-pads to a block boundary, encrypts in place
 * and resets message_len_. Flush and Dispose emit pending bytes as a message of their own, so
 * message boundaries depend on when they are called. The chain in last_ciphertext_ runs on across
 * messages.
 */
using System;
using System.IO;

namespace Selnenia.Crypto {
  // In each message, first 4 bytes contain the length (including the bytes themselves).
  // Next comes data, then zero padding to the end of the blocks.
  public class CryptoOutputStream : Stream {
    private const int HeaderLen = 4;

    private Stream ciphertext_; // underlying encrypted stream
    private BlockTransform crypto_;
    private byte[] buffer_;
    private int message_len_; // bytes of the pending message, header included
    /// <summary>
    /// Previous ciphertext block; it is created once and never reset, so the chain spans every
    /// message.
    /// </summary>
    private byte[] last_ciphertext_;

    private int align_block(int n) {
      return (n + crypto_.block_size - 1) / crypto_.block_size * crypto_.block_size;
    }
    /// <summary>
    /// The plaintext block is XORed with the previous ciphertext and transformed into
    /// last_ciphertext_, then copied back, so buffer_ holds ciphertext and last_ciphertext_ the
    /// next chaining value.
    /// </summary>
    private void encrypt(byte[] data, int offset) {
      for(int i = 0; i < last_ciphertext_.Length; i++)
        data[offset + i] ^= last_ciphertext_[i];

      crypto_.transform(data, offset, last_ciphertext_, 0);

      for(int i = 0; i < last_ciphertext_.Length; i++)
        data[offset + i] = last_ciphertext_[i];
    }
    public CryptoOutputStream(Stream ciphertext, BlockTransform crypto, int buffer_len) {
      ciphertext_ = ciphertext;
      crypto_ = crypto;
      last_ciphertext_ = new byte[crypto_.block_size];
      buffer_len = Math.Max(buffer_len, HeaderLen + 1); // always have 1 byte free for data
      buffer_len = align_block(buffer_len);
      buffer_ = new byte[buffer_len];
      message_len_ = HeaderLen;
    }
    private void flush_buffer() { // the message is written to the stream
      // encrypt data
      int block = crypto_.block_size;
      // write length (includes itself)
      buffer_[0] = (byte)((message_len_ >> 0) & 0xFF);
      buffer_[1] = (byte)((message_len_ >> 8) & 0xFF);
      buffer_[2] = (byte)((message_len_ >>16) & 0xFF);
      buffer_[3] = (byte)((message_len_ >>24) & 0xFF);
      // pad with zero bytes to the end of the block
      int enc_len = message_len_;
      // Example: block 16 and message_len_ 21 give 36 % 16 = 4, padding 11, enc_len 32; an already
      // aligned 32 gives padding 0.
      int padding = block-1 - ((enc_len + block - 1) % block);
      for(int i = enc_len; i < enc_len + padding; i++)
        buffer_[i] = 0;
      enc_len += padding;
      // encrypt in CBC mode
      for(int i = 0; i <= enc_len - block; i += block)
        encrypt(buffer_, i);
      ciphertext_.Write(buffer_, 0, enc_len);
      message_len_ = HeaderLen;
    }

    public override bool CanRead { get { return false; } }
    public override bool CanWrite { get { return true; } }
    public override bool CanSeek { get { return false; } }
    public override long Length { get { throw new NotSupportedException(); } }
    public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
    public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
    public override void Write(byte[] buffer, int offset, int count) {
      if(buffer == null) throw new ArgumentNullException("buffer");
      if(offset < 0) throw new ArgumentOutOfRangeException("offset", "Offset cannot be negative.");
      if(count < 0) throw new ArgumentOutOfRangeException("count", "Count cannot be negative.");
      if(offset + count > buffer.Length) throw new ArgumentException("The sum of offset and count is larger than the buffer length.");
      int p = offset, end = offset + count;
      while(p != end) {
        // A full buffer is flushed only when more bytes arrive, so the last full message stays
        // pending until Flush or Dispose.
        if(message_len_ == buffer_.Length) flush_buffer();
        int n = Math.Min(buffer_.Length - message_len_, end - p);
        Array.Copy(buffer, p, buffer_, message_len_, n);
        message_len_ += n;
        p += n;
      }
    }
    public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
    public override void SetLength(long value) { throw new NotSupportedException(); }
    public override void Flush() {
      // Skipping when only the header slot is used keeps empty messages out of the stream.
      if(message_len_ != HeaderLen) flush_buffer();
      ciphertext_.Flush();
    }
    protected override void Dispose(bool disposing) {
      // Pending bytes must be written before the underlying stream is disposed on the next lines.
      if(disposing && message_len_ != HeaderLen) flush_buffer();
      base.Dispose(disposing);
      if(disposing) ciphertext_.Dispose();
    }
  }
}
