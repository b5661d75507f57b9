namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Service to winlogon hook: acknowledges MsgWinlogonNotificationReq.
    /// </summary>
    public class MsgWinlogonNotificationRsp : Message
    {
        public MsgWinlogonNotificationRsp()
            : base(PFCMSG.PFCMSG_COM_WINLOGON_NOTIFICATION_RSP)
        {
        }
    }
}
