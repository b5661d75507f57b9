using System.Runtime.InteropServices;

namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// Transport address of a stack: byte 0 = address family, bytes 2-3 = port (network order),
    /// bytes 4.. = the IPv4 (4) or IPv6 (16) address.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ICA_STACK_ADDRESS
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = ICA_CONST.STACK_ADDRESS_LENGTH)]
        public byte[] Address;
    }
}
