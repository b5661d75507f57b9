/*
 * Gives a Windows service a SID type through the Service Control Manager. AddServiceSid first
 * resolves the fixed SID to an account name and then opens the SCM and the named service. It calls
 * CheckServiceHasSid, which reads the current SID info with QueryServiceConfig2, and writes the
 * new type with ChangeServiceConfig2 only when that check fails. Every failure is raised as
 * PorticaInstallException with a resource message, and both handles are closed in a finally block.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Obrotro.Portica.Properties;
using Obrotro.Utils.Kernel32;

namespace Obrotro.Portica
{
    public class ServiceControl
    {
        private const string svcDomainSid = "S-1-5-80";

        /// <summary>
        /// RESTRICTED (3) contains the UNRESTRICTED bit (1), so the bitwise test in
        /// CheckServiceHasSid treats a restricted service as already having an unrestricted SID.
        /// </summary>
        [Flags]
        public enum SERVICE_SID_TYPE
        {
            SERVICE_SID_TYPE_NONE = 0,
            SERVICE_SID_TYPE_UNRESTRICTED = 1,
            SERVICE_SID_TYPE_RESTRICTED = 3
        }

        /// <summary>
        /// Returns false when the query fails, so a failed read leads the caller to rewrite the
        /// configuration.
        /// </summary>
        private static bool CheckServiceHasSid(IntPtr hService, SERVICE_SID_TYPE sidType)
        {
            bool found = false;
            ServiceControlManager.SERVICE_SID_INFO s1 = new ServiceControlManager.SERVICE_SID_INFO();
            IntPtr infoBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(s1));
            uint outSvcSidInfoSize;

            bool success =
                ServiceControlManager.QueryServiceConfig2(
                    hService,
                    ServiceControlManager.SERVICE_CONFIG_SERVICE_SID_INFO,
                    infoBuffer,
                    Marshal.SizeOf(s1),
                    out outSvcSidInfoSize);

            if (success)
            {
                s1 = (ServiceControlManager.SERVICE_SID_INFO)Marshal.PtrToStructure(infoBuffer, typeof(ServiceControlManager.SERVICE_SID_INFO));

                // NONE is zero, so it is matched by exact equality rather than by the bitmask
                // test.
                if (s1.dwServiceSidType == (uint)sidType && sidType == SERVICE_SID_TYPE.SERVICE_SID_TYPE_NONE)
                {
                    found = true;
                }
                else if ((s1.dwServiceSidType & (uint)sidType) == (uint)sidType)
                {
                    // Example: stored 3 and requested 1 gives 3&1=1, so it is found. Stored 1 and
                    // requested 3 gives 1&3=1≠3, so it is not found and the caller rewrites it.
                    found = true;
                }
            }

            // The unmanaged buffer is freed whether or not the query succeeded.
            Marshal.FreeHGlobal(infoBuffer);

            return found;
        }
        
        public static void AddServiceSid(string svcName, SERVICE_SID_TYPE sidType)
        {
            string accountName = string.Empty;
            string domainName = string.Empty;

            // The SID lookup must succeed before any SCM handle is opened; otherwise the method
            // throws.
            if (!Authorization.GetAccountNameFromSid(svcDomainSid, ref accountName, ref domainName))
            {
                throw new PorticaInstallException(Resources.Install_AddSvcSidError);
            }

            IntPtr hScm = (IntPtr)0; // Service Control Manager handle.
			IntPtr hSvc = (IntPtr)0; // Service handle.

            try
            {
                // Null machine and database names target the local, default SCM database.
                hScm = ServiceControlManager.OpenSCManager(null, null, ServiceControlManager.SC_MANAGER_ALL_ACCESS);

                if (hScm == (IntPtr)0)
                {
                    throw new PorticaInstallException(Resources.Install_OpenSCMError);
                }

                // The service is opened with change-config access, which ChangeServiceConfig2
                // below requires.
                hSvc = ServiceControlManager.OpenService(hScm, svcName, ServiceControlManager.SERVICE_CHANGE_CONFIG);

                if (hSvc == (IntPtr)0)
                {
                    throw new PorticaInstallException(Resources.Install_OpenSvcError);
                }

                if (!CheckServiceHasSid(hSvc, sidType))
                {
                    ServiceControlManager.SERVICE_SID_INFO s1 = new ServiceControlManager.SERVICE_SID_INFO();
                    s1.dwServiceSidType = (uint)sidType;

                    IntPtr inputBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(s1));
                    // false is passed because the buffer is freshly allocated and holds no earlier
                    // structure to release.
                    Marshal.StructureToPtr(s1, inputBuffer, false);

                    bool success = ServiceControlManager.ChangeServiceConfig2(hSvc, ServiceControlManager.SERVICE_CONFIG_SERVICE_SID_INFO, inputBuffer);
                    // The buffer is freed before the result is checked, so the throw below does
                    // not leave it allocated.
                    Marshal.FreeHGlobal(inputBuffer);
                    if (!success)
                    {
                        throw new PorticaInstallException(Resources.Install_AddSvcSidError);
                    }
                }
            }
            finally
            {
                // Runs on every exit path, including throws; a handle whose open was never reached
                // is still zero here.
                ServiceControlManager.CloseServiceHandle(hScm);
                ServiceControlManager.CloseServiceHandle(hSvc);
            }
        }
    }
}
