using System.Runtime.InteropServices;

namespace Obrotro.Portica
{
    /// <summary>
    /// Input of the CDM_UNBIND device IOCTL: the session whose virtual channel drivers are unbound.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct IOCTL_CDM_UNBIND_INFO
    {
        public uint Status;
        public uint FaultParameter;
        public uint LogonId;
        public ulong IcaDeviceHandle;
        public uint ForceLevel;
        public uint TransportNameLength;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string TransportName;
    }
}
