/*
 * Callback type receiving a result of type TResult and an Exception.
 */
using System;

namespace Selnenia.Device.Common
{
    public delegate void AsyncCompletion<TResult>(TResult result, Exception error);
}
