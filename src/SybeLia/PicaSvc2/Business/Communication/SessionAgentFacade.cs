/*
 * Dispatches messages from the Session Agent by their MessageType code. The one request type, a
 * session change notification, is decoded into a SessionChangeReason and passed to the
 * SessionManager singleton only for a logoff. Once its object is of the right class, a reply
 * echoing its LinkedId is written in every case. The eight response types are not answered. Each
 * is handed to the thread waiting for it by looking up a SendReceiveContext by LinkedId in the
 * SendReceiveManager singleton, storing the message there and setting its Synchronizer. Handler
 * exceptions are traced and swallowed, and wrong or unknown messages are only logged as warnings.
 */
namespace Obrotro.Portica
{
    using Obrotro.Portica.Base;
    using Obrotro.Utils.Diagnostics;
    using System.Reflection;
    using System.ServiceProcess;

    /// <summary>
    /// Interprets received Session Agent messages and directs them to the business object.
    /// Sends Pica service messages to the Session Agent.
    /// </summary>
    internal class SessionAgentFacade : CommunicationChannelFacade<SessionAgentServerConn>
    {
        /// <summary>
        /// Only traces entry and exit; nothing is recorded about the connection or session here.
        /// </summary>
        public override void ProcessConnectionRegistered(CommunicationChannelServerConn connection, int sessionId)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            functionTrace.Exit();
        }

        /// <summary>
        /// Interpret a received message and direct it to the appropriate SessionManager method.
        /// </summary>
        public override void ProcessReceiveMessage(CommunicationChannelServerConn connection,
                Message message)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Each branch below checks the type code and then uses an as cast, so a message whose
            // runtime class does not match its code ends in that branch's warning rather than an
            // InvalidCastException.
            if (message.MessageType == MessageTypes.MsgSessionChangeNotificationReq)
            {
                // Unpack the message.
                MsgSessionChangeNotificationReq messageSessionChangeEvent = message as MsgSessionChangeNotificationReq;

                if (messageSessionChangeEvent != null)
                {
                    // SessionChangeEvent, SessionId and LinkedId are read before the try blocks
                    // because both blocks use them; LinkedId is needed for the acknowledgment
                    // whatever the SessionManager does.
                    int sessionChangeEvent = messageSessionChangeEvent.SessionChangeEvent;
                    int sessionId = messageSessionChangeEvent.SessionId;
                    int linkedId = messageSessionChangeEvent.LinkedId;
                    // The raw int is logged before it is converted, so the trace shows the value
                    // exactly as received.
                    functionTrace.Log("Received MsgSessionChangeNotificationReq with sessionChangeEvent: {0} " +
                            "sessionId: {1} linkedId: {2}", sessionChangeEvent, sessionId, linkedId);

                    // Notify the SessionManager of a session logoff.
                    try
                    {
                        // Casting an int to the System.ServiceProcess enum never throws: 6 becomes
                        // SessionLogoff and is forwarded, 7 becomes SessionLock and is only
                        // logged, and an out-of-range value such as 42 stays 42 and is also
                        // ignored.
                        SessionChangeReason sessionChangeReason = (SessionChangeReason)sessionChangeEvent;

                        // Only logoff reaches the SessionManager; every other reason, including
                        // logon, lock and unlock, is dropped after logging.
                        if (sessionChangeReason == SessionChangeReason.SessionLogoff)
                        {
                            functionTrace.Log("Received MsgSessionChangeNotificationReq with sessionChangeReason: SessionLogoff => process");
                            Singleton<SessionManager>.Instance.OnSessionAgentSessionChange(sessionChangeReason, sessionId);
                        }
                        else
                        {
                            // An ignored reason is logged by its enum name, or by its number if no
                            // name matches, and the flow continues to the acknowledgment.
                            functionTrace.Log("Received MsgSessionChangeNotificationReq with sessionChangeReason: {0} => ignore", sessionChangeReason);
                        }
                    }
                    catch (System.Exception exception)
                    {
                        functionTrace.Except(exception);
                    }

                    // Send an acknowledgment back to the Session Agent.
                    try
                    {
                        // This block is separate from the one above, so the acknowledgment is
                        // written whether the reason was forwarded, ignored or caused an
                        // exception; it carries the request's LinkedId and nothing else.
                        MsgSessionChangeNotificationRsp messageSessionChangeEventRsp =
                                new MsgSessionChangeNotificationRsp();
                        messageSessionChangeEventRsp.LinkedId = linkedId;
                        functionTrace.Log("Sending MsgSessionChangeNotificationRsp with linkedId: {0}", linkedId);
                        connection.WriteMessage(messageSessionChangeEventRsp);
                    }
                    catch (System.Exception exception)
                    {
                        functionTrace.Except(exception);
                    }
                }
                else
                {
                    // Reached when the type code says session change but the object is another
                    // class; no acknowledgment is sent in that case, since no LinkedId could be
                    // read.
                    functionTrace.Log(FunctionTraceLevel.Warning, "Received message of message type: {0} within invalid " +
                            "runtime object of type: {1}", message.MessageType, message.GetType());
                }
            }
            else if (message.MessageType == MessageTypes.MsgLockWorkstationRsp)
            {
                // Unpack the message.
                MsgLockWorkstationRsp messageAppLockWorkstationRsp = message as MsgLockWorkstationRsp;

                // As in every response branch, nothing is sent back to the Session Agent; the
                // message only completes a pending exchange.
                if (messageAppLockWorkstationRsp != null)
                {
                    int linkedId = messageAppLockWorkstationRsp.LinkedId;
                    functionTrace.Log("Received MsgLockWorkstationRsp with linkedId: {0}", linkedId);

                    try
                    {
                        // Contains is checked before Retrieve; when no context is registered for
                        // the LinkedId the response is logged and dropped, and the branch ends
                        // without signalling anything.
                        if (Singleton<SendReceiveManager>.Instance.ContainsSendReceiveContext(linkedId))
                        {
                            SendReceiveContext sendReceiveContext = Singleton<SendReceiveManager>.Instance.
                                    RetrieveSendReceiveContext(linkedId);

                            // Append the received message to the SendReceiveContext and signal the blocked client thread to wake.
                            sendReceiveContext.MessageToReceive = messageAppLockWorkstationRsp;
                            // MessageToReceive is set before Set so that the thread released by
                            // the Synchronizer finds the response already stored; reversing the
                            // two lines could let it read MessageToReceive before the response is
                            // there.
                            sendReceiveContext.Synchronizer.Set();
                        }
                        else
                        {
                            functionTrace.Log("No SendReceiveContext associated with linkedId: {0} => expected if asynchronous LockWorkstation was requested", linkedId);
                        }
                    }
                    catch (System.Exception exception)
                    {
                        // An exception here, for example from the lookup, is traced and the
                        // response is discarded; the waiting thread is not signalled by this
                        // method.
                        functionTrace.Except(exception);
                    }
                }
                else
                {
                    functionTrace.Log(FunctionTraceLevel.Warning, "Received message of message type: {0} within invalid " +
                            "runtime object of type: {1}", message.MessageType, message.GetType());
                }
            }
            else if (message.MessageType == MessageTypes.MsgUserTokenHandleRsp)
            {
                // Unpack the message.
                MsgUserTokenHandleRsp messageUserTokenHandleRsp = message as MsgUserTokenHandleRsp;

                // Only the LinkedId is read from the user token response; the message itself is
                // what the waiting thread receives.
                if (messageUserTokenHandleRsp != null)
                {
                    int linkedId = messageUserTokenHandleRsp.LinkedId;
                    functionTrace.Log("Received MsgUserTokenHandleRsp with linkedId: {0}", linkedId);

                    try
                    {
                        // Unlike the LockWorkstation and WtsDisconnectSession branches, the
                        // context is retrieved without a Contains check; any exception from the
                        // lookup or from signalling is caught and traced below.
                        SendReceiveContext sendReceiveContext = Singleton<SendReceiveManager>.Instance.
                                RetrieveSendReceiveContext(linkedId);

                        // Append the received message to the SendReceiveContext and signal the blocked client thread to wake.
                        sendReceiveContext.MessageToReceive = messageUserTokenHandleRsp;
                        // Same order as the other response branches: store the message, then
                        // release the waiter.
                        sendReceiveContext.Synchronizer.Set();
                    }
                    catch (System.Exception exception)
                    {
                        functionTrace.Except(exception);
                    }
                }
                else
                {
                    functionTrace.Log(FunctionTraceLevel.Warning, "Received message of message type: {0} within invalid " +
                            "runtime object of type: {1}", message.MessageType, message.GetType());
                }
            }
            else if (message.MessageType == MessageTypes.MsgNotifyPrinterServiceRsp)
            {
                // Unpack the message.
                MsgNotifyPrinterServiceRsp messageSessionChangeEvent = message as MsgNotifyPrinterServiceRsp;

                if (messageSessionChangeEvent != null)
                {
                    // LinkedId is the only field read from the printer service response; the whole
                    // message object is passed to the waiter.
                    int linkedId = messageSessionChangeEvent.LinkedId;
                    functionTrace.Log("Received MsgNotifyPrinterServiceRsp with linkedId: {0}", linkedId);

                    try
                    {
                        // Direct retrieval, as in the user token branch; a failure here leaves the
                        // waiter unsignalled and is only traced.
                        SendReceiveContext sendReceiveContext = Singleton<SendReceiveManager>.Instance.
                                RetrieveSendReceiveContext(linkedId);

                        // Append the received message to the SendReceiveContext and signal the blocked client thread to wake.
                        sendReceiveContext.MessageToReceive = messageSessionChangeEvent;
                        // Signalling after storing lets the released thread read MessageToReceive
                        // at once.
                        sendReceiveContext.Synchronizer.Set();
                    }
                    catch (System.Exception exception)
                    {
                        functionTrace.Except(exception);
                    }
                }
                else
                {
                    functionTrace.Log(FunctionTraceLevel.Warning, "Received message of message type: {0} within invalid " +
                            "runtime object of type: {1}", message.MessageType, message.GetType());
                }
            }
            else if (message.MessageType == MessageTypes.MsgDisplayModalDialogRsp)
            {
                // Unpack the message.
                MsgDisplayModalDialogRsp messageDisplayModalDialogRsp = message as MsgDisplayModalDialogRsp;

                if (messageDisplayModalDialogRsp != null)
                {
                    // Only the LinkedId is read; the rest of the response is left untouched for
                    // the waiting thread.
                    int linkedId = messageDisplayModalDialogRsp.LinkedId;
                    functionTrace.Log("Received MsgDisplayModalDialogRsp with linkedId: {0}", linkedId);

                    try
                    {
                        SendReceiveContext sendReceiveContext = Singleton<SendReceiveManager>.Instance.
                                RetrieveSendReceiveContext(linkedId);

                        // Append the received message to the SendReceiveContext and signal the blocked client thread to wake.
                        sendReceiveContext.MessageToReceive = messageDisplayModalDialogRsp;
                        sendReceiveContext.Synchronizer.Set();
                    }
                    catch (System.Exception exception)
                    {
                        functionTrace.Except(exception);
                    }
                }
                else
                {
                    functionTrace.Log(FunctionTraceLevel.Warning, "Received message of message type: {0} within invalid " +
                            "runtime object of type: {1}", message.MessageType, message.GetType());
                }
            }
            else if (message.MessageType == MessageTypes.MsgNotifySessionDisconnectRsp)
            {
                // Unpack the message.
                MsgNotifySessionDisconnectRsp messageNotifySessionDisconnectRsp = message as MsgNotifySessionDisconnectRsp;

                if (messageNotifySessionDisconnectRsp != null)
                {
                    // Handled exactly like the other direct-retrieval responses: lookup by
                    // LinkedId, store, then Set.
                    int linkedId = messageNotifySessionDisconnectRsp.LinkedId;
                    functionTrace.Log("Received MsgNotifySessionDisconnectRsp with linkedId: {0}", linkedId);

                    try
                    {
                        SendReceiveContext sendReceiveContext = Singleton<SendReceiveManager>.Instance.
                                RetrieveSendReceiveContext(linkedId);

                        // Append the received message to the SendReceiveContext and signal the blocked client thread to wake.
                        sendReceiveContext.MessageToReceive = messageNotifySessionDisconnectRsp;
                        sendReceiveContext.Synchronizer.Set();
                    }
                    catch (System.Exception exception)
                    {
                        functionTrace.Except(exception);
                    }
                }
                else
                {
                    functionTrace.Log(FunctionTraceLevel.Warning, "Received message of message type: {0} within invalid " +
                            "runtime object of type: {1}", message.MessageType, message.GetType());
                }
            }
            else if (message.MessageType == MessageTypes.MsgInitiateSystemShutdownRsp)
            {
                // Unpack the message.
                MsgInitiateSystemShutdownRsp messageInitiateSystemShutdownRsp = message as MsgInitiateSystemShutdownRsp;

                if (messageInitiateSystemShutdownRsp != null)
                {
                    // The shutdown response is passed on without interpretation; this class draws
                    // no conclusion from its content.
                    int linkedId = messageInitiateSystemShutdownRsp.LinkedId;
                    functionTrace.Log("Received MsgInitiateSystemShutdownRsp with linkedId: {0}", linkedId);

                    try
                    {
                        SendReceiveContext sendReceiveContext = Singleton<SendReceiveManager>.Instance.
                                RetrieveSendReceiveContext(linkedId);

                        // Append the received message to the SendReceiveContext and signal the blocked client thread to wake.
                        sendReceiveContext.MessageToReceive = messageInitiateSystemShutdownRsp;
                        // The same store-then-Set pair; the waiting thread, not this class, acts
                        // on the shutdown response.
                        sendReceiveContext.Synchronizer.Set();
                    }
                    catch (System.Exception exception)
                    {
                        functionTrace.Except(exception);
                    }
                }
                else
                {
                    functionTrace.Log(FunctionTraceLevel.Warning, "Received message of message type: {0} within invalid " +
                             "runtime object of type: {1}", message.MessageType, message.GetType());
                }

            }
            else if (message.MessageType == MessageTypes.MsgWtsDisconnectSessionRsp)
            {
                // Unpack the message.
                MsgWtsDisconnectSessionRsp messageAppWtsDisconnectSessionRsp = message as MsgWtsDisconnectSessionRsp;

                // Like LockWorkstation, this response is tested for a registered context before
                // retrieval instead of assuming one exists.
                if (messageAppWtsDisconnectSessionRsp != null)
                {
                    int linkedId = messageAppWtsDisconnectSessionRsp.LinkedId;
                    functionTrace.Log("Received MsgWtsDisconnectSessionRsp with linkedId: {0}", linkedId);

                    try
                    {
                        // If Contains returns false the message is logged and dropped; only a
                        // registered context is filled and signalled.
                        if (Singleton<SendReceiveManager>.Instance.ContainsSendReceiveContext(linkedId))
                        {
                            SendReceiveContext sendReceiveContext = Singleton<SendReceiveManager>.Instance.
                                    RetrieveSendReceiveContext(linkedId);

                            // Append the received message to the SendReceiveContext and signal the blocked client thread to wake.
                            sendReceiveContext.MessageToReceive = messageAppWtsDisconnectSessionRsp;
                            // Signalled only after the message is stored, matching every other
                            // response branch.
                            sendReceiveContext.Synchronizer.Set();
                        }
                        else
                        {
                            functionTrace.Log("No SendReceiveContext associated with linkedId: {0} => expected if asynchronous WtsDisconnectSession was requested", linkedId);
                        }
                    }
                    catch (System.Exception exception)
                    {
                        functionTrace.Except(exception);
                    }
                }
                else
                {
                    functionTrace.Log(FunctionTraceLevel.Warning, "Received message of message type: {0} within invalid " +
                             "runtime object of type: {1}", message.MessageType, message.GetType());
                }

            }
            else if (message.MessageType == MessageTypes.MsgGetLastInputInfoRsp)
            {
                // Unpack the message.
                MsgGetLastInputInfoRsp messageGetLastInputInfoRsp = message as MsgGetLastInputInfoRsp;

                if (messageGetLastInputInfoRsp != null)
                {
                    // Last-input responses are routed by LinkedId alone; their payload is not read
                    // or logged here.
                    int linkedId = messageGetLastInputInfoRsp.LinkedId;
                    functionTrace.Log("Received MsgGetLastInputInfoRsp with linkedId: {0}", linkedId);

                    try
                    {
                        SendReceiveContext sendReceiveContext = Singleton<SendReceiveManager>.Instance.
                                RetrieveSendReceiveContext(linkedId);

                        // Append the received message to the SendReceiveContext and signal the blocked client thread to wake.
                        sendReceiveContext.MessageToReceive = messageGetLastInputInfoRsp;
                        sendReceiveContext.Synchronizer.Set();
                    }
                    catch (System.Exception exception)
                    {
                        functionTrace.Except(exception);
                    }
                }
                else
                {
                    functionTrace.Log(FunctionTraceLevel.Warning, "Received message of message type: {0} within invalid " +
                             "runtime object of type: {1}", message.MessageType, message.GetType());
                }

            }
            else
            {
                // Unknown types are only logged as warnings; nothing is sent and no
                // SendReceiveContext is touched.
                functionTrace.Log(FunctionTraceLevel.Warning, "Received unexpected message of message type: {0}", message.MessageType);
            }

            // Each branch catches its handler's exceptions inside its own try blocks, so a failed
            // lookup or write still falls through to this Exit trace.
            functionTrace.Exit();
        }
    }
}
