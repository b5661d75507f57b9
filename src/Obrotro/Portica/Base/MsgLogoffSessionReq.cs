namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Service to session agent, one way: log the session off.
    /// </summary>
    public class MsgLogoffSessionReq : Message
    {
        public MsgLogoffSessionReq()
            : base(PFCMSG.PFCMSG_COM_LOGOFF_SESSION_REQ)
        {
        }
    }
}
