/*
 * Asynchronous byte port with Begin/End pairs for sending and receiving, plus remote endpoint text
 * and a recommended MTU; it is IDisposable and also has an explicit Close.
 */
using System;

namespace Selnenia.Device.Port
{
    public interface ICommunicationPort : IDisposable
    {
        IAsyncResult BeginReceive(
            byte[] buffer, 
            int offset, int count, 
            AsyncCallback callback, 
            object context);

        int EndReceive(IAsyncResult ar);

        IAsyncResult BeginSend(
            byte[] buffer, 
            int offset, 
            int count, 
            AsyncCallback callback, 
            object context);

        int EndSend(IAsyncResult ar);

        string RemoteEndPoint { get; }

        int RecommendedMtu { get; }

        void Close();
    }
}
