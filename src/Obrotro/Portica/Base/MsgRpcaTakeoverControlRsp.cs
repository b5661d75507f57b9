namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Winlogon hook to service: the answer to MsgRpcaTakeoverControlReq.
    /// </summary>
    public class MsgRpcaTakeoverControlRsp : Message
    {
        public MsgRpcaTakeoverControlRsp()
            : base(PFCMSG.PFCMSG_COM_RPCA_TAKEOVER_CONTROL_RSP)
        {
        }

        public RpcaResponseType ResponseCode { get; set; }
        public int SessionId { get; set; }
    }
}
