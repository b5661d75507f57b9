namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Service to DVC controller: the ICA client's module data (empty without an ICA session).
    /// </summary>
    public class MsgGetClientModuleDataRsp : Message
    {
        public MsgGetClientModuleDataRsp(byte[] data)
            : base(PFCMSG.PFCMSG_COM_GET_CLIENTMODULEDATARSP)
        {
            Data = data;
        }

        public byte[] Data { get; set; }
    }
}
