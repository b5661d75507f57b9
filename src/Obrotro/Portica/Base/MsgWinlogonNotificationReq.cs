namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Winlogon hook to service: a winlogon event in a session.
    /// </summary>
    public class MsgWinlogonNotificationReq : Message
    {
        public MsgWinlogonNotificationReq()
            : base(PFCMSG.PFCMSG_COM_WINLOGON_NOTIFICATION_REQ)
        {
        }

        public WinlogonNotificationType NotificationType { get; set; }
        public int SessionId { get; set; }
        public string UserSid { get; set; }
    }
}
