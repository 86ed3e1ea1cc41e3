/*
 * Turns the transport's callback-based receive into a blocking request/response call. communicate
 * sends the request and registers a callback that records the reply under monitor_. It then blocks
 * until that callback runs or timeout_ milliseconds pass. Finally it checks the reply against the
 * expected response type. DeviceUtil and FirmwareWriter inherit this class and DataEraser holds an
 * instance, so all of them use this timeout.
 */
using System;
using System.IO;
using System.Threading;

using Selnenia.Device.Connection;

namespace Selnenia.Device.Util
{
    public class SynchronousTransaction
    {
        /// <summary>
        /// Milliseconds; 10000 unless set.
        /// </summary>
        private int timeout_;

        public int timeout
        {
            get { return timeout_; }
            set { timeout_ = value; }
        }

        private object monitor_ = new object();

        public SynchronousTransaction()
        {
            timeout_ = 10000;
        }

        public MessageParser communicate(
            SecureTransport transport, 
            MessageBuilder request, 
            UInt32 response_type)
        {
            using (SecureTransaction transaction = transport.create_transaction())
            {
                MessageParser response = null;

                // Send the request.
                transaction.send(request);

                // Setup a callback that stores the response and wakes up
                // the thread waiting for it.
                bool completed = false;
                transaction.begin_receive((t,r) =>
                    {
                        lock (monitor_)
                        {
                            completed = true;
                            response = r;
                            // PulseAll is used because other communicate calls on this instance
                            // may be waiting on the same monitor; each one rechecks its own
                            // completed flag.
                            Monitor.PulseAll(monitor_);
                        }
                    });

                // Wait until the response arrives or the timeout expires.
                int tick = Environment.TickCount;
                lock (monitor_)
                {
                    // completed is tested under the lock before any wait, so a reply whose
                    // callback ran before this point is not missed.
                    while (!completed)
                    {
                        // Remaining time is measured from one starting tick, so a wakeup meant for
                        // another call shortens later waits instead of restarting the full
                        // timeout.
                        int wait_time = tick + timeout_ - Environment.TickCount;
                        if (wait_time < 0)
                            break;
                        Monitor.Wait(monitor_, wait_time);
                    }
                    if (!completed)
                        throw new IOException("Device did not respond in a timely fashion");
                }

                // A callback with a null message counts as a communication error, distinct from
                // the timeout IOException.
                if (response == null)
                    throw new DeviceException(DeviceException.CommunicationError);

                if (response.type != response_type)
                    throw DeviceException.from_message(response);

                return response;
            }
        }
    }
}
