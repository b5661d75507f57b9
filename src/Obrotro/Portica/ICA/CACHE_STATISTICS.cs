using System;
using System.Runtime.InteropServices;

namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// Cache statistics part of PROTOCOLSTATUS: protocol type and length, then ICA or TShare cache data.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CACHE_STATISTICS
    {
        [StructLayout(LayoutKind.Explicit)]
        public struct SPECIFIC
        {
            [FieldOffset(0)]
            public ICA_CACHE IcaCacheStats;
            [FieldOffset(0)]
            public TSHARE_CACHE TShareCacheStats;
        }

        public UInt16 ProtocolType;
        public UInt16 Length;
        public SPECIFIC Specific;
    }
}
