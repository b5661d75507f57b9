/*
 * Runs as a Windows service. On start it loads configuration and sets up tracing, registers a COM
 * server and the message types it handles, then starts an I/O completion port and a set of
 * communication channel servers before bringing up the session manager. On stop or shutdown it
 * takes the same pieces down in a fixed order. Static properties read switches and numbers from
 * HKLM, each caching its result in a pair of volatile fields (a done flag and a value) so the
 * registry is read only once. The auto-listen debug switch changes both start and stop paths, and
 * any start failure is logged and ends the process with exit code 1.
 */
using Obrotro.ICA;
using Obrotro.Portica;
using Obrotro.Portica.Base;
using Obrotro.Portica.Configuration;
using Obrotro.Portica.EventLog;
using Obrotro.Utils.Diagnostics;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;
using System.Management;
using Obrotro.Utils.Portica;

namespace Obrotro.Portica
{
    /// <summary>
    /// The service control manager drives this class through the ServiceBase overrides below.
    /// OnShutdown, OnSessionChange and OnPowerEvent are called only because InitializeComponent
    /// sets the matching Can* flags in the constructor.
    /// </summary>
    public class PorticaService : ServiceBase
    {

        #region "Constants"

        /// <summary>
        /// HKLM subkey that ConfigureTracing reads first. It is a different key from the one the
        /// feature-switch properties use, so tracing values and feature switches are set in
        /// separate places.
        /// </summary>
        const string PicaSvcRegKey = @"Software\Obrotro\PortICA\PicaSvc";
        /// <summary>
        /// Registry value name for the function trace level. Inside this class the name TraceLevel
        /// refers to this string constant, not to the System.Diagnostics type of the same name.
        /// </summary>
        const string TraceLevel = "TraceLevel";
        /// <summary>
        /// Registry value name for the file log level. ConfigureTracing adds a file listener only
        /// when this level is above zero.
        /// </summary>
        const string LogFileLevel = "LogFileLevel";
        /// <summary>
        /// Registry value name for the log file path. On its own this value does not count as
        /// configuring tracing in the registry step, though its value is carried into the later
        /// steps.
        /// </summary>
        const string LogPath = "LogPath";

        /// Minimum value for ConsoleDisconnectOnCADTimeout
        private const uint _minConsoleDisconnectOnCADTimeout = 125;

        #endregion

        #region "Members"

        /// <summary>
        /// Designer component container. Dispose releases it only when it is non-null.
        /// </summary>
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// This field and the value field below form a cache pair: the getter reads the registry
        /// only while this flag is false and sets it once the read is done, whether or not the read
        /// succeeded.
        /// </summary>
        private volatile static bool _bIsAutoListenDebugModeSelectedAlreadyCalled = false;
        /// <summary>
        /// Default is false, so the mode stays off when the key or value is missing, is not a
        /// DWORD, or is zero or negative.
        /// </summary>
        private volatile static bool _bIsAutoListenDebugModeSelected = false;

        /// <summary>
        /// Cache flag for the standalone debug switch. It follows the same one-shot pattern as the
        /// other flags.
        /// </summary>
        private volatile static bool _bIsAcrDebugModeForStandaloneSelectedAlreadyCalled = false;
        /// <summary>
        /// Starts false. The getter writes this field for a positive DWORD (true) or a zero DWORD
        /// (false), and leaves it as it is for a negative value.
        /// </summary>
        private volatile static bool _bIsAcrDebugModeForStandaloneSelected = false;

        /// <summary>
        /// Cache flag for the event-log debug switch. EventLogDebugString checks it on every call.
        /// </summary>
        private volatile static bool _bIsEventLogDebugModeSelectedAlreadyCalled = false;
        /// <summary>
        /// Once set true, each EventLogDebugString call writes a debug-info event; while false
        /// those calls do nothing.
        /// </summary>
        private volatile static bool _bIsEventLogDebugModeSelected = false;
        /// <summary>
        /// Cache flag for the standalone-mode check.
        /// </summary>
        private volatile static bool _bIsAgentOperationalModeStandaloneAlreadyCalled = false;
        /// <summary>
        /// Defaults to true. It becomes false only when a WCF_PORT value exists under the agent
        /// InstallData key.
        /// </summary>
        private volatile static bool _bIsAgentOperationalModeStandalone = true;
        /// <summary>
        /// Cache flag for the brokered-mode check. It is kept apart from the standalone flag, so
        /// each property reads the registry once on its own.
        /// </summary>
        private volatile static bool _bIsAgentOperationalModeBrokeredCalled = false;
        /// <summary>
        /// Defaults to false. It becomes true under the same condition that makes the standalone
        /// value false.
        /// </summary>
        private volatile static bool _bIsAgentOperationalModeBrokered = false;

        /// <summary>
        /// Cache flag for the delay-logoff switch.
        /// </summary>
        private volatile static bool _bIsDelayLogoffNotificationEnabledAlreadyCalled = false;
        /// <summary>
        /// Defaults to true, so a missing or non-DWORD value leaves the feature enabled; only a
        /// zero DWORD turns it off.
        /// </summary>
        private volatile static bool _bIsDelayLogoffNotificationEnabled = true;
        /// <summary>
        /// Cache flag for the force-enable switch.
        /// </summary>
        private volatile static bool _bIsForceEnableRemotePCAlreadyCalled = false;
        /// <summary>
        /// Set true only by a positive DWORD; otherwise it stays false.
        /// </summary>
        private volatile static bool _bIsForceEnableRemotePC = false;
        /// <summary>
        /// Cache flag for the force-disable switch. It is read separately from force-enable, so
        /// both can be true at once.
        /// </summary>
        private volatile static bool _bIsForceDisableRemotePCAlreadyCalled = false;
        /// <summary>
        /// Set true only by a positive DWORD; otherwise it stays false.
        /// </summary>
        private volatile static bool _bIsForceDisableRemotePC = false;
        /// <summary>
        /// Cache flag for the screen-saver switch.
        /// </summary>
        private volatile static bool _bIsDismissScreenSaverEnabledAlreadyCalled = false;
        /// <summary>
        /// Defaults to true; a zero DWORD turns it off and a positive one keeps it on.
        /// </summary>
        private volatile static bool _bIsDismissScreenSaverEnabled = true;
        /// <summary>
        /// Cache flag for the console-disconnect switch.
        /// </summary>
        private volatile static bool _bIsConsoleDisconnectOnCADAlreadyCalled = false;
        /// <summary>
        /// Defaults to true. The getter changes it only for the exact DWORD values 1 and 0, so 2 or
        /// -1 leave it true.
        /// </summary>
        private volatile static bool _bIsConsoleDisconnectOnCAD = true;
        /// <summary>
        /// Cache flag for the console-disconnect timeout.
        /// </summary>
        private volatile static bool _bIsConsoleDisconnectOnCADTimeoutAlreadyCalled = false;
        /// <summary>
        /// Starts at the same 125 that the getter uses as its floor, so the value is 125 whether or
        /// not the registry has an entry.
        /// </summary>
        private volatile static uint _consoleDisconnectOnCADTimeout = 125;
        /// <summary>
        /// Cache flag for the listener cleanup cancel delay.
        /// </summary>
        private volatile static bool _bIsCleanupSessionListenersCancelDelayAlreadyCalled = false;
        /// <summary>
        /// Defaults to 0 when no DWORD is configured. The getter stores any DWORD without range
        /// checks.
        /// </summary>
        private volatile static uint _cleanupSessionListenersCancelDelay = 0;

        /// <summary>
        /// COM class factory that exposes StackControl to COM clients. OnStart registers it and
        /// StopService unregisters it, and both do so only when auto-listen debug mode is off.
        /// </summary>
        private ComServer.ComClassFactory _stackControlComFactory = new ComServer.ComClassFactory();

        #endregion

        #region "Constructor/ Destructor"

        /// <summary>
        /// The constructor only applies the designer settings. All real start-up work waits for
        /// OnStart.
        /// </summary>
        public PorticaService()
        {
            // FunctionTrace.Enter returns a trace entry that must be closed with Exit. Every
            // method here pairs the two around its body.
            FunctionTrace traceEntry = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Sets the service name and the power, session-change and shutdown capability flags
            // before the service control manager starts the service.
            InitializeComponent();
            traceEntry.Exit();
        }

        #endregion

        /// <summary>
        /// AutoListen Debug Mode.
        /// </summary>
        public static bool IsAutoListenDebugModeSelected
        {
            // Reads the switch from HKLM on the first call and returns the cached value
            // afterwards. A positive DWORD turns it on; a missing key, a missing or non-DWORD
            // value, or zero keeps the default false.
            get
            {
                FunctionTrace traceEntry = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
                // Fast path: once the flag is set, the same value is returned and logged without
                // touching the registry.
                if (_bIsAutoListenDebugModeSelectedAlreadyCalled)
                {
                    traceEntry.Log(FunctionTraceLevel.Normal, "IsAutoListenDebugModeSelected is {0}",
                        _bIsAutoListenDebugModeSelected ? "true" : "false");
                    traceEntry.Exit();
                    return _bIsAutoListenDebugModeSelected;
                }

                // Registry errors are traced and swallowed, so the getter still marks itself done
                // and returns the default. A failing read is therefore not retried on later calls.
                try
                {
                    // The key opens read-only, and the using block closes it once the value has
                    // been read.
                    using (var acrkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Portica"))
                    {
                        if (acrkey != null)
                        {
                            object value = acrkey.GetValue("AutoListenDebugModeSelected");
                            // The value kind is checked before the cast below, because a REG_SZ or
                            // REG_QWORD value would not unbox to int.
                            if (value != null &&
                                acrkey.GetValueKind("AutoListenDebugModeSelected") == Microsoft.Win32.RegistryValueKind.DWord)
                            {
                                // A DWORD comes back as a signed int. For example, 0xFFFFFFFF
                                // reads as -1, which fails the greater-than-zero test.
                                int iValue = (int)value;
                                if (iValue > 0)
                                {
                                    _bIsAutoListenDebugModeSelected = true;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    traceEntry.Except(e);
                }

                // Set after the read whatever its outcome, so an exception caught above also fixes
                // the default for the life of the process.
                _bIsAutoListenDebugModeSelectedAlreadyCalled = true;

                // The result is logged on both the first and the cached path, so trace output
                // shows each query.
                traceEntry.Log(FunctionTraceLevel.Normal, "IsAutoListenDebugModeSelected is {0}",
                    _bIsAutoListenDebugModeSelected ? "true" : "false");
                traceEntry.Exit();
                return _bIsAutoListenDebugModeSelected;
            }
        }


        /// <summary>
        /// PICA Debug Mode (only explicitly enabled)
        /// </summary>
        public static bool IsAcrDebugModeForStandaloneSelected
        {
            // Same one-shot registry pattern, except that a zero DWORD explicitly sets false. A
            // negative DWORD leaves the default false, so the mode is on only for a positive
            // value.
            get
            {
                FunctionTrace traceEntry = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
                // The cached value is returned here, and the registry is not read again until the
                // process restarts.
                if (_bIsAcrDebugModeForStandaloneSelectedAlreadyCalled)
                {
                    traceEntry.Log(FunctionTraceLevel.Normal, "IsAcrDebugModeForStandaloneSelected is {0}",
                        _bIsAcrDebugModeForStandaloneSelected ? "true" : "false");
                    traceEntry.Exit();
                    return _bIsAcrDebugModeForStandaloneSelected;
                }

                // Exceptions are traced, not rethrown; the default remains and the flag below is
                // still set.
                try
                {
                    using (var acrkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Portica"))
                    {
                        if (acrkey != null)
                        {
                            // Reads the standalone debug value from the same HKLM key the other
                            // switches use.
                            object value = acrkey.GetValue("AcrDebugModeForStandaloneSelected");
                            if (value != null &&
                                acrkey.GetValueKind("AcrDebugModeForStandaloneSelected") == Microsoft.Win32.RegistryValueKind.DWord)
                            {
                                int iValue = (int)value;
                                // Values above zero enable the mode; the else branch handles
                                // exactly zero, and negative numbers match neither branch.
                                if (iValue > 0)
                                {
                                    _bIsAcrDebugModeForStandaloneSelected = true;
                                }
                                else if (iValue == 0)
                                {
                                    _bIsAcrDebugModeForStandaloneSelected = false;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    traceEntry.Except(e);
                }

                // Marks the cache done so later calls take the fast path above.
                _bIsAcrDebugModeForStandaloneSelectedAlreadyCalled = true;

                traceEntry.Log(FunctionTraceLevel.Normal, "IsAcrDebugModeForStandaloneSelected is {0}",
                    _bIsAcrDebugModeForStandaloneSelected ? "true" : "false");
                traceEntry.Exit();
                return _bIsAcrDebugModeForStandaloneSelected;
            }
        }


        /// <summary>
        /// Backs EventLogDebugString, so unlike the other getters it creates no trace entry. It
        /// reads a positive DWORD as true and caches the result after the first call.
        /// </summary>
        private static bool IsEventLogDebugModeSelected
        {
            get
            {
                // Once read, the cached value avoids a registry read on every debug log call.
                if (_bIsEventLogDebugModeSelectedAlreadyCalled)
                {
                    return _bIsEventLogDebugModeSelected;
                }

                // Any failure leaves the value false. Because the flag is still set below,
                // event-log debugging stays off for the rest of the process.
                try
                {
                    using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Portica"))
                    {
                        if (key != null)
                        {
                            object value = key.GetValue("EventLogDebugModeSelected");
                            if (value != null &&
                                key.GetValueKind("EventLogDebugModeSelected") == Microsoft.Win32.RegistryValueKind.DWord)
                            {
                                int iValue = (int)value;
                                // Only positive DWORDs enable it; zero and negative values keep
                                // the default false.
                                if (iValue > 0)
                                {
                                    _bIsEventLogDebugModeSelected = true;
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Suppress exception for this logging code. As this is called from many places, we don't want to mess with try/catches there.
                }

                // Set even after an exception, so a failed read is not repeated on later log
                // calls.
                _bIsEventLogDebugModeSelectedAlreadyCalled = true;

                return _bIsEventLogDebugModeSelected;
            }
        }

        /// <summary>
        /// Writes the text as a debug-info event only when the event-log debug switch is on;
        /// otherwise it returns without doing anything. The first call reads the registry through
        /// the cached getter.
        /// </summary>
        public static void EventLogDebugString(String text)
        {
            if (IsEventLogDebugModeSelected)
            {
                ObrotroProvider.EventWriteEventDebugInfo(text);
            }
        }

        /// <summary>
        /// Exception overload: when the switch is on it writes exc.ToString(), which includes the
        /// type, message and stack trace, as a debug-info event.
        /// </summary>
        public static void EventLogDebugString(Exception exc)
        {
            if (IsEventLogDebugModeSelected)
            {
                ObrotroProvider.EventWriteEventDebugInfo(exc.ToString());
            }
        }

        /// <summary>
        /// AgentOperationalModeStandalone.
        /// </summary>
        public static bool IsAgentOperationalModeStandalone
        {
            // Standalone mode is the default. It is decided by whether a WCF_PORT value exists
            // under the agent InstallData key, with no check of its type or content, and the
            // result is cached after the first read.
            get
            {
                FunctionTrace traceEntry = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
                // Cached path: returns the stored result and logs it.
                if (_bIsAgentOperationalModeStandaloneAlreadyCalled)
                {
                    traceEntry.Log(FunctionTraceLevel.Normal, "IsAgentOperationalModeStandalone is {0}",
                        _bIsAgentOperationalModeStandalone ? "true" : "false");
                    traceEntry.Exit();
                    return _bIsAgentOperationalModeStandalone;
                }

                // A read error is traced and the default true is kept.
                try
                {
                    // This key differs from the one the switch properties read, and only whether
                    // WCF_PORT is present matters here.
                    using (var acrkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\VirtualDesktopAgent\InstallData"))
                    {
                        if (acrkey != null)
                        {
                            object value = acrkey.GetValue("WCF_PORT");

                            // Any WCF_PORT value, of any type and even empty, counts as present
                            // and clears standalone mode.
                            if (value != null)
                            {
                                _bIsAgentOperationalModeStandalone = false;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    traceEntry.Except(e);
                }

                // The result is cached for the rest of the process.
                _bIsAgentOperationalModeStandaloneAlreadyCalled = true;

                traceEntry.Log(FunctionTraceLevel.Normal, "IsAgentOperationalModeStandalone is {0}",
                    _bIsAgentOperationalModeStandalone ? "true" : "false");
                traceEntry.Exit();
                return _bIsAgentOperationalModeStandalone;
            }
        }


        /// <summary>
        /// AgentOperationalModeBrokered.
        /// </summary>
        public static bool IsAgentOperationalModeBrokered
        {
            // Mirrors the standalone check on the same registry value: true when WCF_PORT exists,
            // false otherwise. Each property reads and caches on its own, and reaching the same
            // answer relies on the value not changing between their first calls.
            get
            {
                FunctionTrace traceEntry = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
                // Fast path using this property's own cache flag.
                if (_bIsAgentOperationalModeBrokeredCalled)
                {
                    traceEntry.Log(FunctionTraceLevel.Normal, "IsAgentOperationalModeBrokered is {0}",
                        _bIsAgentOperationalModeBrokered ? "true" : "false");
                    traceEntry.Exit();
                    return _bIsAgentOperationalModeBrokered;
                }

                // Errors are traced and leave the default false.
                try
                {
                    using (var acrkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\VirtualDesktopAgent\InstallData"))
                    {
                        if (acrkey != null)
                        {
                            object value = acrkey.GetValue("WCF_PORT");

                            // The value's presence alone marks brokered mode; its type and content
                            // are not checked.
                            if (value != null)
                            {
                                _bIsAgentOperationalModeBrokered = true;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    traceEntry.Except(e);
                }

                // Marks the read done so the registry is not queried again.
                _bIsAgentOperationalModeBrokeredCalled = true;

                traceEntry.Log(FunctionTraceLevel.Normal, "IsAgentOperationalModeBrokered is {0}",
                    _bIsAgentOperationalModeBrokered ? "true" : "false");
                traceEntry.Exit();
                return _bIsAgentOperationalModeBrokered;
            }
        }

        /// <summary>
        /// Delay Logoff Notification is Enabled (Registry key)
        /// </summary>
        public static bool IsDelayLogoffNotificationEnabled
        {
            // Defaults to enabled. A zero DWORD disables it, a positive one keeps it enabled, and
            // a negative value or a non-DWORD leaves the default.
            get
            {
                // The cache is checked before the trace entry is created, so repeated calls make
                // no trace calls.
                if (_bIsDelayLogoffNotificationEnabledAlreadyCalled)
                {
                    return _bIsDelayLogoffNotificationEnabled;
                }

                FunctionTrace traceEntry = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
                // Failures are traced and the default true is kept.
                try
                {
                    using (var acrkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Portica"))
                    {
                        if (acrkey != null)
                        {
                            object value = acrkey.GetValue("DelayLogoffNotificationEnabled");
                            if (value != null &&
                                acrkey.GetValueKind("DelayLogoffNotificationEnabled") == Microsoft.Win32.RegistryValueKind.DWord)
                            {
                                int iValue = (int)value;
                                // Positive values enable the feature, exactly zero disables it,
                                // and negative values change nothing.
                                if (iValue > 0)
                                {
                                    _bIsDelayLogoffNotificationEnabled = true;
                                }
                                else if (iValue == 0)
                                {
                                    _bIsDelayLogoffNotificationEnabled = false;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    traceEntry.Except(e);
                }

                // Sets the cache flag whatever the outcome of the read above.
                _bIsDelayLogoffNotificationEnabledAlreadyCalled = true;

                traceEntry.Log(FunctionTraceLevel.Normal, "IsDelayLogoffNotificationEnabled is {0}",
                    _bIsDelayLogoffNotificationEnabled ? "true" : "false");

                traceEntry.Exit();
                return _bIsDelayLogoffNotificationEnabled;
            }
        }


        /// <summary>
        /// ForceEnableRemotePC Mode.
        /// </summary>
        public static bool IsForceEnableRemotePC
        {
            // A positive DWORD makes this true; anything else leaves false. The result is cached
            // on the first call, and cached calls skip tracing.
            get
            {
                // Cached path: no trace entry is created.
                if (_bIsForceEnableRemotePCAlreadyCalled)
                {
                    return _bIsForceEnableRemotePC;
                }

                FunctionTrace traceEntry = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
                // Read errors are traced and leave the default false.
                try
                {
                    using (var acrkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Portica"))
                    {
                        if (acrkey != null)
                        {
                            object value = acrkey.GetValue("ForceEnableRemotePC");
                            if (value != null &&
                                acrkey.GetValueKind("ForceEnableRemotePC") == Microsoft.Win32.RegistryValueKind.DWord)
                            {
                                int iValue = (int)value;
                                // Zero and negative values keep the default false.
                                if (iValue > 0)
                                {
                                    _bIsForceEnableRemotePC = true;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    traceEntry.Except(e);
                }

                // Caches the outcome, including the default after a failure.
                _bIsForceEnableRemotePCAlreadyCalled = true;

                traceEntry.Log(FunctionTraceLevel.Normal, "ForceEnableRemotePC is {0}",
                    _bIsForceEnableRemotePC ? "true" : "false");

                traceEntry.Exit();
                return _bIsForceEnableRemotePC;
            }
        }

        /// <summary>
        /// ForceDisableRemotePC Mode.
        /// </summary>
        public static bool IsForceDisableRemotePC
        {
            // Same pattern as force-enable, for its own value. Nothing here checks the two values
            // against each other, so callers see whatever each one holds.
            get
            {
                // Cached path: no trace entry is created.
                if (_bIsForceDisableRemotePCAlreadyCalled)
                {
                    return _bIsForceDisableRemotePC;
                }

                FunctionTrace traceEntry = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
                // Read errors are traced and leave the default false.
                try
                {
                    using (var acrkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Portica"))
                    {
                        if (acrkey != null)
                        {
                            object value = acrkey.GetValue("ForceDisableRemotePC");
                            if (value != null &&
                                acrkey.GetValueKind("ForceDisableRemotePC") == Microsoft.Win32.RegistryValueKind.DWord)
                            {
                                int iValue = (int)value;
                                // Only positive DWORDs set this flag.
                                if (iValue > 0)
                                {
                                    _bIsForceDisableRemotePC = true;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    traceEntry.Except(e);
                }

                // Caches the result for the life of the process.
                _bIsForceDisableRemotePCAlreadyCalled = true;

                traceEntry.Log(FunctionTraceLevel.Normal, "ForceDisableRemotePC is {0}",
                    _bIsForceDisableRemotePC ? "true" : "false");

                traceEntry.Exit();
                return _bIsForceDisableRemotePC;
            }
        }

        /// <summary>
        /// DismissScreenSaverEnabled Mode.
        /// </summary>
        public static bool IsDismissScreenSaverEnabled
        {
            // Defaults to true. A zero DWORD turns it off and a positive one keeps it on; the
            // result is cached on the first call.
            get
            {
                // Cached path: skips the registry and trace calls.
                if (_bIsDismissScreenSaverEnabledAlreadyCalled)
                {
                    return _bIsDismissScreenSaverEnabled;
                }

                FunctionTrace traceEntry = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
                // Unlike the neighbouring getters, this catch does not trace the exception; the
                // default simply stays.
                try
                {
                    using (var acrkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Portica"))
                    {
                        if (acrkey != null)
                        {
                            object value = acrkey.GetValue("DismissScreenSaverEnabled");
                            if (value != null &&
                                acrkey.GetValueKind("DismissScreenSaverEnabled") == Microsoft.Win32.RegistryValueKind.DWord)
                            {
                                int iValue = (int)value;
                                // A negative DWORD matches neither branch and keeps the default
                                // true.
                                if (iValue > 0)
                                {
                                    _bIsDismissScreenSaverEnabled = true;
                                }
                                else if (iValue == 0)
                                {
                                    _bIsDismissScreenSaverEnabled = false;
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }

                // Set after the attempt so later calls return at once.
                _bIsDismissScreenSaverEnabledAlreadyCalled = true;

                traceEntry.Log(FunctionTraceLevel.Normal, "IsDismissScreenSaverEnabled is {0}",
                    _bIsDismissScreenSaverEnabled ? "true" : "false");

                traceEntry.Exit();
                return _bIsDismissScreenSaverEnabled;
            }
        }

        /// ConsoleDisconnectOnCAD
        public static bool IsConsoleDisconnectOnCAD
        {
            // Defaults to true. Only the exact DWORD values 1 and 0 change it, so other numbers
            // keep the default. The result is cached after the first read.
            get
            {
                FunctionTrace traceEntry = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
                // A trace entry is opened before the cache check, so each cached call also records
                // an entry.
                if (_bIsConsoleDisconnectOnCADAlreadyCalled)
                {
                    return _bIsConsoleDisconnectOnCAD;
                }

                // Exceptions are traced and the default is kept.
                try
                {
                    using (Microsoft.Win32.RegistryKey acrkey =
                         Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Portica"))
                    {
                        if (acrkey != null)
                        {
                            object value = acrkey.GetValue("ConsoleDisconnectOnCAD");
                            if (value != null &&
                                acrkey.GetValueKind("ConsoleDisconnectOnCAD") == Microsoft.Win32.RegistryValueKind.DWord)
                            {
                                int iValue = (int)value;
                                // Strict match: for example, a DWORD of 2 falls through both
                                // branches and the value stays true.
                                if (iValue == 1)
                                {
                                    _bIsConsoleDisconnectOnCAD = true;
                                }
                                else if (iValue == 0)
                                {
                                    _bIsConsoleDisconnectOnCAD = false;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    traceEntry.Except(e);
                }

                // Caches the outcome even after a failure.
                _bIsConsoleDisconnectOnCADAlreadyCalled = true;

                traceEntry.Log(FunctionTraceLevel.Normal,
                    "IsConsoleDisconnectOnCAD is {0}", _bIsConsoleDisconnectOnCAD);
                traceEntry.Exit();
                return _bIsConsoleDisconnectOnCAD;
            }
        }

        /// ConsoleDisconnectOnCADTimeout
        public static uint ConsoleDisconnectOnCADTimeout
        {
            // Reads a DWORD timeout with a floor of 125. For example, 0 gives 125, 125 gives 125
            // and 300 gives 300. The result is cached after the first call and defaults to 125
            // when no valid value exists.
            get
            {
                FunctionTrace traceEntry = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
                // As with the switch above, a trace entry is opened before the cache check
                // returns.
                if (_bIsConsoleDisconnectOnCADTimeoutAlreadyCalled)
                {
                    return _consoleDisconnectOnCADTimeout;
                }

                // Registry errors are traced and keep the initial 125.
                try
                {
                    using (Microsoft.Win32.RegistryKey acrkey =
                         Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Portica"))
                    {
                        if (acrkey != null)
                        {
                            object value = acrkey.GetValue("ConsoleDisconnectOnCADTimeout");
                            if (value != null &&
                                acrkey.GetValueKind("ConsoleDisconnectOnCADTimeout") == Microsoft.Win32.RegistryValueKind.DWord)
                            {
                                // The signed DWORD is reinterpreted as unsigned. In the default
                                // unchecked context, -1 becomes 4294967295, which passes the floor
                                // test, and the casts below store that same bit pattern.
                                uint t = (uint)((int)value);
                                // Values at or below the floor are replaced by 125, the same
                                // number as the floor constant.
                                int timeoutValue = (t > _minConsoleDisconnectOnCADTimeout) ? (int)t : 125;

                                _consoleDisconnectOnCADTimeout = (uint)timeoutValue;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    traceEntry.Except(e);
                }

                // Marks the timeout as read for the rest of the process.
                _bIsConsoleDisconnectOnCADTimeoutAlreadyCalled = true;

                traceEntry.Log(FunctionTraceLevel.Normal,
                    "ConsoleDisconnectOnCADTimeout: {0}", _consoleDisconnectOnCADTimeout);
                traceEntry.Exit();
                return _consoleDisconnectOnCADTimeout;
            }
        }

        /// CleanupSessionListenersCancelDelay
        public static uint CleanupSessionListenersCancelDelay
        {
            // Returns the DWORD value as unsigned with no range check, defaulting to 0, and caches
            // it after the first read.
            get
            {
                FunctionTrace traceEntry = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
                // Cached path: returns the stored delay.
                if (_bIsCleanupSessionListenersCancelDelayAlreadyCalled)
                {
                    return _cleanupSessionListenersCancelDelay;
                }

                // Errors are traced and leave the delay at 0.
                try
                {
                    using (Microsoft.Win32.RegistryKey acrkey =
                         Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Portica"))
                    {
                        if (acrkey != null)
                        {
                            object value = acrkey.GetValue("CleanupSessionListenersCancelDelay");
                            if (value != null &&
                                acrkey.GetValueKind("CleanupSessionListenersCancelDelay") == Microsoft.Win32.RegistryValueKind.DWord)
                            {
                                // Reinterprets the signed DWORD as unsigned. In the default
                                // unchecked context, -1 would become 4294967295.
                                _cleanupSessionListenersCancelDelay = (uint)((int)value);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    traceEntry.Except(e);
                }

                // Caches the delay for later calls.
                _bIsCleanupSessionListenersCancelDelayAlreadyCalled = true;

                traceEntry.Log(FunctionTraceLevel.Normal,
                    "CleanupSessionListenersCancelDelay: {0}", _cleanupSessionListenersCancelDelay);
                traceEntry.Exit();
                return _cleanupSessionListenersCancelDelay;
            }
        }

        /// <summary>
        /// Unlike the cached properties, this one reads the registry on every access. The default
        /// is 4, and only DWORDs above 4 replace it: 2 gives 4, 4 gives 4 and 8 gives 8. OnStart
        /// passes the result to the I/O completion port.
        /// </summary>
        public static int MinimumIocpWorkerThreads
        {
            get
            {
                FunctionTrace traceEntry = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
                // Default and floor for the worker thread count; it is returned unchanged when the
                // value is absent, too small, not a DWORD, or the read fails.
                int picaSvcMinimumIocpWorkerThreads = 4;

                // Read errors are traced and the default of 4 is returned.
                try
                {
                    using (Microsoft.Win32.RegistryKey acrkey =
                        Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Portica"))
                    {
                        if (acrkey != null)
                        {
                            object value = acrkey.GetValue("PicaSvcMinimumIocpWorkerThreads");
                            if (value != null &&
                            acrkey.GetValueKind("PicaSvcMinimumIocpWorkerThreads") == Microsoft.Win32.RegistryValueKind.DWord)
                            {
                                int iValue = (int)value;
                                // Zero, negative and small values cannot lower the count below 4.
                                if (iValue > 4)
                                {
                                    picaSvcMinimumIocpWorkerThreads = iValue;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    traceEntry.Except(e);
                }

                traceEntry.Log(FunctionTraceLevel.Normal, "Minimum number of IOCP worker threads: {0}", picaSvcMinimumIocpWorkerThreads);
                traceEntry.Exit();
                return picaSvcMinimumIocpWorkerThreads;
            }
        }

        #region "Service Control"

        /// <summary>
        /// Order matters here. Configuration must be initialized before tracing can use its on-disk
        /// settings, the COM server and message types must be registered before channels begin
        /// accepting connections, and the session manager must be initialized before auto-listen
        /// and the ready event. Any exception reaches the catch below, which ends the process.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // The trace entry opens before tracing is configured, so its early records follow
            // whatever trace level is set at that moment.
            FunctionTrace traceEntry = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                // Let it be logged in the event log that the service is (about to) start.
                ObrotroProvider.EventWriteEventServiceStarted("");

                // RequestAdditionalTime asks the service control manager for more milliseconds of
                // pending-start time so the start does not time out. It is repeated before each
                // slow stage.
                RequestAdditionalTime(2000);

                // Initialize must succeed before ConfigureTracing reads its on-disk values. On
                // failure the trace is closed and the thrown exception goes to the catch below,
                // which exits the process.
                ConfigurationManager configurationMgr = Singleton<ConfigurationManager>.Instance;
                if (!configurationMgr.Initialize())
                {
                    traceEntry.Exit();
                    throw new PorticaException("ConfigurationManager.Initalize() failure");
                }

                // Asks for more start time before tracing setup and the debugger wait.
                RequestAdditionalTime(1000);
                // Sets the trace level and may add a file listener. Choosing between registry,
                // configuration file and policy happens inside ConfigureTracing.
                this.ConfigureTracing();
                traceEntry.Log(FunctionTraceLevel.Detail, "Trace options configured.");

                // DebugSupport reads its debugger-wait setting under this path, so the path is set
                // before the wait call.
                Obrotro.Utils.Portica.DebugSupport.RegistryPath = @"SOFTWARE\Obrotro\PortICA";
                Obrotro.Utils.Portica.DebugSupport.WaitForDebuggerAttached();  // This uses the DebugPICASvcWaitForDebuggerAttached regkey.

                {
                    // Hot Cache Instance.
                    HotCache hc = Singleton<HotCache>.Instance;
                    // Getting the shared HotCache instance creates it during start-up; the local
                    // reference is dropped at the end of the block.
                    traceEntry.Log(FunctionTraceLevel.Detail, "HotCache created");
                }

                // In auto-listen debug mode the COM server is not registered; StopService checks
                // the same switch before unregistering.
                if (!IsAutoListenDebugModeSelected)
                {
                    //
                    // Register the stack control com server.
                    //

                    RequestAdditionalTime(2000);

                    // A COM registration failure is only traced, so the service keeps starting
                    // without the COM server.
                    try
                    {
                        _stackControlComFactory.RegisterTypeForComClients(typeof(StackControl));
                    }
                    catch (Exception e1)
                    {
                        traceEntry.Except(e1);
                    }
                }

                // Maps each message code to the object registered for it. StopService unregisters
                // these same codes after the channels have stopped.
                Message.RegisterMessageType(PFCMSG.PFCMSG_COM_LOCKWORKSTATION_RSP, new MsgLockWorkstationRsp());
                Message.RegisterMessageType(PFCMSG.PFCMSG_COM_SESSION_CHANGE_REQ, new MsgSessionChangeNotificationReq());
                Message.RegisterMessageType(PFCMSG.PFCMSG_COM_UP_GET_USER_TOKEN_HANDLE_RSP, new MsgUserTokenHandleRsp());
                Message.RegisterMessageType(PFCMSG.PFCMSG_COM_NOTIFY_PRINTER_SERVICE_RSP, new MsgNotifyPrinterServiceRsp());
                Message.RegisterMessageType(PFCMSG.PFCMSG_COM_DISPLAY_MODAL_DIALOG_RSP, new MsgDisplayModalDialogRsp());
                Message.RegisterMessageType(PFCMSG.PFCMSG_COM_NOTIFY_SESSION_DISCONNECT_RSP, new MsgNotifySessionDisconnectRsp());
                Message.RegisterMessageType(PFCMSG.PFCMSG_COM_INITIATE_SYSTEM_SHUTDOWN_RSP, new MsgInitiateSystemShutdownRsp());
                Message.RegisterMessageType(PFCMSG.PFCMSG_COM_WTS_DISCONNECT_SESSION_RSP, new MsgWtsDisconnectSessionRsp());
                Message.RegisterMessageType(PFCMSG.PFCMSG_COM_GET_LAST_INPUT_INFO_RSP, new MsgGetLastInputInfoRsp());
                Message.RegisterMessageType(PFCMSG.PFCMSG_COM_BROKERED_LAUNCH_TICKET, new MsgBrokeredRemoteSessionTicket());
                Message.RegisterMessageType(PFCMSG.PFCMSG_COM_WINLOGON_NOTIFICATION_REQ, new MsgWinlogonNotificationReq());
                Message.RegisterMessageType(PFCMSG.PFCMSG_COM_RPCA_TAKEOVER_CONTROL_RSP, new MsgRpcaTakeoverControlRsp());
                Message.RegisterMessageType(PFCMSG.PFCMSG_COM_FUS_CHOICE_DIALOG_NOTIFICATION_REQ, new MsgFusChoiceDialogNotificationReq());
                Message.RegisterMessageType(PFCMSG.PFCMSG_COM_GET_APPLAUNCHINFO_REQ, new MsgAppLaunchInfoReq());
                Message.RegisterMessageType(PFCMSG.PFCMSG_COM_NOTIFY_APP_EVENT, new MsgNotifyAppEvent());
                Message.RegisterMessageType(PFCMSG.PFCMSG_COM_ENUM_RSAPPS_REQ, new MsgEnumRSAppsReq());
                Message.RegisterMessageType(PFCMSG.PFCMSG_COM_GET_CLIENTMODULEDATAREQ, new MsgGetClientModuleDataReq());

                // Portica config messages
                Message.RegisterMessageType(PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_VALUE_SIZE_REQ, new MsgConfigGetReq<ValueSizeReq>());
                // The configuration request codes all use the generic MsgConfigGetReq, each with
                // its own request type.
                Message.RegisterMessageType(PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_VALUE_TYPE_REQ, new MsgConfigGetReq<ValueTypeReq>());
                Message.RegisterMessageType(PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_BOOL_VALUE_REQ, new MsgConfigGetReq<BoolValueReq>());
                Message.RegisterMessageType(PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_NUMBER_VALUE_REQ, new MsgConfigGetReq<NumberValueReq>());
                Message.RegisterMessageType(PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_STRING_VALUE_REQ, new MsgConfigGetReq<StringValueReq>());
                Message.RegisterMessageType(PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_MULTI_STRING_VALUE_REQ, new MsgConfigGetReq<MultiStringValueReq>());
                Message.RegisterMessageType(PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_CHILD_NAMES_REQ, new MsgConfigGetReq<ChildNamesReq>());
                Message.RegisterMessageType(PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_BINARY_VALUE_REQ, new MsgConfigGetReq<BinaryValueReq>());
                Message.RegisterMessageType(PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_POLICY_STATE_REQ, new MsgConfigGetReq<PolicyStateReq>());
                Message.RegisterMessageType(PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_DYNAMIC_NUMBER_VALUE_REQ, new MsgConfigGetReq<DynamicNumber64ValueReq>());

                // Start Listening on Pipes
                Singleton<IOCompletionPort>.Instance.Start(MinimumIocpWorkerThreads);

                {
                    // Each channel server is fetched through Singleton and starts accepting
                    // connections. StopService stops and releases them in this same order.
                    Singleton<CommunicationChannelSSOnCpServer>.Instance.StartAcceptingConnections();
                }

                {
                    // Starts the next channel server. Each one is enabled here and shut down again
                    // in StopService.
                    Singleton<CommunicationChannelSSOnSCardCpServer>.Instance.StartAcceptingConnections();
                }

                {
                    // Starts the filter channel server.
                    Singleton<CommunicationChannelSSOnCpFilterServer>.Instance.StartAcceptingConnections();
                }

                {
                    // Starts the session agent channel server.
                    Singleton<CommunicationChannelSessionAgentServer>.Instance.StartAcceptingConnections();
                }

                {
                    // Starts the winlogon hook channel server.
                    Singleton<CommunicationChannelWinlogonHookServer>.Instance.StartAcceptingConnections();
                }

                {
                    // Starts the choice-dialog hook channel server.
                    Singleton<CommunicationChannelFusChoiceDialogHookServer>.Instance.StartAcceptingConnections();
                }

                {
                    // Starts the user agent channel server.
                    Singleton<CommunicationChannelUserAgentServer>.Instance.StartAcceptingConnections();
                }

                {
                    // Starts the configuration channel server, which carries the config request
                    // messages registered above.
                    Singleton<CommunicationChannelConfigServer>.Instance.StartAcceptingConnections();
                }

                {
                    // Starts the interface channel server.
                    Singleton<CommunicationChannelIcaIfaceServer>.Instance.StartAcceptingConnections();
                }

                {
                    // Starts the relay channel server.
                    Singleton<CommunicationChannelEuemRelayServer>.Instance.StartAcceptingConnections();
                }

                {
                    // Starts the last channel server. All of them run before the session manager
                    // is initialized.
                    Singleton<CommunicationChannelDvcControllerServer>.Instance.StartAcceptingConnections();
                }

                //
                // Set the service notify status to avoid a SERVICE_TIMEOUT
                //
                RequestAdditionalTime(2000);

                // Initialize Session Manager to create all non-console sessions and launchers based on Worker Groups for the computer.
                if (Singleton<SessionManager>.Instance.Initialize())
                {
                    // A false return from Initialize throws below, and the catch then exits the
                    // process.
                    traceEntry.Log(FunctionTraceLevel.Detail, "SessionManager initialized");
                }
                else
                {
                    // This results in a service start failure.
                    throw new PorticaException(LocalizableStrings.SessionMgrInitFailed);
                }

                // Runs only after Initialize succeeded, so sessions that were already logged on
                // get state machines set up before the ready event is signalled.
                Singleton<SessionManager>.Instance.InitializeWinFsmForLoggedOnExistingSessions();

                // If in auto-listen debug mode, enable auto-listen.
                if (IsAutoListenDebugModeSelected)
                {
                    // In auto-listen debug mode, listening is enabled and started directly, since
                    // this mode skipped COM registration above.
                    Singleton<StackManager>.Instance.EnableAutoListen();
                    // True is passed to StartListeners on this debug path.
                    Singleton<StackManager>.Instance.StartListeners(true);
                }

                // Set the event such that StackControl object can return without Stagehand ready error
                Singleton<SessionManager>.Instance.SetPorticaReadyEvent();
                
                // The trace closes only on success; on the failure path Except records the
                // exception instead.
                traceEntry.Exit();                
            }
            catch (Exception e)
            {
                // Every start failure, including the PorticaExceptions thrown above, ends here. No
                // partial start-up is undone before the process exits.
                traceEntry.Except(e);
                // Only the exception message is reported, and ProcessInitError does not return.
                ProcessInitError(e.Message, null);
            }
        }

        /**
         * @param reason A string with the main error message.
         * @param extendedReason A string with the extended error message.
         **/
        private static void ProcessInitError(string reason, string extendedReason)
        {
            // Joins the two reasons with a space when the extended one is non-empty: for example,
            // "A" and "B" give "A B", while "A" and null give "A". It then logs, writes the
            // failed-to-start event and exits with code 1.
            FunctionTrace traceEntry = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            string errstr;
            // A null or empty extended reason leaves only the main reason.
            if (String.IsNullOrEmpty(extendedReason))
            {
                errstr = reason;
            }
            else
            {
                errstr = string.Format("{0} {1}", reason, extendedReason);
            }

            // Records the failure in the trace before the event log, since the process ends
            // immediately afterwards.
            traceEntry.Log("{0} {1}", LocalizableStrings.ServiceFailedToStart, errstr);
            // Writes the error event so the failure reason stays visible after the process is
            // gone.
            ObrotroProvider.EventWriteErrorServiceFailedToStart(errstr);

            // Ensure the services goes down, and is not in a half-initialized state.
            Environment.Exit(1);
        }

        /// <summary>
        /// StopService runs first and rethrows any failure, in which case the stopped event below
        /// is not written.
        /// </summary>
        protected override void OnStop()
        {
            // The trace entry surrounds the whole teardown.
            FunctionTrace traceEntry = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Releases every component started in OnStart.
            StopService();

            // Let it be logged in the event log that the service is stopped.
            ObrotroProvider.EventWriteEventServiceStopped("");

            traceEntry.Exit();
        }

        protected override void OnShutdown()
        {
            // Runs when the system shuts down, because CanShutdown is set.
            FunctionTrace traceEntry = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // The base implementation runs first, then the shared teardown.
            base.OnShutdown();

            // We can use the same logic as the on service stop.
            StopService();

            // Unlike OnStop, no service-stopped event is written on this path.
            traceEntry.Exit();
        }

        /// <summary>
        /// Called because CanHandleSessionChangeEvent is set. The event description is forwarded to
        /// the session manager, and any exception is traced and rethrown to the caller.
        /// </summary>
        protected override void OnSessionChange(System.ServiceProcess.SessionChangeDescription changeDescription)
        {
            // The trace entry is left open if the exception is rethrown.
            FunctionTrace traceEntry = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                // The base handler runs before the session manager sees the change.
                base.OnSessionChange(changeDescription);

                // Process the session change
                Singleton<SessionManager>.Instance.OnSessionChange(changeDescription);
            }
            catch (Exception e)
            {
                traceEntry.Except(e);
                throw;
            }

            traceEntry.Exit();
        }

        /// <summary>
        /// Called because CanHandlePowerEvent is set. Suspend and the three resume kinds are passed
        /// to the session manager, other statuses are only logged, and the base result is returned
        /// as the answer to the power request.
        /// </summary>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            FunctionTrace traceEntry = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                traceEntry.Log(FunctionTraceLevel.Detail, "PowerStatus: {0}", powerStatus);

                // Statuses without a case fall through, and only the log line above records them.
                switch (powerStatus )
                {
                    case PowerBroadcastStatus.Suspend:
                        // Tells every session that the machine is suspending.
                        Singleton<SessionManager>.Instance.NotifyAllPowerSuspend();
                        break;

                    // Critical, user-triggered and automatic resumes all lead to the same resume
                    // notification.
                    case PowerBroadcastStatus.ResumeCritical:
                    case PowerBroadcastStatus.ResumeSuspend:
                    case PowerBroadcastStatus.ResumeAutomatic:
                        Singleton<SessionManager>.Instance.NotifyAllPowerResume();
                        break;
                }

            }
            catch (Exception e)
            {
                // Notification errors are traced and not rethrown, so the base result is still
                // returned.
                traceEntry.Except(e);
            }

            traceEntry.Exit();

            // Handing back the base result means this override never refuses the power request
            // itself.
            return base.OnPowerEvent(powerStatus);
        }

        /// <summary>
        /// Teardown shared by OnStop and OnShutdown, running roughly in reverse of OnStart. The
        /// session manager is shut down early but released only after all channels stop, and the
        /// thread pool goes last. Any exception is traced and rethrown, which skips every step
        /// after it.
        /// </summary>
        void StopService()
        {
            // A failure rethrown at the end leaves this trace entry open.
            FunctionTrace traceEntry = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                // -----------------------------------------------------------------------------------
                // NOTE:  Don't add code that requires a session manager instance before where we
                // have called Singleton<SessionManager>.Instance.Shutdown(). 
                // -----------------------------------------------------------------------------------

                // Clear the pending XTE connections, rather than auto retrying on every boot.
                XteConfigMgr xteMgr = new XteConfigMgr();
                // Done before the session manager shuts down, with a new XteConfigMgr created just
                // for this call.
                xteMgr.PushConfigToFile();

                {
                    // Shut down the SessionManager's activity:
                    // Stop session manager worker thread, destroy NonConsoleSessions, destroy SuperSessions.
                    Singleton<SessionManager>.Instance.Shutdown();
                }

                // Matches the auto-listen check in OnStart, so broker notification and COM
                // unregistration happen only when the COM server was registered.
                if (!IsAutoListenDebugModeSelected)
                {
                    // Notify the broker agent so that unregister can happen
                    Singleton<BrokerAgentFacade>.Instance.BrokerAgentNotifyServiceShutdown();

                    // A COM unregistration failure is traced but does not stop the remaining
                    // teardown.
                    try
                    {
                        //
                        // Unregister the stack control com server.
                        // 
                        _stackControlComFactory.UnregisterTypeForComClients();
                    }
                    catch (Exception e1)
                    {
                        traceEntry.Except(e1);
                    }
                }

                // SSonCP Control Channel Server.
                {
                    // Each channel server is stopped and then released from Singleton, following
                    // its start order in OnStart.
                    var ccserver = Singleton<CommunicationChannelSSOnCpServer>.Instance;
                    // Stop comes before Release so the instance is shut down before its shared
                    // reference is dropped.
                    ccserver.Stop();
                    // Release drops the shared reference, so this server is not reused after
                    // teardown.
                    Singleton<CommunicationChannelSSOnCpServer>.Release();
                }

                {
                    // Stops and releases the next channel server.
                    var ccserver = Singleton<CommunicationChannelSSOnSCardCpServer>.Instance;
                    ccserver.Stop();
                    Singleton<CommunicationChannelSSOnSCardCpServer>.Release();
                }

                {
                    // Stops and releases the filter channel server.
                    var ccserver = Singleton<CommunicationChannelSSOnCpFilterServer>.Instance;
                    ccserver.Stop();
                    Singleton<CommunicationChannelSSOnCpFilterServer>.Release();
                }

                {
                    // Stops and releases the session agent channel server.
                    var ccserver = Singleton<CommunicationChannelSessionAgentServer>.Instance;
                    ccserver.Stop();
                    Singleton<CommunicationChannelSessionAgentServer>.Release();
                }

                {
                    // Stops and releases the winlogon hook channel server.
                    var ccserver = Singleton<CommunicationChannelWinlogonHookServer>.Instance;
                    ccserver.Stop();
                    Singleton<CommunicationChannelWinlogonHookServer>.Release();
                }

                {
                    // Stops and releases the choice-dialog hook channel server.
                    var ccserver = Singleton<CommunicationChannelFusChoiceDialogHookServer>.Instance;
                    ccserver.Stop();
                    Singleton<CommunicationChannelFusChoiceDialogHookServer>.Release();
                }

                {
                    // Stops and releases the user agent channel server.
                    var ccserver = Singleton<CommunicationChannelUserAgentServer>.Instance;
                    ccserver.Stop();
                    Singleton<CommunicationChannelUserAgentServer>.Release();
                }

                {
                    // Stops and releases the configuration channel server.
                    var ccserver = Singleton<CommunicationChannelConfigServer>.Instance;
                    ccserver.Stop();
                    Singleton<CommunicationChannelConfigServer>.Release();
                }

                {
                    // Stops and releases the interface channel server.
                    var ccserver = Singleton<CommunicationChannelIcaIfaceServer>.Instance;
                    ccserver.Stop();
                    Singleton<CommunicationChannelIcaIfaceServer>.Release();
                }

                {
                    // Stops and releases the relay channel server.
                    var ccserver = Singleton<CommunicationChannelEuemRelayServer>.Instance;
                    ccserver.Stop();
                    Singleton<CommunicationChannelEuemRelayServer>.Release();
                }

                {
                    // Stops and releases the last channel server.
                    var ccserver = Singleton<CommunicationChannelDvcControllerServer>.Instance;
                    ccserver.Stop();
                    Singleton<CommunicationChannelDvcControllerServer>.Release();
                }

                {
                    // Stopped after every channel server; it is not started anywhere in this
                    // class.
                    var sndRcvMgr = Singleton<SendReceiveManager>.Instance;
                    sndRcvMgr.Stop();
                    Singleton<SendReceiveManager>.Release();
                }
                {
                    // The completion port stops only after the channels and the send/receive
                    // manager, which come before it in this method.
                    Singleton<IOCompletionPort>.Instance.Stop();
                    Singleton<IOCompletionPort>.Release();
                }

                // Removes every message code that OnStart registered, after all channels have
                // stopped.
                Message.UnregisterMessageType(PFCMSG.PFCMSG_COM_LOCKWORKSTATION_RSP);
                Message.UnregisterMessageType(PFCMSG.PFCMSG_COM_SESSION_CHANGE_REQ);
                Message.UnregisterMessageType(PFCMSG.PFCMSG_COM_UP_GET_USER_TOKEN_HANDLE_RSP);
                Message.UnregisterMessageType(PFCMSG.PFCMSG_COM_NOTIFY_PRINTER_SERVICE_RSP);
                Message.UnregisterMessageType(PFCMSG.PFCMSG_COM_DISPLAY_MODAL_DIALOG_RSP);
                Message.UnregisterMessageType(PFCMSG.PFCMSG_COM_NOTIFY_SESSION_DISCONNECT_RSP);
                Message.UnregisterMessageType(PFCMSG.PFCMSG_COM_INITIATE_SYSTEM_SHUTDOWN_RSP);
                Message.UnregisterMessageType(PFCMSG.PFCMSG_COM_WTS_DISCONNECT_SESSION_RSP);
                Message.UnregisterMessageType(PFCMSG.PFCMSG_COM_GET_LAST_INPUT_INFO_RSP);
                Message.UnregisterMessageType(PFCMSG.PFCMSG_COM_BROKERED_LAUNCH_TICKET);
                Message.UnregisterMessageType(PFCMSG.PFCMSG_COM_WINLOGON_NOTIFICATION_REQ);
                Message.UnregisterMessageType(PFCMSG.PFCMSG_COM_RPCA_TAKEOVER_CONTROL_RSP);
                Message.UnregisterMessageType(PFCMSG.PFCMSG_COM_FUS_CHOICE_DIALOG_NOTIFICATION_REQ);
                Message.UnregisterMessageType(PFCMSG.PFCMSG_COM_GET_APPLAUNCHINFO_REQ);
                Message.UnregisterMessageType(PFCMSG.PFCMSG_COM_NOTIFY_APP_EVENT);
                Message.UnregisterMessageType(PFCMSG.PFCMSG_COM_ENUM_RSAPPS_REQ);
                Message.UnregisterMessageType(PFCMSG.PFCMSG_COM_GET_CLIENTMODULEDATAREQ);

                // Portica config messages
                Message.UnregisterMessageType(PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_VALUE_SIZE_REQ);
                // Removes the remaining configuration request codes registered in OnStart.
                Message.UnregisterMessageType(PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_VALUE_TYPE_REQ);
                Message.UnregisterMessageType(PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_BOOL_VALUE_REQ);
                Message.UnregisterMessageType(PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_NUMBER_VALUE_REQ);
                Message.UnregisterMessageType(PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_STRING_VALUE_REQ);
                Message.UnregisterMessageType(PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_MULTI_STRING_VALUE_REQ);
                Message.UnregisterMessageType(PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_CHILD_NAMES_REQ);
                Message.UnregisterMessageType(PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_BINARY_VALUE_REQ);
                Message.UnregisterMessageType(PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_POLICY_STATE_REQ);
                Message.UnregisterMessageType(PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_DYNAMIC_NUMBER_VALUE_REQ);

                {
                    // Needs to occur after shutting down channels.
                    Singleton<SessionManager>.Release();
                }

                {
                    // Hot Cache Instance.
                    HotCache hc = Singleton<HotCache>.Instance;
                    // Dispose runs before Release so the cache's resources are freed before its
                    // shared reference is dropped.
                    hc.Dispose();
                    Singleton<HotCache>.Release();
                }

                {
                    // Shutdown threadpool.
                    var threadPool = Singleton<CustomThreadPool>.Instance;
                    // The thread pool shuts down last, after every component that may have queued
                    // work on it.
                    threadPool.Shutdown();
                    Singleton<CustomThreadPool>.Release();
                }
            }
            catch (Exception e)
            {
                traceEntry.Except(e);
                throw;
            }

            traceEntry.Exit();
        }

        #endregion

        #region "Private Platform Generated Code"
        /// <summary>
        /// Its settings are applied in the constructor. ServiceBase uses these flags to decide
        /// which of the OnShutdown, OnSessionChange and OnPowerEvent callbacks it sends.
        /// </summary>
        private void InitializeComponent()
        {
            // 
            // PorticaService
            // 
            this.CanHandlePowerEvent = true;
            this.CanHandleSessionChangeEvent = true;
            this.CanShutdown = true;
            this.ServiceName = "PorticaService";
        }


        /*
        Logging & Tracing Configuration
                        PicaSvc         PICALlsPICALlsd        VDAPS            SessionAgent    Pipeline dll's
                        ---------       ---------      -----            -------------   -----------------
        Registry        y               y              y                y               y               
        AD GPO          y               y              y                y               y               

        a) Registry Path (Name:Type) for Defaults:

        HKLM\Software\Obrotro\PortICA\PicaSvc                ("TraceLevel" : REG_DWORD)
                                                            ("LogFileLevel" : REG_DWORD)
                                                            ("LogPath" : REG_SZ)

        b) porticaConfig.xml defines the on-disk trace level, log file level and log file path
        */
        private void ConfigureTracing()
        {
            // Level 0 with no file listener is what remains if no source sets a level, although
            // the policy step always assigns new values.
            int iTraceLevel = 0;
            int iLogFileLevel = 0;
            // Default file name, used only when no source supplies a path and a file level above
            // zero is set.
            string logPath = "picaSvc.Log";
            bool bDefaultAcquired;

            //
            // Take reg dword values as priority over porticaConfig.xml
            //
            try
            {
                // Registry step: it counts as configured when TraceLevel or LogFileLevel is a
                // DWORD. For example, TraceLevel=3 alone sets level 3 with no file listener and
                // returns.
                var regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(PicaSvcRegKey);
                if (regKey != null)
                {
                    // Only the two level values can set this flag; the path does not.
                    bDefaultAcquired = false;

                    object val = regKey.GetValue(TraceLevel);
                    // DWORD values come back from GetValue as int, so this test accepts only
                    // DWORDs.
                    if (val != null && val is int)
                    {
                        bDefaultAcquired = true;
                        iTraceLevel = (int)val;
                    }

                    val = regKey.GetValue(LogFileLevel);
                    if (val != null && val is int)
                    {
                        bDefaultAcquired = true;
                        iLogFileLevel = (int)val;
                    }

                    // A registry path is kept even if neither level is set, so it can carry into
                    // the configuration-file step when that file has no path of its own.
                    val = regKey.GetValue(LogPath);
                    if (val != null && val is string)
                    {
                        logPath = (string)val;
                    }

                    // Without a level in the registry the method falls through to the
                    // configuration file.
                    if (bDefaultAcquired)
                    {
                        Trace.WriteLine("PicaSvc::Tracing enabled through registry.");
                        // The raw number is cast to the level enum without a range check.
                        FunctionTrace.MaxLevel = (FunctionTraceLevel)iTraceLevel;
                        // A file listener is added only for a positive file level, using logPath,
                        // which is either the registry path or the default name.
                        if (iLogFileLevel > 0)
                        {
                            Trace.Listeners.Add(new FileTraceListener(logPath, (uint)iLogFileLevel));
                        }
                        Trace.WriteLine("PicaSvc::FunctionTraceLevel = " + iTraceLevel);
                        Trace.WriteLine("PicaSvc::FileLogLevel = " + iLogFileLevel);
                        Trace.WriteLine("PicaSvc::FileLogPath = " + logPath);

                        // Returning here keeps the later steps from adding a second file listener.
                        return;     // Tracing Configured
                    }
                }
            }
            catch (Exception e)
            {
                // A registry error only writes a trace line, and the configuration-file step runs
                // next.
                Trace.WriteLine("PicaSvc::Exception caught during TraceReg config. " + e);
            }

            //
            // Take porticaConfig.xml second.
            //
            {
                // Reset so that only the configuration file's own levels can end this step.
                bDefaultAcquired = false;

                // Needs ConfigurationManager.Initialize to have run first, which OnStart does
                // before calling this method.
                var configMgr = Singleton<ConfigurationManager>.Instance;
                // A negative on-disk level counts as unset; zero or more is used.
                if (configMgr.OnDiskTraceLevel >= 0)
                {
                    bDefaultAcquired = true;
                    iTraceLevel = configMgr.OnDiskTraceLevel;
                }

                if (configMgr.OnDiskLogFileLevel >= 0)
                {
                    bDefaultAcquired = true;
                    iLogFileLevel = configMgr.OnDiskLogFileLevel;
                }

                // An empty or null file path keeps the previous value.
                if (!String.IsNullOrEmpty(configMgr.OnDiskLogFilePath))
                {
                    logPath = configMgr.OnDiskLogFilePath;
                }

                // If neither on-disk level was set, the group policy step runs next.
                if (bDefaultAcquired)
                {
                    Trace.WriteLine("PicaSvc::Tracing enabled through porticaConfig.xml.");
                    FunctionTrace.MaxLevel = (FunctionTraceLevel)iTraceLevel;
                    if (iLogFileLevel > 0)
                    {
                        Trace.Listeners.Add(new FileTraceListener(logPath, (uint)iLogFileLevel));
                    }
                    Trace.WriteLine("PicaSvc::FunctionTraceLevel = " + iTraceLevel);
                    Trace.WriteLine("PicaSvc::FileLogLevel = " + iLogFileLevel);
                    Trace.WriteLine("PicaSvc::FileLogPath = " + logPath);

                    return; // Tracing Configured.
                }
            }

            //
            // Accept AD FTL (Trace) policy Last
            //
            {
                // Policy step: reached only when neither the registry nor the configuration file
                // set a level. It always applies the policy values, replacing any path picked up
                // earlier.
                PicaSessionParametersAccessors accessor
                    = new PicaSessionParametersAccessors(Obrotro.GroupPolicy.Accessors.LockSetting.Unlocked, Obrotro.GroupPolicy.Accessors.CacheSetting.FirstCacheResult);
                // Level and path come from the policy accessor, which overrides all earlier
                // values.
                iTraceLevel = accessor.FunctionTraceLevel;
                iLogFileLevel = accessor.FileLogLevel;
                logPath = accessor.FileLogPath;
                // Leading and trailing spaces and NUL characters are removed from the policy path
                // before use.
                logPath = logPath.Trim(' ', '\0');
                
                // The policy level is applied without a range check, in the same way as the
                // earlier steps.
                FunctionTrace.MaxLevel = (FunctionTraceLevel)iTraceLevel;
                // As in the other steps, a file level of zero or less means no file listener.
                if (iLogFileLevel > 0)
                {
                    Trace.Listeners.Add(new FileTraceListener(logPath, (uint)iLogFileLevel));
                }                
                Trace.WriteLine("PicaSvc::Trace Configured through AD.");
                Trace.WriteLine("PicaSvc::FunctionTraceLevel = " + iTraceLevel);
                Trace.WriteLine("PicaSvc::FileLogLevel = " + iLogFileLevel);
                Trace.WriteLine("PicaSvc::FileLogPath = " + logPath);
            }
        }
        #endregion

        #region "IDisposable Pattern"

        /// <summary>
        /// Standard dispose pattern: managed components are released only when disposing is true,
        /// and the base class cleanup always runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            // Always called, whichever path ran above.
            base.Dispose(disposing);
        }
        #endregion
    }
}
