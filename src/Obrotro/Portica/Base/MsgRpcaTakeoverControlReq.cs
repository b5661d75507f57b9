namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Service to winlogon hook: take over or release the desktop for Remote PC access.
    /// </summary>
    public class MsgRpcaTakeoverControlReq : Message
    {
        public MsgRpcaTakeoverControlReq(RpcaRequestType requestType)
            : base(PFCMSG.PFCMSG_COM_RPCA_TAKEOVER_CONTROL_REQ)
        {
            RequestType = requestType;
        }

        public RpcaRequestType RequestType { get; set; }
    }
}
