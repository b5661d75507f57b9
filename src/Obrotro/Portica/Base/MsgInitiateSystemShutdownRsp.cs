namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Session agent to service: the result of InitiateSystemShutdown.
    /// </summary>
    public class MsgInitiateSystemShutdownRsp : Message
    {
        public MsgInitiateSystemShutdownRsp()
            : base(PFCMSG.PFCMSG_COM_INITIATE_SYSTEM_SHUTDOWN_RSP)
        {
        }

        public int Result { get; set; }
    }
}
