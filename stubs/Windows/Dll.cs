// Stand-in for the Win32 library loading helper VirtualChannel uses (LoadLibrary/GetProcAddress with an exception on
// failure). Libraries are loaded for real with the host's loader (Kernel32 stand-in): a Windows network provider
// DLL does not load here and raises ApplicationException, which the caller catches.
using System;

namespace Obrotro.Utils.Kernel32
{
    public static class Dll
    {
        public static IntPtr LoadWin32Library(string libPath)
        {
            IntPtr module = Kernel32.LoadLibrary(libPath);
            if (module == IntPtr.Zero)
            {
                throw new ApplicationException("Failed to load library " + libPath + ", error: " + System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            }
            return module;
        }

        public static IntPtr GetProcAddress(IntPtr module, string procName)
        {
            return Kernel32.GetProcAddress(module, procName);
        }
    }
}
