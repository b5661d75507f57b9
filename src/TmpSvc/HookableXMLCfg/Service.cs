/*
 * Entry point for the service executable. It first points the working directory at the install
 * location recorded in the registry. It then picks a mode from the command-line switches: -install
 * and -uninstall run the assembly installer over this assembly, and -addservice sets a service SID
 * type through ServiceControl. With none of these switches, PorticaService runs under the Service
 * Control Manager. An AppDomain-wide handler logs any unhandled exception, passes it to the shared
 * exit handlers, and lets the process end.
 */
#region Using

using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.Reflection;
using System.Security.Permissions;
using System.ServiceProcess;

using Microsoft.Win32;

using Obrotro.Diagnostics;
using Obrotro.Utils.Diagnostics;
using Obrotro.Portica.Base;
using Obrotro.Utils.Kernel32;
using Obrotro.Portica.Properties;

#endregion

namespace Obrotro.Portica
{
    class Service
    {
        /// <summary>
        /// Set at the start of Main and read by UnhandledExceptionHandler, so the handler depends
        /// on Main having assigned it.
        /// </summary>
        static ExitHandlers exhs;

        [Trace]
        private static int Main(string[] args)
        {
            // Must come before the handler is registered, because the handler calls exhs.Handle.
            exhs = Singleton<ExitHandlers>.Instance;
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionHandler);

            // OpenSubKey yields null when the key is missing; in that case the current directory
            // is left unchanged.
            RegistryKey installKey = Registry.LocalMachine.OpenSubKey("Software\\Obrotro\\PortICA\\Install");
            if (installKey != null)
            {
                string location = (string)installKey.GetValue("Location");
                if (location != null)
                {
                    FunctionTrace.Log("Current directory:{0}", location);
                    // Relative paths used later resolve against the installed location, not the
                    // directory the process was launched from.
                    System.Environment.CurrentDirectory = location;
                }
            }

            // Trace lines are flushed as they are written, so they reach the listeners even if the
            // process then crashes.
            Trace.AutoFlush = true;

            int returnCode = 0;
            // The service object is created on every path but is only handed to ServiceBase.Run in
            // the default branch.
            PorticaService service = new PorticaService();
            int svcIndex = 0;

            // The switches are tested in a fixed order and the first match wins; for example, args
            // "-uninstall -install" installs.
            if (Array.IndexOf(args, "-install") >= 0)
            {
                if (!Install()) returnCode = 1;
            }
            else if (Array.IndexOf(args, "-uninstall") >= 0)
            {
                if (!Uninstall()) returnCode = 1;
            }
            // Find service to add SCM permissions
            else if ((svcIndex = Array.IndexOf(args, "-addservice")) >= 0)
            {
                // SCM permissions are not supported by Windows XP or Server 2003
                if (System.Environment.OSVersion.Version.Major < 6)
                {
                    return 0;
                }

                // The service name is the argument right after the -addservice switch.
                FunctionTrace.Log("adding service {0}", args[svcIndex + 1]);
                try
                {
                    // Only PorticaInstallException is caught here and turned into return code 1;
                    // any other exception goes to the unhandled exception handler.
                    ServiceControl.AddServiceSid(
                        args[svcIndex + 1],
                        ServiceControl.SERVICE_SID_TYPE.SERVICE_SID_TYPE_UNRESTRICTED);
                }
                catch (PorticaInstallException ex)
                {
                    FunctionTrace.Except(ex);
                    returnCode = 1;
                }
            }
            else
            {
                FunctionTrace.Log("Start service");

                ServiceBase[] servicesToRun = new ServiceBase[] { service };
                // Run blocks until the hosted service stops, and returnCode stays 0 on this path.
                ServiceBase.Run(servicesToRun);
            }

            // 0 means success and 1 means the install, uninstall or add-service step failed.
            return returnCode;
        }

        [Trace]
        private static bool Install()
        {
            bool success = false;
            string[] installArgs = new string[] { };
            IDictionary savedState = new Hashtable();
            // The installer runs over the executing assembly with an empty argument list.
            AssemblyInstaller assemblyInstaller = new AssemblyInstaller(Assembly.GetExecutingAssembly(), installArgs);

            try
            {
                // A fresh install context is created, and it receives the log messages written in
                // the catch block.
                assemblyInstaller.UseNewContext = true;
                assemblyInstaller.Install(savedState);
                // Commit runs only after Install returns without throwing, and both calls share
                // savedState.
                assemblyInstaller.Commit(savedState);
                success = true;
            }
            catch (Exception ex)
            {
                if (assemblyInstaller != null)
                {
                    assemblyInstaller.Context.LogMessage(Resources.Install_UnexpectedException);
                    assemblyInstaller.Context.LogMessage(
                        string.Format("{0}: {1}", ex.GetType(), ex.Message));
                    // Rollback reads the same savedState to undo whatever Install recorded before
                    // the failure.
                    assemblyInstaller.Rollback(savedState);
                }

                FunctionTrace.Except(ex);
            }

            return success;
        }

        [Trace]
        private static bool Uninstall()
        {
            bool success = false;
            string[] uninstallArgs = new string[] { };
            IDictionary savedState = new Hashtable();
            AssemblyInstaller assemblyInstaller = new AssemblyInstaller(Assembly.GetExecutingAssembly(), uninstallArgs);

            try
            {
                assemblyInstaller.UseNewContext = true;
                // No Commit step follows; success is set only if Uninstall returns without
                // throwing.
                assemblyInstaller.Uninstall(savedState);
                success = true;
            }
            catch (Exception ex)
            {
                // A failure is logged to the installer context and the function trace, and the
                // method returns false.
                assemblyInstaller.Context.LogMessage(Resources.Uninstall_UnexpectedException);
                assemblyInstaller.Context.LogMessage(
                    string.Format("{0}: {1}", ex.GetType(), ex.Message));

                FunctionTrace.Except(ex);
            }

            return success;
        }

        static void UnhandledExceptionHandler(Object sender, UnhandledExceptionEventArgs args)
        {
            // The cast assumes the thrown object is an Exception.
            Exception e = (Exception)args.ExceptionObject;

            // Restrict what we print since it may expose information in secured mode.
            Trace.WriteLine(
                string.Format("UnhandledException: {0}, message={1}, Source={2} Sender={3}", 
                              e.GetType(), 
                              e.Message, 
                              e.Source, 
                              sender.ToString()),
                "Error");

            Trace.WriteLine(
                string.Format("Stacktrace {0}", e.StackTrace),
                "Error");

            // Handle the exception.
            exhs.Handle(e);

            // Nothing here stops termination; once the handler returns, the runtime ends the
            // process.
            Trace.WriteLine("UnhandledException is fatal!!! => let the process crash (exception might originate from unmanaged code)", "Error");
        }
    }
}
