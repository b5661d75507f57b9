namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Session agent to service: acknowledges MsgNotifySessionDisconnectReq.
    /// </summary>
    public class MsgNotifySessionDisconnectRsp : Message
    {
        public MsgNotifySessionDisconnectRsp()
            : base(PFCMSG.PFCMSG_COM_NOTIFY_SESSION_DISCONNECT_RSP)
        {
        }
    }
}
