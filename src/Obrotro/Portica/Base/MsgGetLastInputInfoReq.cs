namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Service to session agent: asks for the time of the session's last input.
    /// </summary>
    public class MsgGetLastInputInfoReq : Message
    {
        public MsgGetLastInputInfoReq(int sessionId)
            : base(PFCMSG.PFCMSG_COM_GET_LAST_INPUT_INFO_REQ)
        {
            SessionId = sessionId;
        }

        public int SessionId { get; set; }
    }
}
