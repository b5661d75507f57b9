namespace Obrotro.Portica.Base
{
    /// <summary>
    /// The winlogon hook's answer to a Remote PC access request (MsgRpcaTakeoverControlRsp).
    /// </summary>
    public enum RpcaResponseType
    {
        Success = 0,
        SuccessPreempted = 1,
        Accept = 2,
        Deny = 3,
        PromptingCad = 4,
        DisconnectedByCad = 5,
        NoLocalUser = 6,
        GrantSuccess = 7,
        GrantFailure = 8,
    }
}
