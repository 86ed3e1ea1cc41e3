/*
 * Callback type receiving a SecureTransport and an Exception reported for it.
 */
using System;

namespace Selnenia.Device.Connection
{
    public delegate void ErrorHandler(SecureTransport transport, Exception error);
}
