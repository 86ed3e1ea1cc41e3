/*
 * Routes each incoming transaction from a SecureTransport to a handler chosen by the message type.
 * It answers connection checks itself, and it replies with an ErrorResponse carrying a
 * DeviceException code when no handler exists or a handler throws. start arms one accept with
 * on_message, and on_message arms the next accept only after the current handler returns, so
 * transactions are handled one at a time. The handler table is shared with register and unregister
 * under monitor_.
 */
using System;
using System.Collections.Generic;
using Selnenia.Device.Common;

namespace Selnenia.Device.Connection
{
    /// <summary>
    /// 통신 메시지 송/수신 핸들러.
    /// </summary>
    public class MessageDispatcher
    {
        /// <summary>
        /// 메시지 디스패처 시작 함수.
        /// </summary>
        /// <param name="transport">SecureTransport를 가진다.</param>
        public void start(SecureTransport transport)
        {
            transport.begin_accept_transaction(this.on_message);
        }

        /// <summary>
        /// 핸들러 등록 함수.
        /// </summary>
        /// <param name="command">command 번호를 가진다.</param>
        /// <param name="handler">등록할 핸들러를 함께 등록한다.</param>
        public void register(UInt32 command, RemoteTransactionHandler handler)
        {
            // Dictionary.Add throws ArgumentException if command is already registered. A handler
            // registered for MessageType.CheckConnection is stored but never called, because
            // on_message answers that type first.
            lock(monitor_)
            handlers_.Add(command, handler);
        }

        /// <summary>
        /// 핸들러 지우기 함수.
        /// </summary>
        /// <param name="command">지울 핸들러의 command 번호.</param>
        public void unregister(UInt32 command)
        {
            lock (monitor_)
                handlers_.Remove(command);
        }


        #region -- Private Functions --
        private void on_check_connection(SecureTransport transport, SecureTransaction transaction, MessageParser message)
        {
            // The transaction is disposed here because a handler owns the transaction it is given.
            using(transaction)
            {
                var m = new MessageBuilder();
                m.type = MessageType.CheckConnectionResponse;
                transaction.send(m);
            }
        }

        private void on_message(SecureTransport transport, SecureTransaction transaction, MessageParser message)
        {
            // Returning here also skips re-arming, so no further transactions are accepted through
            // this dispatcher.
            if (transaction == null)
                return;

            RemoteTransactionHandler handler;

            if (message.type == MessageType.CheckConnection)
                handler = this.on_check_connection;
            else
            {
                lock (monitor_)
                {
                    if (!handlers_.TryGetValue(message.type, out handler))
                        handler = null;
                }
            }

            try
            {
                if (handler != null)
                {
                    try
                    {
                        handler(transport, transaction, message);
                        transaction = null; // transaction will be disposed by handler.
                    }
                    catch(DeviceException x)
                    { // DeviceError
                        var m = new MessageBuilder();
                        m.type = MessageType.ErrorResponse;
                        // The error body is a single Int32, which DeviceException.from_message
                        // reads back on the other side.
                        m.writer.Write(x.error);
                        transaction.send(m);
                    }
                    catch (Exception)
                    {
                        var m = new MessageBuilder();
                        m.type = MessageType.ErrorResponse;
                        m.writer.Write(DeviceException.UnknownError);
                        transaction.send(m);
                    }
                }
                else
                { // command is not found
                    var m = new MessageBuilder();
                    m.type = MessageType.ErrorResponse;
                    // Any type with no registered handler, including Command values nobody
                    // registered, is answered with CommandRejected.
                    m.writer.Write(DeviceException.CommandRejected);
                    transaction.send(m);
                }
            }
            finally
            {
                // Only the error paths reach here with a live transaction; after a successful
                // handler call the variable is null.
                if (transaction != null)
                    transaction.Dispose();
            }

            // register next handler
            transport.begin_accept_transaction(this.on_message);
        }
        #endregion
        private object monitor_ = new object();
        private Dictionary<UInt32, RemoteTransactionHandler> handlers_ = new Dictionary<uint, RemoteTransactionHandler>();
    }
}
