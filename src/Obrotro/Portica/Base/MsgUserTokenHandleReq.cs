namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Service to session agent: asks for the user token handle duplicated into the target process.
    /// </summary>
    public class MsgUserTokenHandleReq : Message
    {
        public MsgUserTokenHandleReq(int targetProcessId)
            : base(PFCMSG.PFCMSG_COM_UP_GET_USER_TOKEN_HANDLE_REQ)
        {
            TargetProcessId = targetProcessId;
        }

        public int TargetProcessId { get; set; }
    }
}
