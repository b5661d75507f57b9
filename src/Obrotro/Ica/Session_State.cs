namespace Obrotro.Ica
{
    /// <summary>
    /// The state of a Windows session, as the session FSMs publish it
    /// in the per-session parameters (SessionParametersSetSessionState).
    /// </summary>
    public enum Session_State
    {
        Active = 0,
        Connect,
        Disconnected,
        Inactive,
        Ready,
        LoggedOn,
        LoggedOff
    }
}
