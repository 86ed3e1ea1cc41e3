/*
 * Contract for a fixed-size block step used by both crypto streams.
 */
namespace Selnenia.Crypto {
  public interface BlockTransform {
    int block_size { get; }
    void transform(byte[] source, int source_offset, byte[] dest, int dest_offset);
  }
}
