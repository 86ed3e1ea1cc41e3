using System;
using System.Collections.Generic;

namespace Selnenia.Device.Connection
{
    /// <summary>
    /// Raised through the transport exception type so callers catching MessageTransportException
    /// also see a failed logon.
    /// </summary>
    public class LogonFailureExcepton : MessageTransportException
    {
        public LogonFailureExcepton()
            : base("Failed to log on to server")
        {
        }
    }

    /// <summary>
    /// Routes incoming transactions by message type to registered handlers. Only one accept is
    /// pending at a time; each message re-arms it after being handled.
    /// </summary>
    public class MessageDispatcher
    {
        private object monitor_ = new object();
        private System.Collections.Generic.Dictionary<uint, RemoteTransactionHandler> handlers_ =
            new System.Collections.Generic.Dictionary<uint, RemoteTransactionHandler>();

        public MessageDispatcher()
        {
        }

        public void start(SecureTransport transport)
        {
            transport.begin_accept_transaction(new RemoteTransactionHandler(on_message));
        }

        /// <summary>
        /// Dictionary.Add throws if a handler is already registered for the command; unregister
        /// first to replace one.
        /// </summary>
        public void register(uint command, RemoteTransactionHandler handler)
        {
            lock (monitor_)
            {
                handlers_.Add(command, handler);
            }
        }

        public void unregister(uint command)
        {
            lock (monitor_)
            {
                handlers_.Remove(command);
            }
        }

        /// <summary>
        /// Answers a connection check with an empty CheckConnectionResponse and closes the
        /// transaction.
        /// </summary>
        private void on_check_connection(SecureTransport transport, SecureTransaction transaction, MessageParser message)
        {
            using (transaction)
            {
                MessageBuilder response = new MessageBuilder();
                response.type = Common.MessageType.CheckConnectionResponse;
                transaction.send(response);
            }
        }

        /// <summary>
        /// A null transaction ends the accept loop, because the return happens before the transport
        /// is re-armed.
        /// </summary>
        private void on_message(SecureTransport transport, SecureTransaction transaction, MessageParser message)
        {
            if (transaction == null)
            {
                return;
            }

            RemoteTransactionHandler handler;
            // CheckConnection is answered here and cannot be overridden by a registered handler.
            if (message.type == Common.MessageType.CheckConnection)
            {
                handler = new RemoteTransactionHandler(on_check_connection);
            }
            else
            {
                // Looks up under the lock, then invokes outside it, so a handler may call register
                // or unregister without deadlocking.
                lock (monitor_)
                {
                    if (!handlers_.TryGetValue(message.type, out handler))
                    {
                        handler = null;
                    }
                }
            }

            try
            {
                if (handler != null)
                {
                    try
                    {
                        handler.Invoke(transport, transaction, message);
                        // Once invoked successfully, the handler owns the transaction, so it is
                        // not disposed below.
                        transaction = null;
                    }
                    catch (DeviceException x)
                    {
                        MessageBuilder response = new MessageBuilder();
                        response.type = Common.MessageType.ErrorResponse;
                        response.writer.Write(x.error);
                        transaction.send(response);

                    }
                    catch (Exception)
                    {
                        MessageBuilder response = new MessageBuilder();
                        response.type = Common.MessageType.ErrorResponse;
                        response.writer.Write(DeviceException.UnknownError);
                        transaction.send(response);
                    }
                }
                else
                {
                    // An unregistered type is answered with CommandRejected rather than dropped,
                    // so the peer is not left waiting.
                    MessageBuilder response = new MessageBuilder();
                    response.type = Common.MessageType.ErrorResponse;
                    response.writer.Write(DeviceException.CommandRejected);
                    transaction.send(response);
                }
            }
            finally
            {
                // Disposed here only when the handler did not take ownership: on failure, or when
                // no handler was found.
                if (transaction != null)
                {
                    transaction.Dispose();
                }
            }

            transport.begin_accept_transaction(new RemoteTransactionHandler(on_message));
        }
    }
}
