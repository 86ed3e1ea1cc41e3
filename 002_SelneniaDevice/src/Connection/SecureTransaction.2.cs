using System;

namespace Selnenia.Device.Connection
{
    public class SecureTransaction : IDisposable
    {
        #region constructor

        internal bool disposed_;

        internal SecureTransport transport_;
        internal uint tid_;

        internal ReceiveHandler receive_handler_;
        internal MessageParser received_message_;

        internal SecureTransaction()
        {
            disposed_ = false;
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// 清除本实例
        /// </summary>
        public void Dispose()
        {
            // Set first, so send and begin_receive reject calls even if removal from the transport
            // fails.
            disposed_ = true;

            // 析构函数可以被访问多次，第一次生成的对象可能已经失效，后续会产生异常，所以设置为可忽略异常
            try
            {
                if (transport_ != null)
                    transport_.remove_transaction(this);
            }
            catch (Exception)
            {
            }
        }

        #endregion

        // 外部访问接口
        public void send(MessageBuilder message)
        {
            if (disposed_)
                throw new ObjectDisposedException(String.Format("SecureTransaction (id = {0})", tid_));

            // Every message sent through this object carries its tid, so the receiving end can
            // route it.
            message.tid = tid_;

            transport_.send(message);
        }

        public void begin_receive(ReceiveHandler handler)
        {
            if (disposed_)
                throw new ObjectDisposedException(String.Format("SecureTransaction (id = {0})", tid_));

            // Both this object and the handler are handed over, so replies are matched to this
            // transaction.
            transport_.begin_receive(this, handler);
        }

        public SecureTransport transport
        {
            get { return transport_; }
        }
    }
}
