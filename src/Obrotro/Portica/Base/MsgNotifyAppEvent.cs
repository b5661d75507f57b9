namespace Obrotro.Portica.Base
{
    /// <summary>
    /// ICA interface client to service, one way: a seamless application was launched or killed.
    /// </summary>
    public class MsgNotifyAppEvent : Message
    {
        public MsgNotifyAppEvent()
            : base(PFCMSG.PFCMSG_COM_NOTIFY_APP_EVENT)
        {
        }

        public string BrowserName { get; set; }
        public AppEventNotificationType NotificationType { get; set; }
        public int SessionId { get; set; }
    }
}
