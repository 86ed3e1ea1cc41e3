/*
 * One exchange over a SecureTransport, identified by tid_. Its fields are internal and set from
 * elsewhere in the assembly; the constructor leaves transport_ null, and Dispose allows for that.
 * send stamps tid_ on outgoing messages, and begin_receive forwards to the transport. Dispose
 * marks the transaction closed and detaches it from the transport.
 */
using System;

namespace Selnenia.Device.Connection
{
    /// <summary>
    /// 보안 전송 위에서 이루어지는 트랜잭션.
    /// </summary>
    public class SecureTransaction : IDisposable
    {
        /// <summary>
        /// 보안 트랜잭션의 생성자.
        /// </summary>
        internal SecureTransaction()
        {
            this.disposed_ = false;
        }

        /// <summary>
        /// 메시지 전송 함수.
        /// </summary>
        /// <param name="message">보낼 메시지.</param>
        public void send(MessageBuilder message)
        {
            if (this.disposed_)
                throw new ObjectDisposedException(String.Format("SecureTransaction (id = {0})", tid_));

            // Every message sent through this transaction carries its tid_ in the header,
            // replacing any value already set there.
            message.tid = tid_;
            transport_.send(message);
        }

        /// <summary>
        /// 메시지 수신을 담당하는 비동기화 함수.
        /// </summary>
        /// <param name="handler">메시지 수신시 핸들러 역활을 함.</param>
        public void begin_receive(ReceiveHandler handler)
        {
            if (this.disposed_)
                throw new ObjectDisposedException(String.Format("SecureTransaction (id = {0})", tid_));

            this.transport_.begin_receive(this, handler);
        }

        /// <summary>
        /// 트랜잭션이 속한 보안 전송.
        /// </summary>
        public SecureTransport transport { get { return this.transport_; } }

        /// <summary>
        /// 트랜잭션을 종료하고 전송에서 제거함.
        /// </summary>
        public void Dispose()
        {
            // Set before removal, so send and begin_receive throw ObjectDisposedException even
            // when removal throws, which the catch below swallows.
            this.disposed_ = true;

            try
            {
                if (this.transport_ != null)
                    this.transport_.remove_transaction(this);
            }
            catch(Exception)
            {}            
        }

        internal bool disposed_;
        internal SecureTransport transport_;
        internal UInt32 tid_;
        internal ReceiveHandler receive_handler_;
        internal MessageParser received_message_;
    }
}
