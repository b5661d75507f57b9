namespace Obrotro.Portica.Base
{
    /// <summary>
    /// FUS choice dialog hook to service: the user's choice.
    /// </summary>
    public class MsgFusChoiceDialogNotificationReq : Message
    {
        public MsgFusChoiceDialogNotificationReq()
            : base(PFCMSG.PFCMSG_COM_FUS_CHOICE_DIALOG_NOTIFICATION_REQ)
        {
        }

        public FusChoiceDialogNotificationType NotificationType { get; set; }
        public int SessionId { get; set; }
    }
}
