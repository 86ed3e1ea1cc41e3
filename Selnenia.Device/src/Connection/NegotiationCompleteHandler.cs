/*
 * Callback type with ErrorHandler's shape: a SecureTransport and an Exception.
 */
using System;

namespace Selnenia.Device.Connection
{
    public delegate void NegotiationCompleteHandler(SecureTransport transport, Exception error);
}
