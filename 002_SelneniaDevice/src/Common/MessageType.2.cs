namespace Selnenia.Device.Common
{
    /// <summary>
    /// Connection-level message types, sent in the same type slot that carries Command codes.
    /// </summary>
    public class MessageType
    {
        public const uint CheckConnection = 0;
        public const uint CheckConnectionResponse = 1;

        public const uint ErrorResponse = 2;
    }
}
