// Stand-in for advapi32's service control manager calls (OpenSCManager, OpenService, QueryServiceConfig2,
// ChangeServiceConfig2, CloseServiceHandle) as ServiceControl's -addservice path uses them.
// There is no Windows service control manager on Linux: opening it fails with RPC_S_SERVER_UNAVAILABLE,
// and every call on a service handle fails with ERROR_INVALID_HANDLE.
using System;
using System.Runtime.InteropServices;

namespace Obrotro.Utils.Kernel32
{
    public static class ServiceControlManager
    {
        public const uint SC_MANAGER_ALL_ACCESS = 0xF003F;
        public const uint SERVICE_CHANGE_CONFIG = 0x0002;
        public const uint SERVICE_CONFIG_SERVICE_SID_INFO = 5;

        [StructLayout(LayoutKind.Sequential)]
        public struct SERVICE_SID_INFO
        {
            public uint dwServiceSidType;
        }

        public static IntPtr OpenSCManager(string machineName, string databaseName, uint desiredAccess)
        {
            LastError.Set(LastError.RPC_S_SERVER_UNAVAILABLE);
            return IntPtr.Zero;
        }

        public static IntPtr OpenService(IntPtr scManager, string serviceName, uint desiredAccess)
        {
            LastError.Set(LastError.ERROR_INVALID_HANDLE);
            return IntPtr.Zero;
        }

        public static bool QueryServiceConfig2(IntPtr service, uint infoLevel, IntPtr buffer, int bufferSize, out uint bytesNeeded)
        {
            bytesNeeded = 0;
            LastError.Set(LastError.ERROR_INVALID_HANDLE);
            return false;
        }

        public static bool ChangeServiceConfig2(IntPtr service, uint infoLevel, IntPtr info)
        {
            LastError.Set(LastError.ERROR_INVALID_HANDLE);
            return false;
        }

        public static bool CloseServiceHandle(IntPtr scObject)
        {
            LastError.Set(LastError.ERROR_INVALID_HANDLE);
            return false;
        }
    }
}
