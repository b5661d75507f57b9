namespace Obrotro.Portica.Base
{
    /// <summary>
    /// ICA interface client to service: asks for the reverse seamless applications of a session.
    /// </summary>
    public class MsgEnumRSAppsReq : Message
    {
        public MsgEnumRSAppsReq()
            : base(PFCMSG.PFCMSG_COM_ENUM_RSAPPS_REQ)
        {
        }

        public string SessionKey { get; set; }
    }
}
