/*
 * Handles messages arriving on the Fast User Switching choice dialog hook channel. A notification
 * request is checked, passed to the SessionManager singleton, and then answered with a response
 * carrying the same LinkedId. Forwarding and answering sit in separate try blocks, so a failure
 * inside the SessionManager is only traced and the hook still gets its reply. Any other message
 * type, or a type code whose object is not the matching class, is logged as a warning and nothing
 * is sent back.
 */
namespace Obrotro.Portica
{
    using Obrotro.Portica.Base;
    using Obrotro.Utils.Diagnostics;
    using System.Reflection;

    /// <summary>
    /// Interprets received Fast User Switching Choice Dialog Hook messages and directs them to the business object.
    /// </summary>
    internal class FusChoiceDialogHookFacade : CommunicationChannelFacade<FusChoiceDialogHookServerConn>
    {
        /// <summary>
        /// Only traces entry and exit; the class keeps no per-connection or per-session state.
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

            // The type code is tested first and the as cast after it, so a message whose code and
            // runtime class disagree falls to the warning in the inner else branch instead of
            // throwing.
            if (message.MessageType == MessageTypes.MsgFusChoiceDialogNotificationReq)
            {
                // Unpack the message.
                MsgFusChoiceDialogNotificationReq messageFusChoiceDialogNotificationReq = message as MsgFusChoiceDialogNotificationReq;

                if (messageFusChoiceDialogNotificationReq != null)
                {
                    FusChoiceDialogNotificationType fusChoiceDialogNotificationType = messageFusChoiceDialogNotificationReq.
                            NotificationType;
                    int sessionId = messageFusChoiceDialogNotificationReq.SessionId;
                    int linkedId = messageFusChoiceDialogNotificationReq.LinkedId;
                    functionTrace.Log("Received MsgFusChoiceDialogNotificationReq with notificationType: {0} sessionId: {1} " +
                            "linkedId: {2}", fusChoiceDialogNotificationType, sessionId, linkedId);

                    // Exceptions from the SessionManager are traced and swallowed here so that
                    // control still reaches the response block below.
                    try
                    {
                        Singleton<SessionManager>.Instance.OnFusChoiceDialogHookNotification(
                            fusChoiceDialogNotificationType, sessionId);
                    }
                    catch (System.Exception exception)
                    {
                        functionTrace.Except(exception);
                    }

                    try
                    {
                        // The only field set on the response is the request's LinkedId, echoed
                        // back unchanged; it is written even when the forwarding above failed.
                        MsgFusChoiceDialogNotificationRsp messageFusChoiceDialogNotificationRsp =
                                new MsgFusChoiceDialogNotificationRsp();
                        messageFusChoiceDialogNotificationRsp.LinkedId = linkedId;
                        functionTrace.Log("Sending MsgFusChoiceDialogNotificationRsp with linkedId: {0}", linkedId);
                        connection.WriteMessage(messageFusChoiceDialogNotificationRsp);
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
                // Unknown types get no response.
                functionTrace.Log(FunctionTraceLevel.Warning, "Received unexpected message of message type: {0}", message.MessageType);
            }

            functionTrace.Exit();
        }
    }
}
