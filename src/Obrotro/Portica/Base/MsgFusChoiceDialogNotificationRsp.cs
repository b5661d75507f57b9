namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Service to FUS choice dialog hook: the choice was processed.
    /// </summary>
    public class MsgFusChoiceDialogNotificationRsp : Message
    {
        public MsgFusChoiceDialogNotificationRsp()
            : base(PFCMSG.PFCMSG_COM_FUS_CHOICE_DIALOG_NOTIFICATION_RSP)
        {
        }
    }
}
