namespace Obrotro.Portica.Base
{
    /// <summary>
    /// The shutdown reason passed to the session agent (MsgInitiateSystemShutdownReq); the value of SHTDN_REASON_FLAG_PLANNED.
    /// </summary>
    [System.Flags]
    public enum ShutdownReasonFlags : uint
    {
        Planned = 0x80000000,
    }
}
