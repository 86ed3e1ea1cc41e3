/*
 * Callback type given a SecureTransaction and the MessageParser for its message.
 */
namespace Selnenia.Device.Connection
{
    public delegate void ReceiveHandler(SecureTransaction transaction, MessageParser message);
}
