/*
 * Callback type given a transport, a transaction and that transaction's parsed message.
 */
namespace Selnenia.Device.Connection
{
    public delegate void RemoteTransactionHandler(SecureTransport transport, SecureTransaction transaction, MessageParser message);
}
