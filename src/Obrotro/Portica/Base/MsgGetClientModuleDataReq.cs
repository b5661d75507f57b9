namespace Obrotro.Portica.Base
{
    /// <summary>
    /// DVC controller to service: asks for the ICA client's module data.
    /// </summary>
    public class MsgGetClientModuleDataReq : Message
    {
        public MsgGetClientModuleDataReq()
            : base(PFCMSG.PFCMSG_COM_GET_CLIENTMODULEDATAREQ)
        {
        }
    }
}
