/*
 * Reads back the length-framed, CBC-chained messages that CryptoOutputStream writes. Read copies
 * plaintext out of buffer_ and calls fill_buffer whenever the current message is used up.
 * fill_buffer decrypts the header block(s) first to learn the length, then reads and decrypts the
 * rest. The chaining value in last_ciphertext_ carries over from one message to the next, so
 * messages must be read in order from the first.
 */
using System;
using System.IO;

namespace Selnenia.Crypto {
  public class CryptoInputStream : Stream {
    private const int HeaderLen = 4;

    private Stream ciphertext_; // underlying encrypted stream
    private BlockTransform crypto_;
    private byte[] buffer_;
    /// <summary>
    /// message_len_ is the decoded length of the message in buffer_, header included, and read_pos_
    /// is the next unread byte; equal values mean the message is used up.
    /// </summary>
    private int message_len_, read_pos_;
    private byte[] last_ciphertext_, temp_buf_;

    private int align_block(int n) {
      return (n + crypto_.block_size - 1) / crypto_.block_size * crypto_.block_size;
    }
    /// <summary>
    /// The ciphertext is saved in temp_buf_, transformed into data and XORed with the previous
    /// ciphertext; the swap leaves this block's ciphertext in last_ciphertext_ for the next call.
    /// </summary>
    private void decrypt(byte[] data, int offset) {
      for(int i = 0; i < last_ciphertext_.Length; i++)
        temp_buf_[i] = data[offset + i];
      crypto_.transform(temp_buf_, 0, data, offset);

      for(int i = 0; i < last_ciphertext_.Length; i++)
        data[offset + i] ^= last_ciphertext_[i];
      byte[] t = temp_buf_; temp_buf_ = last_ciphertext_; last_ciphertext_ = t; // swap
    }
    private bool fill_buffer() { // returns false on EOF
      int block = crypto_.block_size;
      // Smallest block multiple that holds the 4-byte header, e.g. 16 for block size 16, 4 for
      // block size 2.
      int header_enc = (HeaderLen + block - 1) / block * block; // first only a header
      int pos = 0;
      while(pos != header_enc) {
        int n = ciphertext_.Read(buffer_, pos, header_enc - pos);
        if(n <= 0) return false; // EOF
        pos += n;
      }
      // decrypt the header
      for(int i = 0; i <= header_enc - block; i += block)
        decrypt(buffer_, i);
      // read the length of the message
      message_len_ = buffer_[0] | (buffer_[1]<<8) | (buffer_[2]<<16) | (buffer_[3]<<24);
      // The little-endian length in bytes 0..3 counts the header itself, so a value below 4 cannot
      // have come from the writer.
      if(message_len_ < HeaderLen)
        return false; // invalid message data
      // read the rest of the message
      int encrypted_len = (message_len_ + block - 1) / block * block;
      // For block 16 and message_len_ 21, encrypted_len is 32. The reader's aligned buffer must be
      // at least as large as the writer's, or full-size messages are rejected here.
      if(encrypted_len > buffer_.Length)
        return false; // invalid message length
      while(pos != encrypted_len) {
        int n = ciphertext_.Read(buffer_, pos, encrypted_len - pos);
        if(n <= 0) return false;
        pos += n;
      }
      // decrypt the rest in CBC mode
      for(int i = header_enc; i <= encrypted_len - block; i += block)
        decrypt(buffer_, i);
      // Data starts after the header; the zero padding past message_len_ is never copied out.
      read_pos_ = HeaderLen;
      return true;
    }

    public CryptoInputStream(Stream ciphertext, BlockTransform crypto, int buffer_len) {
      ciphertext_ = ciphertext;
      crypto_ = crypto;
      last_ciphertext_ = new byte[crypto_.block_size];
      temp_buf_ = new byte[crypto_.block_size];
      buffer_len = Math.Max(buffer_len, HeaderLen + 1); // always have 1 byte free for data
      buffer_len = align_block(buffer_len);
      buffer_ = new byte[buffer_len];
      message_len_ = 0;
      read_pos_ = 0;
    }

    public override bool CanRead { get { return true; } }
    public override bool CanWrite { get { return false; } }
    public override bool CanSeek { get { return false; } }
    public override long Length { get { throw new NotSupportedException(); } }
    public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
    public override int Read(byte[] buffer, int offset, int count) {
      if(buffer == null) throw new ArgumentNullException("buffer");
      if(offset < 0) throw new ArgumentOutOfRangeException("offset", "Offset cannot be negative.");
      if(count < 0) throw new ArgumentOutOfRangeException("count", "Count cannot be negative.");
      if(offset + count > buffer.Length) throw new ArgumentException("The sum of offset and count is larger than the buffer length.");
      int p = offset, end = offset + count;
      while(p != end) {
        // EOF, truncated ciphertext and a bad header all end the loop alike, so Read returns fewer
        // bytes, or 0 if nothing was copied.
        if(read_pos_ == message_len_) {
          if(!fill_buffer()) break; // stop here
        }
        // A message holding only its header gives n = 0, and the next pass fetches another
        // message.
        int n = Math.Min(message_len_ - read_pos_, end - p);
        Array.Copy(buffer_, read_pos_, buffer, p, n);
        p += n;
        read_pos_ += n;
      }
      return p - offset;
    }
    public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
    public override void SetLength(long value) { throw new NotSupportedException(); }
    public override void Flush() { ciphertext_.Flush(); }
    protected override void Dispose(bool disposing) {
      base.Dispose(disposing);
      if(disposing) ciphertext_.Dispose();
    }
  }
}
