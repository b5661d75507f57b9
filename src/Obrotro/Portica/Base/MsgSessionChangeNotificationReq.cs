namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Session agent to service: a session change (a SessionChangeReason value) seen in the agent's session.
    /// </summary>
    public class MsgSessionChangeNotificationReq : Message
    {
        public MsgSessionChangeNotificationReq()
            : base(PFCMSG.PFCMSG_COM_SESSION_CHANGE_REQ)
        {
        }

        public int SessionChangeEvent { get; set; }
        public int SessionId { get; set; }
    }
}
