/*
 * Abstract checksum whose implementations report a fixed byte length, compute a checksum over a
 * buffer range, and verify a range that ends with that checksum.
 */
namespace Selnenia.Device.Connection
{
    /// <summary>
    /// 전송된 데이터를 검출할 때 사용.<br/>
    /// - MessageChecksum 추상 클래스<br/>
    /// - Crc64 클래스<br/>
    /// 전송된 데이터를 검출할 때 사용.
    /// </summary>
    internal abstract class MessageChecksum
    {
        public abstract int checksum_length { get; }
        public abstract byte[] calculate(byte[] buffer, int offset, int length);
        public abstract bool verify(byte[] buffer, int offset, int length);
    }
}
