using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.AccessControl;
using System.Security.Principal;
using Obrotro.Utils.Diagnostics;
using Microsoft.Win32;

namespace Obrotro.Portica.ComServer
{
    public static class ComCallHelpers
    {
        #region Registration interfaces

        public const int aclRevision = 2; // ACL_REVISION

        internal const int registerKindRegister = 1;

        #endregion

        #region HResult definitions

        internal class HResult
        {
            public const int S_Ok = 0;
            private HResult() { } // Avoid that csc generates a default public ctor.
        }

        #endregion

        #region Native Methods

        internal static class NativeMethods
        {
            [DllImport("oleaut32.dll", PreserveSig = false)]
            public static extern void LoadTypeLibEx(
                [MarshalAs(UnmanagedType.BStr)] string fullPath,
                int registerKind,
                [MarshalAs(UnmanagedType.Interface)] out ITypeLib typeLibrary);

            [DllImport("oleaut32.dll", PreserveSig = false)]
            public static extern void UnRegisterTypeLib(
                ref Guid tlbId,
                short versionMajor,
                short versionMinor,
                int localeId,
                System.Runtime.InteropServices.ComTypes.SYSKIND systemKind);
        }

        #endregion
    }

    public class ComClassFactory
    {
        #region Private Members

        // registry string constants
        private const string _appIdRegistryPath = @"APPID\";
        private const string _classIdRegistryPath = @"CLSID\";

        // registration cookie used to for register/unregister
        private int _registrationCookie = 0;

        // internal variable to track whether the com object has been registered
        private bool _alreadyRegistered = false;

        // instance of class used for registering with the native registry
        RegistrationServices _registrationServices = new RegistrationServices();
        #endregion

        #region Constructor

        // constructor for ComObjectFactory
        public ComClassFactory()
        {
            FunctionTrace fTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            fTrace.Exit();
        }
        #endregion

        #region Public Methods
        // public method to allow objects to register themselves directly with the COM
        // facility to allow the server entry points to be used in the marshaling.
        public void RegisterTypeForComClients(System.Type typeToRegister)
        {
            FunctionTrace fTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            if (AlreadyRegistered)
                throw new InvalidOperationException("Type already registered with ComClassFactory instance");

            try
            {
                _registrationCookie =
                    _registrationServices.RegisterTypeForComClients(
                        typeToRegister,
                        RegistrationClassContext.LocalServer,
                        RegistrationConnectionType.MultipleUse);

                _alreadyRegistered = true;
            }
            catch (Exception e)
            {
                fTrace.Except(e);
            }

            fTrace.Exit();
        }

        // public method to allow objects to unregister themselves directly with the COM facility
        public void UnregisterTypeForComClients()
        {
            FunctionTrace fTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            if (!AlreadyRegistered)
                throw new InvalidOperationException("No type previously registered with ComClassFactory instance");

            try
            {
                _registrationServices.UnregisterTypeForComClients(_registrationCookie);
            }
            catch (Exception e)
            {
                fTrace.Except(e);
            }

            fTrace.Exit();
        }

        // flag to indicate whether registration has occurred
        public bool AlreadyRegistered
        {
            get
            {
                return _alreadyRegistered;
            }
        }
        #endregion

        #region Static Methods

        // formatting routine to generate correctly formatted string for us with the registry
        private static string GuidToRegistryString(Guid guid)
        {
            return "{" + guid.ToString() + "}";
        }

        // tells the COM server to use this classfactory
        public static void RegisterToUseClassFactory(Guid clsGuid, Guid appGuid)
        {
            // set the GUID registry values
            using (RegistryKey RK = Registry.ClassesRoot.CreateSubKey(_classIdRegistryPath + GuidToRegistryString(clsGuid)))
            {
                RK.SetValue("AppID", GuidToRegistryString(appGuid));
            }
        }

        // convert the internal Acl stucture into registry format - Set it for the given ACL name ("LaunchPermission" or "AccessPermission")
        private static void AddAclToRegistry(RawAcl acl, RegistryKey key, String valueName)
        {
            // convert Acl to self-relative byte strings
            RawSecurityDescriptor descriptor =
                new RawSecurityDescriptor(ControlFlags.SelfRelative | ControlFlags.DiscretionaryAclPresent,
                                            WindowsIdentity.GetCurrent().User,
                                            WindowsIdentity.GetCurrent().User,
                                            null, acl);

            byte[] translatedAcl = new byte[descriptor.BinaryLength];
            descriptor.GetBinaryForm(translatedAcl, 0);

            // add the self-relative byte strings to the registry
            key.SetValue(valueName, translatedAcl, RegistryValueKind.Binary);
        }

        // static method to Register, helper method  which calls RegClass
        public static void RegisterClassFactory(Guid clsGuid, Guid appGuid,
                                    string applicationName, string serviceName,
                                    string filename,
                                        RawAcl accessAcl, RawAcl launchAcl)
        {
            RegisterToUseClassFactory(clsGuid, appGuid);

            // set the APPID RegistryValues
            using (RegistryKey RK = Registry.ClassesRoot.CreateSubKey(_appIdRegistryPath + GuidToRegistryString(appGuid)))
            {
                if (serviceName != null)
                {
                    // set the service name, which shares this AppId in the registry
                    RK.SetValue("", applicationName);
                    RK.SetValue("LocalService", serviceName);
                }

                // add in the security information
                if (accessAcl != null)
                {
                    /// add the AccessPermission
                    AddAclToRegistry(accessAcl, RK, "AccessPermission");
                }

                if (launchAcl != null)
                {
                    /// add the LaunchPermission
                    AddAclToRegistry(launchAcl, RK, "LaunchPermission");
                }
            }

            // set the executable name to point at the AppId
            using (RegistryKey RK = Registry.ClassesRoot.CreateSubKey(_appIdRegistryPath + filename))
            {
                RK.SetValue("", serviceName);
                RK.SetValue("AppID", GuidToRegistryString(appGuid));
            }
        }

        // removes the specified GUID keys from the Registry
        public static void UnregisterUseOfClassFactory(Guid clsGuid)
        {
            // delete the CLS key from the registry
            try
            {
                Registry.ClassesRoot.DeleteSubKeyTree(_classIdRegistryPath + GuidToRegistryString(clsGuid));
            }
            catch (ArgumentException)
            {
                // we can eat this exception because its only indicating that the registry value doesn't exist.
            }
        }

        // removes the specified GUID keys from the Registry
        public static void UnregisterClassFactory(Guid clsGuid, Guid appGuid, string filename)
        {
            try
            {
                UnregisterUseOfClassFactory(clsGuid);

                // delete the APPID key from the registry
                Registry.ClassesRoot.DeleteSubKeyTree(_appIdRegistryPath + GuidToRegistryString(appGuid));
                Registry.ClassesRoot.DeleteSubKeyTree(_appIdRegistryPath + filename);
            }
            catch (ArgumentException)
            {
                // we can eat this exception because its only indicating that the registry value doesn't exist.
            }
        }
        #endregion

        #region Type Library Handling

        public static void RegisterTypeLibrary(string libraryFileName, IDictionary stateSaver)
        {
            ITypeLib typeLibrary;

            // We assume that the library resides in the same directory as the executable. This is our
            // standard install directory.
            string fullPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), libraryFileName);

            ComCallHelpers.NativeMethods.LoadTypeLibEx(fullPath, ComCallHelpers.registerKindRegister, out typeLibrary);
            try
            {
                if (stateSaver != null)
                {
                    IntPtr libAttrPtr;
                    System.Runtime.InteropServices.ComTypes.TYPELIBATTR libAttr = new System.Runtime.InteropServices.ComTypes.TYPELIBATTR();

                    typeLibrary.GetLibAttr(out libAttrPtr);
                    try
                    {
                        libAttr = (System.Runtime.InteropServices.ComTypes.TYPELIBATTR)Marshal.PtrToStructure(libAttrPtr, typeof(System.Runtime.InteropServices.ComTypes.TYPELIBATTR));

                        stateSaver.Add("tlbGuid", libAttr.guid);
                        stateSaver.Add("tlbLcid", libAttr.lcid);
                        stateSaver.Add("tlbMajorVer", libAttr.wMajorVerNum);
                        stateSaver.Add("tlbMinorVer", libAttr.wMinorVerNum);
                    }
                    finally
                    {
                        typeLibrary.ReleaseTLibAttr(libAttrPtr);
                    }
                }
            }
            finally
            {
                Marshal.ReleaseComObject(typeLibrary);
            }
        }

        public static void UnregisterTypeLibrary(IDictionary savedState)
        {
            if ((savedState != null) &&
                savedState.Contains("tlbGuid") &&
                savedState.Contains("tlbLcid") &&
                savedState.Contains("tlbMajorVer") &&
                savedState.Contains("tlbMinorVer"))
            {
                Guid tlbGuid = (Guid)savedState["tlbGuid"];
                int tlbLcid = (int)savedState["tlbLcid"];
                short majorVer = (short)savedState["tlbMajorVer"];
                short minorVer = (short)savedState["tlbMinorVer"];

                ComCallHelpers.NativeMethods.UnRegisterTypeLib(ref tlbGuid, majorVer, minorVer, tlbLcid, System.Runtime.InteropServices.ComTypes.SYSKIND.SYS_WIN32);
                savedState.Remove("tlbGuid");
            }
        }
        #endregion
    }
}
