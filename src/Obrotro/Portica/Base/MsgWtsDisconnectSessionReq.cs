namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Service to session agent: disconnect the given session.
    /// </summary>
    public class MsgWtsDisconnectSessionReq : Message
    {
        public MsgWtsDisconnectSessionReq(int sessionId, bool synchronous)
            : base(PFCMSG.PFCMSG_COM_WTS_DISCONNECT_SESSION_REQ)
        {
            SessionId = sessionId;
            Synchronous = synchronous;
        }

        public int SessionId { get; set; }
        public bool Synchronous { get; set; }
    }
}
