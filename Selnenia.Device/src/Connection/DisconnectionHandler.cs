/*
 * Callback type whose only argument is the SecureTransport it concerns.
 */
using Selnenia.Device.Util;

namespace Selnenia.Device.Connection
{
    public delegate void DisconnectionHandler(SecureTransport transport);
}
