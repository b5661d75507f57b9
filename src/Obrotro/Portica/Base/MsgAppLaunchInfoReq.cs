namespace Obrotro.Portica.Base
{
    /// <summary>
    /// ICA interface client to service: asks for the launch details of a published application.
    /// </summary>
    public class MsgAppLaunchInfoReq : Message
    {
        public MsgAppLaunchInfoReq()
            : base(PFCMSG.PFCMSG_COM_GET_APPLAUNCHINFO_REQ)
        {
        }

        public string BrowserName { get; set; }
    }
}
