/*
 * Gives plain int constants for the type ids that callers compare with Message.MessageType, both
 * request and response ids. Each is taken from the matching PFCMSG value, so the two sets cannot
 * drift apart.
 */
namespace Obrotro.Portica.Base
{
    /// <summary>
    /// The type ids the session agent, winlogon hook and FUS dialog hook facades compare with (same values as PFCMSG).
    /// </summary>
    public static class MessageTypes
    {
        /// <summary>
        /// As constants, these values are copied into any assembly that uses them, so a changed
        /// PFCMSG value reaches such an assembly only when it is rebuilt.
        /// </summary>
        public const int MsgSessionChangeNotificationReq = (int)PFCMSG.PFCMSG_COM_SESSION_CHANGE_REQ;
        public const int MsgLockWorkstationRsp = (int)PFCMSG.PFCMSG_COM_LOCKWORKSTATION_RSP;
        public const int MsgUserTokenHandleRsp = (int)PFCMSG.PFCMSG_COM_UP_GET_USER_TOKEN_HANDLE_RSP;
        public const int MsgNotifyPrinterServiceRsp = (int)PFCMSG.PFCMSG_COM_NOTIFY_PRINTER_SERVICE_RSP;
        public const int MsgDisplayModalDialogRsp = (int)PFCMSG.PFCMSG_COM_DISPLAY_MODAL_DIALOG_RSP;
        public const int MsgNotifySessionDisconnectRsp = (int)PFCMSG.PFCMSG_COM_NOTIFY_SESSION_DISCONNECT_RSP;
        public const int MsgInitiateSystemShutdownRsp = (int)PFCMSG.PFCMSG_COM_INITIATE_SYSTEM_SHUTDOWN_RSP;
        public const int MsgWtsDisconnectSessionRsp = (int)PFCMSG.PFCMSG_COM_WTS_DISCONNECT_SESSION_RSP;
        public const int MsgGetLastInputInfoRsp = (int)PFCMSG.PFCMSG_COM_GET_LAST_INPUT_INFO_RSP;
        public const int MsgWinlogonNotificationReq = (int)PFCMSG.PFCMSG_COM_WINLOGON_NOTIFICATION_REQ;
        public const int MsgRpcaTakeoverControlRsp = (int)PFCMSG.PFCMSG_COM_RPCA_TAKEOVER_CONTROL_RSP;
        public const int MsgFusChoiceDialogNotificationReq = (int)PFCMSG.PFCMSG_COM_FUS_CHOICE_DIALOG_NOTIFICATION_REQ;
    }
}
