namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Session agent to service: the session is disconnected.
    /// </summary>
    public class MsgWtsDisconnectSessionRsp : Message
    {
        public MsgWtsDisconnectSessionRsp()
            : base(PFCMSG.PFCMSG_COM_WTS_DISCONNECT_SESSION_RSP)
        {
        }
    }
}
