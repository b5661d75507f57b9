// Stand-in for the Win32 SECURITY_ATTRIBUTES structure (minwinbase.h), as HotCache fills it for its shared section.
using System;
using System.Runtime.InteropServices;

namespace Obrotro.Utils.Kernel32
{
    [StructLayout(LayoutKind.Sequential)]
    public struct SECURITY_ATTRIBUTES
    {
        public uint Length;
        public IntPtr SecurityDescriptor;
        public bool InheritHandle;
    }
}
