// Stand-in for the thread's Win32 last-error value (kernel32 SetLastError).
// The managed Windows stand-ins set it when they fail, so that callers reading Marshal.GetLastWin32Error()
// see the error of the failed call and not a stale value. Under Mono on Linux the last error is errno,
// captured after a P/Invoke declared with SetLastError=true.
using System;
using System.Runtime.InteropServices;

namespace Obrotro.Utils.Kernel32
{
    internal static class LastError
    {
        public const int ERROR_SUCCESS = 0;
        public const int ERROR_ACCESS_DENIED = 5;
        public const int ERROR_INVALID_HANDLE = 6;
        public const int ERROR_NOT_ENOUGH_MEMORY = 8;
        public const int ERROR_NOT_SUPPORTED = 50;
        public const int ERROR_INVALID_PARAMETER = 87;
        public const int ERROR_MOD_NOT_FOUND = 126;
        public const int ERROR_PROC_NOT_FOUND = 127;
        public const int ERROR_ALREADY_EXISTS = 183;
        public const int ERROR_NONE_MAPPED = 1332;
        public const int ERROR_INVALID_SID = 1337;
        public const int RPC_S_SERVER_UNAVAILABLE = 1722;
        public const int ERROR_CTX_WINSTATION_NOT_FOUND = 7022;

        [DllImport("libc", EntryPoint = "__errno_location")]
        private static extern IntPtr ErrnoLocation();

        [DllImport("libc", EntryPoint = "getpid", SetLastError = true)]
        private static extern int GetPid();

        /// <summary>Makes <paramref name="code"/> the value Marshal.GetLastWin32Error() returns on this thread.</summary>
        public static void Set(int code)
        {
            try
            {
                Marshal.WriteInt32(ErrnoLocation(), code);
                GetPid();
            }
            catch (Exception)
            {
                // Not on glibc: the last error stays as it is.
            }
        }
    }
}
