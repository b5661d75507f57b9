namespace Obrotro.Ica
{
    /// <summary>
    /// The protocol a Windows session is reached through, as the session FSMs publish it
    /// in the per-session parameters (SessionParametersSetProtocol).
    /// </summary>
    public enum Protocol
    {
        None = 0,
        Console,
        Ica,
        Remote,
        ConsoleIca,
        Disconnected,
        Cdm,
        Unknown
    }
}
