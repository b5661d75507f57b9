namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// Auto client reconnect event logging policy (ICAPolicies ACRLogEvents).
    /// </summary>
    public enum ACRLogEventsEnum
    {
        Off = 0,
        On = 1,
    }
}
