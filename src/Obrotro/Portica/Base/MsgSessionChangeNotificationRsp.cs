namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Service to session agent: acknowledges MsgSessionChangeNotificationReq.
    /// </summary>
    public class MsgSessionChangeNotificationRsp : Message
    {
        public MsgSessionChangeNotificationRsp()
            : base(PFCMSG.PFCMSG_COM_SESSION_CHANGE_RSP)
        {
        }
    }
}
