namespace Obrotro.Portica.Base
{
    /// <summary>
    /// The kind of session whose disconnect the session agent is told of (MsgNotifySessionDisconnectReq).
    /// </summary>
    public enum SessionType
    {
        UserSession = 0,
    }
}
