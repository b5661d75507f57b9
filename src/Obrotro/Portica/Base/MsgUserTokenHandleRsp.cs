namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Session agent to service: the user token handle.
    /// </summary>
    public class MsgUserTokenHandleRsp : Message
    {
        public MsgUserTokenHandleRsp()
            : base(PFCMSG.PFCMSG_COM_UP_GET_USER_TOKEN_HANDLE_RSP)
        {
        }

        public long Handle { get; set; }
    }
}
