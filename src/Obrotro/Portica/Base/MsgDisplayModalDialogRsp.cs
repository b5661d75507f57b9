namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Session agent to service: the modal dialog was closed.
    /// </summary>
    public class MsgDisplayModalDialogRsp : Message
    {
        public MsgDisplayModalDialogRsp()
            : base(PFCMSG.PFCMSG_COM_DISPLAY_MODAL_DIALOG_RSP)
        {
        }
    }
}
