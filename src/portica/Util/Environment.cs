/*
 * Reports whether the process runs as 64-bit by checking for 8-byte pointers.
 */
using System;

namespace Obrotro.Portica.Util
{
    internal static class Environment
    {
        public static bool Is64BitProcess
        {
            get
            {
                return 8 == IntPtr.Size;
            }
        }
    }
}
