/*
 * Supplies the install-time pieces of the service: a trace-module installer, a PorticaInstaller
 * that registers the StackControl COM class factory and type library, and an exception type for
 * install errors. Install builds two raw DACLs, one granting local execute (access) and one
 * granting local activate (launch) to fixed sets of well-known accounts. It passes both to
 * ComClassFactory.RegisterClassFactory together with StackControl's Guid and a fixed application
 * Guid. Uninstall and Rollback each run the base installer step and then UndoComInstallActions,
 * swallowing failures from either so that both always run.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Configuration.Install;
using System.Security.AccessControl;
using System.Security.Principal;

using Obrotro.Portica.ComServer;
using Obrotro.Portica.EventLog;

using Obrotro.Portica;
using Obrotro.Diagnostics;

namespace Obrotro.Portica
{
    /// <summary>
    /// RunInstaller lets installer tools discover this class, and TracingModule gives the trace
    /// module its name and Guid.
    /// </summary>
    [RunInstaller(true)]
    [TracingModule("ICA Service", "9D2DB14C-AB5B-454e-ACB3-A2A8C1CB8A2A")]
    public class PorticaCDFModule : TraceModule
    {
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Only creates the empty component container that Dispose later releases.
        /// </summary>
        public PorticaCDFModule()
            : base()
        {
            InitializeComponent();
        }
        //
        // Dispose
        //
        protected override void Dispose(bool disposing)
        {
            // Components are released only on an explicit Dispose, never from a finalizer, and the
            // base class always gets its turn.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
        #endregion
    }
    [RunInstaller(true)]
    public class PorticaInstaller : Installer
    {
        private System.ComponentModel.IContainer components = null;

        private PorticaCDFModule porticaCDFModule;

        private PorticaService porticaService;

        /// <summary>
        /// Must be the same value at registration and unregistration so that UndoComInstallActions
        /// removes the entry Install created.
        /// </summary>
        private static readonly Guid ApplicationGuid = new Guid("42B04944-5ABD-4B42-AA58-7CE92DE40825");


        /// <summary>
        /// Appends an allow ACE at the end of the list, so ACEs keep the order of the calls; the
        /// execute bit is ORed into whatever rights are given, so ActivateLocal becomes 1 |
        /// ActivateLocal.
        /// </summary>
        private static void AddToRawComAcl(RawAcl acl, ComRights rights, WellKnownSidType sid)

        {
            acl.InsertAce(acl.Count,
                          new CommonAce(AceFlags.None,
                                        AceQualifier.AccessAllowed,
                                        1 | (int)rights, // COM_RIGHTS_EXECUTE
                                        new SecurityIdentifier(sid, null), false, null));
        }

        /// <summary>
        /// Adds an allow rule for the given well-known account that grants query and set on values
        /// plus any extra rights passed in.
        /// </summary>
        private static void AddToRawRegistryAcl(RegistrySecurity acl, WellKnownSidType sid, RegistryRights extraRights)
        {
            acl.AddAccessRule(new RegistryAccessRule(
                                  new SecurityIdentifier(sid, null),
                                  RegistryRights.QueryValues | RegistryRights.SetValue | extraRights,
                                  AccessControlType.Allow
                                  ));
        }


        public PorticaInstaller()
            : base()
        {
            // This call is required by the Designer.
            InitializeComponent();
        }

        public override void Install(System.Collections.IDictionary stateSaver)
        {
            // Base installation, which runs the nested trace-module installer, happens before any
            // COM registration.
            base.Install(stateSaver);

            // A capacity of 1 is only a starting size; each appended ACE grows the list.
            RawAcl daclAccess = new RawAcl(
                (byte)2, // winnt.h ACL_REVISION
                1 // initial capacity
                );
            
            AddToRawComAcl(daclAccess, ComRights.ExecuteLocal, WellKnownSidType.BuiltinAdministratorsSid);
            AddToRawComAcl(daclAccess, ComRights.ExecuteLocal, WellKnownSidType.NetworkServiceSid);
            AddToRawComAcl(daclAccess, ComRights.ExecuteLocal, WellKnownSidType.LocalServiceSid);
            AddToRawComAcl(daclAccess, ComRights.ExecuteLocal, WellKnownSidType.LocalSystemSid);
            // SelfSid appears only in this access list, not in the launch list below, so it is not
            // among the accounts granted launch.
            AddToRawComAcl(daclAccess, ComRights.ExecuteLocal, WellKnownSidType.SelfSid);
            
            RawAcl daclLaunch = new RawAcl(
                (byte)2, // winnt.h ACL_REVISION
                1 // initial capacity
                );            
            
            AddToRawComAcl(daclLaunch, ComRights.ActivateLocal, WellKnownSidType.BuiltinAdministratorsSid);
            AddToRawComAcl(daclLaunch, ComRights.ActivateLocal, WellKnownSidType.NetworkServiceSid);            
            AddToRawComAcl(daclLaunch, ComRights.ActivateLocal, WellKnownSidType.LocalServiceSid);
            AddToRawComAcl(daclLaunch, ComRights.ActivateLocal, WellKnownSidType.LocalSystemSid);

            // Both DACLs go into the registration together with the server description, service
            // name and executable name given here.
            ComClassFactory.RegisterClassFactory(
                typeof(StackControl).GUID,
                ApplicationGuid,
                "Obrotro PortICA Service StackControl COM Server",
                "PorticaService",
                "PicaSvc2.exe",
                daclAccess, daclLaunch);

            // register the new typelib
            ComClassFactory.RegisterTypeLibrary("StackControlInterop.tlb", stateSaver);
        }

        /// <summary>
        /// Shared by Uninstall and Rollback; it removes the class factory first and then the type
        /// library, using the state saved during Install.
        /// </summary>
        private void UndoComInstallActions(IDictionary savedState)
        {
            // Remove everything that we have registered
            ComClassFactory.UnregisterClassFactory(
                typeof(StackControl).GUID,
                ApplicationGuid,
                "PicaSvc.exe");

            // unregister the type lib
            ComClassFactory.UnregisterTypeLibrary(savedState);
        }

        /// <summary>
        /// Two separate try blocks make the COM cleanup run even when the base uninstall throws,
        /// and no failure reaches the caller.
        /// </summary>
        public override void Uninstall(IDictionary savedState)
        {
            // Ignore Failures.
            try
            {
                base.Uninstall(savedState);
            }
            catch
            {
            }
            
            
            try
            {
                UndoComInstallActions(savedState);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Follows the same pattern as Uninstall, so a half-finished Install is still undone as far
        /// as possible.
        /// </summary>
        public override void Rollback(System.Collections.IDictionary savedState)
        {
            // Ignore Failures.
            try
            {
                base.Rollback(savedState);
            }
            catch
            {
            }
            
            try
            {
                UndoComInstallActions(savedState);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads at most 65535 bytes of the named embedded resource in one ReadBytes call; closing
        /// the reader in finally also closes the resource stream.
        /// </summary>
        private byte[] LoadManifestBinaryResource(string resourceName)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            System.IO.Stream stm = asm.GetManifestResourceStream(resourceName);

            System.IO.BinaryReader br = null;
            byte[] buf = null;
            try
            {
                br = new System.IO.BinaryReader(stm);
                buf = br.ReadBytes(65535);
            }
            finally
            {
                br.Close();
            }

            return buf;
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.porticaCDFModule       = new PorticaCDFModule();
            this.porticaService         = new PorticaService();

            this.porticaService.ExitCode = 0;
            this.Installers.AddRange(new System.Configuration.Install.Installer[]{
                                                                                     this.porticaCDFModule
            });
        }


        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Releases the designer container only on explicit disposal, and only then lets the
            // base installer clean up.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion
    }

    #region PorticaInstallException

    /// <summary>
    /// Serializable, with the three usual constructors, each forwarding to PorticaException without
    /// adding any data.
    /// </summary>
    [Serializable]
    internal class PorticaInstallException : PorticaException
    {
        public PorticaInstallException() { }

        public PorticaInstallException(string message)
            : base(message) { }

        public PorticaInstallException(string message, Exception inner)
            : base(message, inner) { }
    }

    #endregion
}
