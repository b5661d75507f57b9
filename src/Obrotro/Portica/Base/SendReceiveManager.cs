using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Links the service's requests to the responses its clients send back. Entering a context stamps the
    /// request with a LinkedId (never 0, the id of a message nobody waits for); the client echoes it in the
    /// response, whose receiver retrieves the context and wakes the waiting thread.
    /// </summary>
    public class SendReceiveManager
    {
        #region Data Members
        private readonly object _contextsLock = new object();
        private readonly Dictionary<int, SendReceiveContext> _contexts = new Dictionary<int, SendReceiveContext>();
        private readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);
        private int _lastLinkedId;
        #endregion
        #region Public Methods
        public SendReceiveContext EnterSendReceiveContext(Message messageToSend)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            SendReceiveContext sendReceiveContext;

            lock (_contextsLock)
            {
                int linkedId;
                do
                {
                    linkedId = ++_lastLinkedId;
                    if (linkedId <= 0)
                    {
                        _lastLinkedId = 0;
                        linkedId = 0;
                    }
                }
                while (linkedId == 0 || _contexts.ContainsKey(linkedId));

                messageToSend.LinkedId = linkedId;
                sendReceiveContext = new SendReceiveContext(linkedId);
                _contexts.Add(linkedId, sendReceiveContext);
            }

            functionTrace.Exit("LinkedId: {0}", sendReceiveContext.LinkedId);
            return (sendReceiveContext);
        }

        public bool WaitForSendReceiveContext(SendReceiveContext sendReceiveContext)
        {
            return (WaitForSendReceiveContext(sendReceiveContext, Timeout.Infinite));
        }

        /// <summary>
        /// Waits for the response; false when the time ran out or the manager was stopped.
        /// </summary>
        public bool WaitForSendReceiveContext(SendReceiveContext sendReceiveContext, int millisecondsTimeout)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            int index = WaitHandle.WaitAny(new WaitHandle[] { sendReceiveContext.Synchronizer, _stopEvent }, millisecondsTimeout);
            bool received = (index == 0);

            functionTrace.Exit("LinkedId: {0} Received: {1}", sendReceiveContext.LinkedId, received);
            return (received);
        }

        public void LeaveSendReceiveContext(SendReceiveContext sendReceiveContext)
        {
            lock (_contextsLock)
            {
                _contexts.Remove(sendReceiveContext.LinkedId);
            }
        }

        public bool ContainsSendReceiveContext(int linkedId)
        {
            lock (_contextsLock)
            {
                return (_contexts.ContainsKey(linkedId));
            }
        }

        /// <summary>
        /// The context waiting for the response with this LinkedId; throws when none waits for it.
        /// </summary>
        public SendReceiveContext RetrieveSendReceiveContext(int linkedId)
        {
            lock (_contextsLock)
            {
                SendReceiveContext sendReceiveContext;
                if (!_contexts.TryGetValue(linkedId, out sendReceiveContext))
                {
                    throw new ArgumentException(string.Format("No SendReceiveContext with linkedId: {0}", linkedId), "linkedId");
                }
                return (sendReceiveContext);
            }
        }

        /// <summary>
        /// Releases every thread waiting for a response.
        /// </summary>
        public void Stop()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            _stopEvent.Set();

            functionTrace.Exit();
        }
        #endregion
    }
}
