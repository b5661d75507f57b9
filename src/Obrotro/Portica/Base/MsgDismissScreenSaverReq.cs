namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Service to session agent, one way: dismiss the screen saver.
    /// </summary>
    public class MsgDismissScreenSaverReq : Message
    {
        public MsgDismissScreenSaverReq()
            : base(PFCMSG.PFCMSG_COM_DISMISS_SCREEN_SAVER_REQ)
        {
        }
    }
}
