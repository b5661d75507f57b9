using System;

namespace Obrotro.StackControlService
{
    /// <summary>
    /// Protocols the stack reports to the broker agent in QueryStackCapabilities; the values are added together.
    /// </summary>
    [Flags]
    public enum SUPPORTED_PROTOCOLS
    {
        SUPPORTED_PROTOCOLS_ICA = 0x1,
        SUPPORTED_PROTOCOLS_RDP = 0x2
    }
}
