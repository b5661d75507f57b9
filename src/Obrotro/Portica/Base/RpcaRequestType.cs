namespace Obrotro.Portica.Base
{
    /// <summary>
    /// What the service asks of the winlogon hook for Remote PC access (MsgRpcaTakeoverControlReq).
    /// </summary>
    public enum RpcaRequestType
    {
        TakeoverRequest = 0,
        ReleaseDesktopRequest = 1,
    }
}
