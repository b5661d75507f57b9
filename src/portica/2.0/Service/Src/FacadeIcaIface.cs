/*
 * Routes seamless application messages arriving over a connection to SeamlessAppManager.
 * ProcessReceiveMessage checks the type number, confirms the runtime class with `as`, and calls
 * the matching manager method. The two request types are passed along with their connection, while
 * the app event notification is passed alone. Unmatched type numbers and mismatched request
 * objects are logged as errors.
 */
using System.Reflection;

using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    #region IcaIfaceFacade

    /// <summary>
    /// Implements IcaIface specific message handling.
    /// </summary>
    internal class IcaIfaceFacade : CommunicationChannelFacade<IcaIfaceServerConn>
    {
        #region Constructors

        /// <summary>
        /// Default constructor.
        /// </summary>
        public IcaIfaceFacade()
        {
        }

        #endregion

        #region Other Methods

        /// <summary>
        /// Processing for connection (must provide for config facade as not taken care of in base class)
        /// </summary>
        public override void ProcessConnectionRegistered(CommunicationChannelServerConn connection, int sessionId)
        {
            // Only traces entry and exit; registering a connection changes nothing here.
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            ft.Exit();
        }

        /// <summary>
        /// Processes the receipt of the specified message.
        /// </summary>
        public override void ProcessReceiveMessage(CommunicationChannelServerConn connection, Message message)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());


            // Specific message processing.
            if (message.MessageType == (int)PorticaCommMessageType.AppLaunchInfoReq)
            {
                MsgAppLaunchInfoReq msgAppLaunchInfoReq = message as MsgAppLaunchInfoReq;
                if (msgAppLaunchInfoReq != null)
                {
                    // The connection is passed with the request; the notify-event path below
                    // passes no connection.
                    SeamlessAppManager.ProcessMessageAppLaunchInfoReq(connection, msgAppLaunchInfoReq);
                }
                else
                {
                    ft.Log(FunctionTraceLevel.Error, "Received message of message type: {0} within invalid runtime object of type: {1}", message.MessageType, message.GetType());
                }
            }
            else if (message.MessageType == (int)PorticaCommMessageType.NotifyAppEvent)
            {
                MsgNotifyAppEvent msgNotifyAppEvent = message as MsgNotifyAppEvent;
                if (msgNotifyAppEvent != null)
                {
                    // Only the event is passed. If the cast fails, this branch drops the message
                    // without logging, unlike the two request branches.
                    SeamlessAppManager.ProcessMessageNotifyAppEvent(msgNotifyAppEvent);
                }
            }
            else if (message.MessageType == (int)PorticaCommMessageType.EnumRSAppsReq)
            {
                MsgEnumRSAppsReq msgEnumRSAppsReq = message as MsgEnumRSAppsReq;
                if (msgEnumRSAppsReq != null)
                {
                    // Same pattern as the launch-info request: the connection is forwarded with
                    // the enumeration request.
                    SeamlessAppManager.ProcessMessageEnumRSAppsReq(connection, msgEnumRSAppsReq);
                }
                else
                {
                    ft.Log(FunctionTraceLevel.Error, "Received message of message type: {0} within invalid runtime object of type: {1}", message.MessageType, message.GetType());
                }
            }
            else
            {
                // Any other type number is only logged; nothing is forwarded.
                ft.Log(FunctionTraceLevel.Error, "Received unexpected message of message type: {0}", message.MessageType);
            }

            ft.Exit();
        }

        #endregion
    }

    #endregion
}
