namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Service to session agent: the session is about to be disconnected.
    /// </summary>
    public class MsgNotifySessionDisconnectReq : Message
    {
        public MsgNotifySessionDisconnectReq(SessionType sessionType, int sessionId)
            : base(PFCMSG.PFCMSG_COM_NOTIFY_SESSION_DISCONNECT_REQ)
        {
            SessionType = sessionType;
            SessionId = sessionId;
        }

        public SessionType SessionType { get; set; }
        public int SessionId { get; set; }
    }
}
