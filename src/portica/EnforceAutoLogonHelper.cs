/*
 * Decides whether the machine has any credential provider registered beyond the ones that ship
 * with the operating system. The OS version selects a set of known default provider GUIDs, and the
 * registry check compares each subkey under the machine's Credential Providers key against that
 * set. The answer is computed on the first read of Has3rdPartyCredentialProviderInstalled and kept
 * in two static fields for the life of the process.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica 
{
	class EnforceAutoLogonHelper 
	{
        #region Variables and properties

        /// <summary>
        /// Set only after the cached result is stored; volatile reads and writes keep that order
        /// visible to other threads, so a reader that sees this true also sees the result.
        /// </summary>
        static volatile bool _bHas3rdPartyCredentialProviderInstalledAlreadyCalled = false;
        static volatile bool _bHas3rdPartyCredentialProviderInstalledCachedResult = false;

        public static bool Has3rdPartyCredentialProviderInstalled
        {
            get
            {
                FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                if (_bHas3rdPartyCredentialProviderInstalledAlreadyCalled)
                {
                    trace.Log("3rd party Credential Provider installed: {0}", _bHas3rdPartyCredentialProviderInstalledCachedResult? "true" : "false");
                    trace.Exit();
                    return _bHas3rdPartyCredentialProviderInstalledCachedResult;
                }

                OperatingSystem osVersion = Environment.OSVersion;
                // Only major version 6 is matched: minor 0 uses the Vista set, 1 the Windows 7
                // set, 2 or higher the Windows 8 set; any other major version, such as 10, yields
                // false without reading the registry.
                if ((osVersion.Version.Major == 6) && (osVersion.Version.Minor == 0))
                {
                    _bHas3rdPartyCredentialProviderInstalledCachedResult = VistaHas3rdPartyCredentialProviderInstalled();
                }
                else if ((osVersion.Version.Major == 6) && (osVersion.Version.Minor == 1))
                {
                    _bHas3rdPartyCredentialProviderInstalledCachedResult = Win7Has3rdPartyCredentialProviderInstalled();
                }
                else if ((osVersion.Version.Major == 6) && (osVersion.Version.Minor >= 2))
                {
                    _bHas3rdPartyCredentialProviderInstalledCachedResult = Win8Has3rdPartyCredentialProviderInstalled();
                }
                else
                {
                    _bHas3rdPartyCredentialProviderInstalledCachedResult = false;
                }
                _bHas3rdPartyCredentialProviderInstalledAlreadyCalled = true;

                trace.Log("3rd party Credential Provider installed: {0}", _bHas3rdPartyCredentialProviderInstalledCachedResult? "true" : "false");
                trace.Exit();
                return _bHas3rdPartyCredentialProviderInstalledCachedResult;
            }
        }

        #endregion Variables and properties

        #region Helper methods

        /// <summary>
        /// A registered provider whose GUID is absent from the set for the running version counts
        /// as third party.
        /// </summary>
        static HashSet<Guid> _vistaDefaultCredentialProviders = new HashSet<Guid>
        {
            new Guid("25CBB996-92ED-457e-B28C-4774084BD562"), // Vista logon UI Credential Provider
            new Guid("3dd6bec0-8193-4ffe-ae25-e08e39ea4063"), // Secure Desktop Consent Provider
            new Guid("5B340FA8-5C3F-45de-87C8-487ABE91013E"), // Login Options Credential Provider
            new Guid("6f45dc1e-5384-457a-bc13-2cd81b0d28ed"), // Smart Card Pin Provider
            new Guid("6D050C58-74E0-40f0-87F6-FDD115B589F8"), // Windows Password Credential Provider
            new Guid("8bf9a910-a8ff-457f-999f-a5ca10b4a885"), // Smart Card Credential Provider
            new Guid("94596c7e-3744-41ce-893e-bbf09122f76a")  // Smart Card PIN Credential Provider
        };

        public static bool VistaHas3rdPartyCredentialProviderInstalled()
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            bool result = RegistryCheckHas3rdPartyCredentialProviderInstalled(_vistaDefaultCredentialProviders);
            trace.Exit();
            return result;
        }

        /// <summary>
        /// The Vista set plus the Disconnect, Biometrics and next-generation provider GUIDs.
        /// </summary>
        static HashSet<Guid> _win7DefaultCredentialProviders = new HashSet<Guid>
        {
            new Guid("25CBB996-92ED-457e-B28C-4774084BD562"),   // Vista logon UI Credential Provider
            new Guid("3dd6bec0-8193-4ffe-ae25-e08e39ea4063"),   // Secure Desktop Consent Provider
            new Guid("5B340FA8-5C3F-45de-87C8-487ABE91013E"),   // Login Options Credential Provider

            new Guid("503739d0-4c5e-4cfd-b3ba-d881334f0df2"),   // Disconnect Provider
            new Guid("6f45dc1e-5384-457a-bc13-2cd81b0d28ed"),   // Smart Card Pin Provider

            new Guid("6D050C58-74E0-40f0-87F6-FDD115B589F8"),   // Windows Password Credential Provider
            new Guid("8bf9a910-a8ff-457f-999f-a5ca10b4a885"),   // Smart Card Credential Provider

            new Guid("94596c7e-3744-41ce-893e-bbf09122f76a"),   // Smart Card PIN Credential Provider
            new Guid("AC3AC249-E820-4343-A65B-377AC634DC09"),   // Biometrics Credential Provider
            new Guid("e74e57b0-6c6d-44d5-9cda-fb2df5ed7435")    // ngccredprov.cpw - Windows 7 Next Generation Credential Provider RTM
        };

        public static bool Win7Has3rdPartyCredentialProviderInstalled()
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            bool result = RegistryCheckHas3rdPartyCredentialProviderInstalled(_win7DefaultCredentialProviders);
            trace.Exit();
            return result;
        }

        /// <summary>
        /// This set has no Disconnect, Biometrics or 8bf9a910 entries, so those GUIDs count as
        /// third party when it is used.
        /// </summary>
        static HashSet<Guid> _win8DefaultCredentialProviders = new HashSet<Guid>
        {
            new Guid("1b283861-754f-4022-ad47-a5eaaa618894"),   // Default logon credential provider
            new Guid("2135f72a-90b5-4ed3-a7f1-8bb705ac276a"),   // Jupiter Credential Provider

            new Guid("25CBB996-92ED-457e-B28C-4774084BD562"),   // Vista logon UI Credential Provider
            new Guid("3dd6bec0-8193-4ffe-ae25-e08e39ea4063"),   // Secure Desktop Consent Provider
            new Guid("5B340FA8-5C3F-45de-87C8-487ABE91013E"),   // Login Options Credential Provider

            new Guid("600e7adb-da3e-41a4-9225-3c0399e88c0c"),   // Image capture credential provider
            new Guid("60b78e88-ead8-445c-9cfd-0b87f74ea6cd"),   // Password provider
            new Guid("6D050C58-74E0-40f0-87F6-FDD115B589F8"),   // Windows Password Credential Provider

            new Guid("8FD7E19C-3BF7-489B-A72C-846AB3678C96"),   // Proximity credential provider
            new Guid("94596c7e-3744-41ce-893e-bbf09122f76a"),   // Smart Card PIN Credential Provider
            new Guid("BEC09223-B018-416D-A0AC-523971B639F5"),   // PicturePasswordCredentialProvider
            new Guid("cb82ea12-9f71-446d-89e1-8d0924e1256e"),   // Password provider
            new Guid("e74e57b0-6c6d-44d5-9cda-fb2df5ed7435"),   // ngccredprov.cpw - Windows 7 Next Generation Credential Provider RTM
            new Guid("F8A0B131-5F68-486c-8040-7E8FC3C85BB6"),   // Smart card credential provider
        };

        public static bool Win8Has3rdPartyCredentialProviderInstalled()
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            bool result = RegistryCheckHas3rdPartyCredentialProviderInstalled(_win8DefaultCredentialProviders);
            trace.Exit();
            return result;
        }

        /// <summary>
        /// Returns true at the first subkey whose name parses to a GUID outside the given set. A
        /// missing key makes OpenSubKey return null and GetSubKeyNames throw, and a subkey name
        /// that is not a GUID makes the Guid constructor throw; either exception is traced and the
        /// method returns false, since true is only set right before the loop breaks.
        /// </summary>
        protected static bool RegistryCheckHas3rdPartyCredentialProviderInstalled(HashSet<Guid> defaultCredentialProviders)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            bool bHas3rdPartyCredentialProviderInstalled = false;

            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers"))
                {
                    string[] mcsValueNames = key.GetSubKeyNames();

                    foreach (string keyName in mcsValueNames)
                    {
                        Guid serviceUuid = new Guid(keyName);
                        // Guid parsing ignores letter case and the set compares by value, so
                        // mixed-case key names still match.
                        if (false == defaultCredentialProviders.Contains(serviceUuid))
                        {
                            trace.Log(FunctionTraceLevel.Verbose, "Detected 3rd Party Credential Provider with Guid: {0}", serviceUuid.ToString("D"));
                            bHas3rdPartyCredentialProviderInstalled = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                trace.Except(e);
            }

            trace.Exit();
            return bHas3rdPartyCredentialProviderInstalled;
        }

        #endregion Helper methods
    }
}
