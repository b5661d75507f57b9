namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Service to session agent, one way: start the user agent.
    /// </summary>
    public class MsgStartPicaUserAgent : Message
    {
        public MsgStartPicaUserAgent()
            : base(PFCMSG.PFCMSG_COM_START_PICA_USER_AGENT)
        {
        }
    }
}
