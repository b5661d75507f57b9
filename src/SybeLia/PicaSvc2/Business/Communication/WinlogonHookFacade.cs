/*
 * Handles messages from the Winlogon hook channel, dispatching on the MessageType code. A Winlogon
 * notification request is forwarded with its session and user SID to the SessionManager singleton
 * and then answered with a response echoing its LinkedId. Each of these two steps has its own try
 * block, so a failure in the first does not stop the reply. An Rpca takeover control response is
 * forwarded straight to the SessionManager rather than to a waiting SendReceiveContext, and
 * nothing is sent back for it. Other types, or objects whose class does not match their code, are
 * only logged as warnings.
 */
namespace Obrotro.Portica
{
    using Obrotro.Portica.Base;
    using Obrotro.Utils.Diagnostics;
    using System.Reflection;

    /// <summary>
    /// Interprets received Winlogon Hook messages and directs them to the business object.
    /// </summary>
    internal class WinlogonHookFacade : CommunicationChannelFacade<WinlogonHookServerConn>
    {
        /// <summary>
        /// Only traces entry and exit; nothing per connection is set up here.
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

            // Type code first, then an as cast; a mismatch between the two lands in the warning of
            // the inner else.
            if (message.MessageType == MessageTypes.MsgWinlogonNotificationReq)
            {
                // Unpack the message.
                MsgWinlogonNotificationReq messageWinlogonNotificationReq = message as MsgWinlogonNotificationReq;

                if (messageWinlogonNotificationReq != null)
                {
                    WinlogonNotificationType winlogonNotificationType = messageWinlogonNotificationReq.
                            NotificationType;
                    int sessionId = messageWinlogonNotificationReq.SessionId;
                    // The user SID string is passed on as received; it is logged in full and not
                    // validated here.
                    string userSid = messageWinlogonNotificationReq.UserSid;
                    int linkedId = messageWinlogonNotificationReq.LinkedId;
                    functionTrace.Log("Received MsgWinlogonNotificationReq with notificationType: {0} sessionId: {1} " +
                            "userSid: {2} linkedId: {3}", winlogonNotificationType, sessionId, userSid, linkedId);

                    try
                    {
                        Singleton<SessionManager>.Instance.OnWinlogonHookNotification(
                            winlogonNotificationType, sessionId, userSid);
                    }
                    catch (System.Exception exception)
                    {
                        functionTrace.Except(exception);
                    }

                    // Written even if OnWinlogonHookNotification threw, since that exception was
                    // caught above; the response carries only the echoed LinkedId.
                    try
                    {
                        MsgWinlogonNotificationRsp messageWinlogonNotificationRsp =
                                new MsgWinlogonNotificationRsp();
                        messageWinlogonNotificationRsp.LinkedId = linkedId;
                        functionTrace.Log("Sending MsgWinlogonNotificationRsp with linkedId: {0}", linkedId);
                        connection.WriteMessage(messageWinlogonNotificationRsp);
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
            else if (message.MessageType == MessageTypes.MsgRpcaTakeoverControlRsp)
            {
                // Unpack the message.
                MsgRpcaTakeoverControlRsp messageRpcaTakeoverControlRsp = message as MsgRpcaTakeoverControlRsp;

                if (messageRpcaTakeoverControlRsp != null)
                {
                    // The response code and session id go straight to the SessionManager; unlike
                    // the Session Agent responses, no LinkedId is read and no SendReceiveContext
                    // is involved.
                    RpcaResponseType rpcaResponseType =
                            messageRpcaTakeoverControlRsp.ResponseCode;
                    int sessionId = messageRpcaTakeoverControlRsp.SessionId;
                    functionTrace.Log("Received MsgRpcaTakeoverControlRsp with response code: {0} for session: {1}",
                            rpcaResponseType, sessionId);

                    // A failure in OnRpcaTakeoverControl is traced and swallowed; no reply is
                    // written for this response in any case.
                    try
                    {
                        Singleton<SessionManager>.Instance.OnRpcaTakeoverControl(
                            rpcaResponseType, sessionId);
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
                // Unknown types get no reply.
                functionTrace.Log(FunctionTraceLevel.Warning, "Received unexpected message of message type: {0}", message.MessageType);
            }

            functionTrace.Exit();
        }
    }
}
