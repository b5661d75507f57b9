/*
 * Drives one accepted ICA connection from setup to teardown. Initialize opens the command channel
 * and accepts the connection. It then uses IOCTLs to push the session id, Thinwire settings,
 * keep-alive values and display resolution to the stack, and records client data into
 * configuration and policy stores. Partway through, it starts a dedicated session thread (Main).
 * That thread waits on an index-ordered array of wait handles, which it shares under _eventsLock
 * with SetDisconnectEventForUser and SetPendingShutdown. Commands from the stack arrive through
 * OnCommand, which can set the volatile _shutdown flag that ends Main's loop; a one-minute
 * System.Timers timer only signals the timeout events for Main to act on. Disposal stops the
 * thread first, then releases events, credentials, timer, printers, bound channels, the command
 * channel, the stack and finally the connection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Timers;

using Obrotro.Ica;
using Obrotro.ICA;

using Obrotro.Utils.Kernel32;
using Obrotro.Utils.Diagnostics;

using Obrotro.GroupPolicy.Accessors;

using Obrotro.Portica.ICA;
using Obrotro.Portica.ICA.Ioctl;
using Obrotro.Portica.Base;

using Obrotro.Portica.Configuration;
using Obrotro.Portica.EventLog;
using Obrotro.Portica.Properties;

namespace Obrotro.Portica
{
    // Handle an established ICA session.
    //  Mainly concerned with dealing with events raised by the stack instance
    //  associated with the session, typically extablished by IcaConnection.Accept().
    //  A session thread monitors a set of Events, receiving notifications of things
    //  the stack thinks the session thread needs to know about.
    internal class IcaSession : SafeDispose
    {
        /// <summary>
        /// Signature of the ConnectionBroke event; handlers get the reason wrapped in
        /// BrokenCnxnArgs, raised from SetBrokenReason and from the Disconnect case in Main.
        /// </summary>
        public delegate void BrokenConnection(BrokenCnxnArgs args);
        public delegate void EventDelegate();
        /// <summary>
        /// Leading marker of a published-application name in the client's initial program string;
        /// ParsePublishedName returns an empty name for any string that does not start with this
        /// character.
        /// </summary>
        const char CTX_APP_DELIMITER = '#';
        /// <summary>
        /// Quote that may wrap the name right after the leading '#'; for "#\"Word Pad\" /x" the
        /// text between the quotes, "Word Pad", becomes the published name.
        /// </summary>
        const char CTX_APP_DELIMITER_LFN = '"';

        // List of Thinwire Registry settings with default values
        struct TW_PARAMETER
        {
            /// <summary>
            /// Key looked up first through ShimGetNumberValue and, if that declines, in
            /// ConfigurationManager by InitializeThinwire.
            /// </summary>
            public string configName;
            /// <summary>
            /// Value sent to the Thinwire channel when neither lookup supplies one.
            /// </summary>
            public uint defaultValue;

            public TW_PARAMETER(
                string name,
                uint value
            )
            {
                configName = name;
                defaultValue = value;
            }
        }

        // Events the session thread waits on, by index.
        enum EventType
        {
            /// <summary>
            /// Index 0 on purpose: WaitAny reports the lowest signalled index, so a pending
            /// shutdown is seen before any other event signalled at the same moment.
            /// </summary>
            Shutdown = 0,
            LocalSAS = 1,
            /// <summary>
            /// This slot holds the command channel's own event rather than one created here, so it
            /// fires when command-channel data has been read.
            /// </summary>
            Command = 2,
            ConnectionTimeOut = 3,
            IdleTimeOut = 4,
            /// <summary>
            /// Starts as an unnamed manual-reset event; SetDisconnectEventForUser swaps in the
            /// named auto-reset DISCONNECT_EVENT_NAME event that TriggerDisconnect sets.
            /// </summary>
            Disconnect = 5,
            /// <summary>
            /// Keyboard and mouse are the last two slots because SetPendingShutdown closes them and
            /// trims the array to KeyboardAttached entries, keeping indexes 0 to 5 valid for Main.
            /// </summary>
            KeyboardAttached = 6,
            MouseAttached = 7,
            /// <summary>
            /// Not an event but the array length; the constructor sizes _events with it.
            /// </summary>
            EventCount = 8,
        }

        // Initialization state of the session.
        enum SetupState
        {
            Constructed = 0,
            /// <summary>
            /// Initialize sets ActiveNormal or ActiveAcr once its steps succeed;
            /// SetSessionFullyInitialized moves either of them to FullyInitialized.
            /// </summary>
            ActiveNormal = 1,
            ActiveAcr = 2,
            FullyInitialized = 3,
        }

        [Flags]
        public enum UiModuleFlags
        {
            /// <summary>
            /// Bit values tested against the UIModuleFlags policy value; only UI_C2H_SEAMLESS is
            /// used here, to detect a seamless session in Initialize and to publish IsSeamless in
            /// InitClientData.
            /// </summary>
            UI_C2H_DISABLE_SOUND = 0x1,
            UI_C2H_RECONNECT = 0x2,
            UI_C2H_DISABLE_CAD = 0x4,
            UI_C2H_PROMPT_PASSWD = 0x8,
            UI_C2H_SEAMLESS = 0x10,
            UI_C2H_WIN_KEYS = 0x20,
            UI_C2H_SGCONNECTION = 0x40,
            UI_C2H_CT_SMARTCARD = 0x800,
        }

        /// <summary>
        /// Thinwire setting names; each is the config key of one _twParams entry, and
        /// ShimGetNumberValue compares incoming names against several of them to substitute policy
        /// values.
        /// </summary>
        const string THIN16_MINCOUNT128B = "MinCount128B";
        const string THIN16_MINCOUNT512B = "MinCount512B";
        const string THIN16_MAXCOUNT128B = "MaxCount128B";
        const string THIN16_MAXCOUNT512B = "MaxCount512B";
        const string THIN16_PERCENTCACHESUBSET = "PercentCacheSubset";
        const string THIN16_PERCENTMAXBITMAPSIZE = "PercentMaxBitmapSize";
        const string THIN16_MINTINYCACHESIZE = "MinTinyCacheSize";
        const string THIN16_FOXPROSLOWDIALOGPAINTINGFIX = "FoxProSlowDialogPaintingFix";
        const string THIN16_MSOFFICE97ASSISTANTFIX = "MSOffice97AssistantFix";
        const string THIN16_ICATHINWIREFLAGS = "ThinWireFlags";
        const string THIN16_MAXLVBMEM = "MaxLVBMem";
        const string THIN16_MAXLARGELVBMEM_SIZE = "MaxLargeLVBMemSize";
        const string THIN16_MAXLARGELVBMEM_NUM = "MaxLargeLVBMemNum";
        const string THIN16_MAX_FRAMES_PER_SECOND = "MaxFramesPerSecond";
        const string THIN16_PERSTCACHE_BANDWIDTH_THRESHOLD_INBITSPS = "PerstCacheBandwidthThresholdInbps";
        /// <summary>
        /// Position of the persistent-cache threshold in _twParams, the fifteenth entry.
        /// InitializeThinwire writes that slot directly, so reordering _twParams would put the
        /// value into a different setting.
        /// </summary>
        const uint THIN16_PERSTCACHE_BANDWIDTH_THRESHOLD_INBITSPS_REGISTRY_SETTING = 14;
        const uint DEFAULT_THIN16_PERSTCACHE_BANDWIDTH_THRESHOLD_INBITSPS = 3000000;

        /// <summary>
        /// Buffer size of 4096 bytes for the command channel and for the temporary keyboard channel
        /// Initialize opens to send a changed keyboard type.
        /// </summary>
        const uint CommandBufferSize = 0x1000;
        /// <summary>
        /// Buffer size of 16384 bytes for the short-lived CTXTW channels opened by
        /// InitializeThinwire and SetThinwire.
        /// </summary>
        const uint ThinwireBufferSize = 0x4000;
        /// <summary>
        /// Public so other code can refer to the same global event; TriggerDisconnect opens it by
        /// this name with Modify rights.
        /// </summary>
        public const string DISCONNECT_EVENT_NAME = @"Global\PicaDisconnectEvent";
        /// <summary>
        /// Named form of _cdmWaitBind, created by SetDisconnectEventForUser with an access list for
        /// the user; AsyncBindVCD sets it once binding has been attempted.
        /// </summary>
        const string CDM_BIND_WAIT = @"Global\CTX_PORTICA_CDM_BIND_WAIT_EVENT";

        /// <summary>
        /// Poll period of the session timer in milliseconds (one minute), so connection and idle
        /// expiry are only noticed at this granularity.
        /// </summary>
        const double SessionTimerInterval = 60000;
        /// <summary>
        /// Bounds in minutes applied to the policy connection and idle timeouts before they are
        /// multiplied by 60000 into milliseconds.
        /// </summary>
        const long MinimumTimerInterval = 1;
        const ulong MaximumTimerInterval = 15372286728UL;

        /// <summary>
        /// Bit in the ICA wrapper flags read by IsCgpUsed; when set, CGP is in use.
        /// </summary>
        const uint ICA_WRAPPER_CGP = 0x01;
        const uint ICA_WRAPPER_NONE = 0x0;

        /// <summary>
        /// Raised with the broken reason when the stack reports a broken connection, and with
        /// BROKENCLASS.Disconnect when the disconnect event fires.
        /// </summary>
        public event BrokenConnection ConnectionBroke;

        // TRUE if the session thread should shut down.
        volatile bool _shutdown = false;
        /// <summary>
        /// Set by DisableDriver before it asks the stack to disable the driver, so a
        /// BROKEN_CONNECTION command that follows is only logged by OnCommand and does not raise
        /// ConnectionBroke again.
        /// </summary>
        volatile bool _disableDriverRequested = false;

        // Session thread.
        volatile Thread _sessionThread = null;

        // State controlling the initialization of the session.
        SetupState _initState = SetupState.Constructed;

        // Array of system Events the session thread waits on.
        //  The specific event being signalled indicates the reason the 
        //  session thread is scheduled to run.
        EventWaitHandle[] _events;

        // Lock guarding the events array.
        object _eventsLock;

        // ICA connection instance.
        IcaConnection _connection;

        // ICA protocol stack instance.
        IcaClientStack _stack;

        // Virtual command channel.
        VirtualChannel _vcCommand;

        // TRUE when ICA graphics initialization completes.
        bool _enabledGraphics = false;

        // TRUE after virtual channels are successfully bound
        bool _Bound;

        // TRUE if the CtxSr tracing is enabled.
        bool _enabledCtxSr = false;

        // Client device configuration.
        PICADDAPI_CONFIG _clientConfig;

        //Client Monitor Layout
        ICA_TW_MONITOR_LAYOUT_INFO _clientMonLayout;

        //WANScaler Config
        WANSCALER_QUERY_OPTIMIZED_OUTBUF _sessionWanScalerConfig;

        // User security context provided by the client if provided.
        ClientCredentials _credentials;

        // Reason why ICA session broke.
        BROKENCLASS _brokenReason;

        // Thinwire settings
        static TW_PARAMETER[] _twParams;

        // Connection timer value
        ulong _connectionTimeOut;

        // Idle timer value
        ulong _idleTimeOut;

        // True if idle timer is enabled
        bool _idleTimerEnabled = false;

        // True if connection timer is enabled
        bool _connectionTimerEnabled = false;

        // Time of the start of the session
        DateTime _sessionStartTime;

        // Idle/Connection timer
        System.Timers.Timer _sessionTimer;

        // True if the timer has been started
        volatile bool _sessionTimerActive = false;

        // Remote IP address
        System.Net.IPAddress _RemoteIPAddr;

        //SessionId
        uint _SessionID;

        // True if its a published app
        bool _isPublishedApp;

        // App Launch Info about the session
        StackControlCallback.AppLaunchInfo2 _appLaunchInfo;

        // Client module data field
        byte[] _clientModuleData = new byte[0];

        // Vista Modern Session Reliability.
        EventWaitHandle _cdmWaitBind = null;
        /// <summary>
        /// Manual-reset global events named after the session id, created by
        /// CreateSessionReliabilityEvents. OnCommand sets one and resets the other on suspend and
        /// resume, so at most one is signalled.
        /// </summary>
        EventWaitHandle _connectionSuspend = null;
        EventWaitHandle _connectionResume = null;

        // Timeout for shutdown in milliseconds - this prevents a deadlock when thread cleanup is not correct
        readonly uint _ShutdownTimeout = (uint)2000;


        // Constructor.
        //  Initialize all the system events the session thread is dependent on.
        //  The event are signalled at various times when the session thread needs to
        //  take some action (process a command from the client, handle a TD request, etc.
        public IcaSession(IcaConnection connection, IcaClientStack stack, System.Net.IPAddress RemoteIPAddr)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            // Initialize moves the state on; until then SessionInitialized and AcrConnection both
            // report false.
            _initState = SetupState.Constructed;

            //Update ShutdownTimeout value from registry
            ConfigurationManager configManager = Singleton<ConfigurationManager>.Instance;
            // Replaces the 2000 ms default used by Shutdown's join when ThreadShutdownTimeout is
            // configured; being readonly, the field can only be written here in the constructor.
            configManager.GetNumberValue(ConfigPortica.ThreadShutdownTimeout, ref _ShutdownTimeout);

            _connection = connection;
            _stack = stack;
            _RemoteIPAddr = RemoteIPAddr;
            // The command channel is only created here; Initialize opens it as its first step, and
            // OnCommand is the callback it is given.
            _vcCommand = new VirtualChannel(CHANNELCLASS.COMMAND, OnCommand, CommandBufferSize);

            try
            {
                // One slot per EventType value, indexed by that value, so Main can cast the
                // WaitAny result straight back to EventType.
                _events = new EventWaitHandle[(int)EventType.EventCount];

                _events[(int)EventType.Shutdown] = new EventWaitHandle(false, EventResetMode.AutoReset);
                // Named global event so that something outside this object can signal it by name;
                // Main treats it as a local SAS and ends the session loop.
                _events[(int)EventType.LocalSAS] = new EventWaitHandle(false, EventResetMode.AutoReset, @"Global\PicaSASEvent");
                _events[(int)EventType.Command] = _vcCommand.Event;
                // Auto-reset, so each expiry signalled by TimerHandler is consumed by exactly one
                // WaitAny return.
                _events[(int)EventType.ConnectionTimeOut] = new EventWaitHandle(false, EventResetMode.AutoReset);	// Connection Timer                                                                                                    
                _events[(int)EventType.IdleTimeOut] = new EventWaitHandle(false, EventResetMode.AutoReset);         // Idle Timer
                // Manual-reset here, so once set it stays signalled; Main sets _shutdown on the
                // first return, which ends the loop anyway.
                _events[(int)EventType.Disconnect] = new EventWaitHandle(false, EventResetMode.ManualReset);	        // Combine CmdConnectResume and CmdIdleTimeoutReason
                // OpenExisting requires both named events to exist already; if not, the
                // WaitHandleCannotBeOpenedException below becomes a PorticaException and
                // construction fails.
                _events[(int)EventType.KeyboardAttached] = EventWaitHandle.OpenExisting(@"Global\PicaKeyboardAttachedEvent");
                _events[(int)EventType.MouseAttached] = EventWaitHandle.OpenExisting(@"Global\PicaMouseAttachedEvent");

                // Unnamed and unsignalled; AsyncBindVCD sets it after binding, and
                // SetDisconnectEventForUser may replace it with the named CDM_BIND_WAIT event.
                _cdmWaitBind = new EventWaitHandle(false, EventResetMode.ManualReset);
            }
            catch (System.Threading.WaitHandleCannotBeOpenedException we)
            {
                trace.Except(we);
                // Each failure is traced and rethrown as a PorticaException naming only the
                // exception type, so callers handle one exception type for any event setup
                // failure.
                throw new PorticaException("Events initialization: WaitHandleCannotBeOpenedException");

            }
            catch (System.IO.IOException ioe)
            {
                trace.Except(ioe);
                throw new PorticaException("Events initialization: IOException");

            }
            catch (System.UnauthorizedAccessException ux)
            {
                trace.Except(ux);
                throw new PorticaException("Events initialization: UnauthorizedAccessException");

            }
            catch (System.ArgumentNullException ne)
            {
                trace.Except(ne);
                throw new PorticaException("Events initialization: ArgumentNullException");

            }
            catch (System.ArgumentException ae)
            {
                trace.Except(ae);
                throw new PorticaException("Events initialization: ArgumentException");
            }

            // _twParams is static, so the first instance builds it and later ones reuse it. Its
            // order must keep MaxFramesPerSecond at index 13 and the persistent-cache threshold at
            // index 14, which InitializeThinwire writes by position.
            if (_twParams == null)
            {
                _twParams = new TW_PARAMETER[]{
					new TW_PARAMETER(THIN16_MINCOUNT128B,  512),
					new TW_PARAMETER(THIN16_MINCOUNT512B, 256),
					new TW_PARAMETER(THIN16_MAXCOUNT128B, 1024),
					new TW_PARAMETER(THIN16_MAXCOUNT512B, 3072),
					new TW_PARAMETER(THIN16_PERCENTCACHESUBSET, 40),
					new TW_PARAMETER(THIN16_PERCENTMAXBITMAPSIZE, 50),
					new TW_PARAMETER(THIN16_MINTINYCACHESIZE, 0x2000),
					new TW_PARAMETER(THIN16_FOXPROSLOWDIALOGPAINTINGFIX, 0),
					new TW_PARAMETER(THIN16_MSOFFICE97ASSISTANTFIX, 0),
					new TW_PARAMETER(THIN16_ICATHINWIREFLAGS, 99),
					new TW_PARAMETER(THIN16_MAXLVBMEM, 8192 * 1000),
					new TW_PARAMETER(THIN16_MAXLARGELVBMEM_SIZE, 0),
					new TW_PARAMETER(THIN16_MAXLARGELVBMEM_NUM, 0),
					new TW_PARAMETER(THIN16_MAX_FRAMES_PER_SECOND,  24),
					new TW_PARAMETER(THIN16_PERSTCACHE_BANDWIDTH_THRESHOLD_INBITSPS, DEFAULT_THIN16_PERSTCACHE_BANDWIDTH_THRESHOLD_INBITSPS)
				};
            }

            // Created once the events exist; Main, SetDisconnectEventForUser and
            // SetPendingShutdown all hold it while touching _events.
            _eventsLock = new object();

            trace.Exit();
        }

        // Accessor for client configuration.
        public PICADDAPI_CONFIG ClientConfig
        { get { return _clientConfig; } }

        // Accessor for client module data.
        public byte[] ClientModuleData
        { get { return _clientModuleData; } }

        // Accessor for WanScaler configuration.
        public WANSCALER_QUERY_OPTIMIZED_OUTBUF WanScalerConfig
        { get { return _sessionWanScalerConfig; } }

        // TRUE if the session is fully initialized.
        public bool SessionInitialized
        { get { return _initState == SetupState.FullyInitialized; } }

        // TRUE if the session has accepted an ACR connection.
        public bool AcrConnection
        { get { return _initState == SetupState.ActiveAcr; } }

        // Reason the ICA connection terminated.
        public BROKENCLASS BrokenReason
        { get { return _brokenReason; } }

        /// <summary>
        /// Set by Initialize from the caller's session id and replaced by NotifyNewSession; 0
        /// before either runs.
        /// </summary>
        public UInt32 ID { get { return _SessionID; } }

        public System.Net.IPAddress RemoteIPAddr { get { return _RemoteIPAddr; } }
        /// <summary>
        /// Becomes null once the session is disposed, since disposal disposes and drops the stack.
        /// </summary>
        public IcaClientStack Stack { get { return _stack; } }

        /// <summary>
        /// An unexpected prior state is only logged; the state becomes FullyInitialized regardless,
        /// after which AcrConnection reports false even for an ACR session.
        /// </summary>
        public void SetSessionFullyInitialized()
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            if ((_initState != SetupState.ActiveAcr) && (_initState != SetupState.ActiveNormal))
            {
                trace.Log(FunctionTraceLevel.Error, "Setup state of {0} was not expected.", _initState);
            }

            _initState = SetupState.FullyInitialized;

            trace.Exit();
        }

        /// <summary>
        /// Runs the setup steps in a fixed order, each only if all earlier ones succeeded, and
        /// returns false at the first failure, after switching the display back to local and
        /// clearing SessionManager's display manager. connectionAlreadyAccepted marks an ACR
        /// reconnection: the accept step is skipped and the state becomes ActiveAcr. The session
        /// thread is started partway through, so the later steps run while Main is already waiting
        /// on events.
        /// </summary>
        public bool Initialize(DisplayManager display, int sessionId, bool connectionAlreadyAccepted)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            bool success = false;

            trace.Log(FunctionTraceLevel.Debug, "Session Checkpoint: open command channel");

            // Registered before anything can fail so OnCommand's redraw and display-IOCTL handling
            // can find the display; it is cleared again at the end if setup fails.
            Singleton<SessionManager>.Instance.SetDisplayManager(display);

            // IMPORTANT: open the command channel first so that the guest doesn't fail timeout
            // waiting for a reply when sending channel data down.
            success = _vcCommand.Open(_connection);
            if (!success)
            {
                trace.Log(FunctionTraceLevel.Error, "Session Checkpoint: failed to open command channel");
            }

            // perform connection acceptance if necessary (typically not while doing ACR)
            if (success && !connectionAlreadyAccepted)
            {
                trace.Log(FunctionTraceLevel.Debug, "Session Checkpoint: connection accept complete");
                // Only for a fresh connection; on ACR the connection was accepted earlier and only
                // the stress event is raised.
                success = _stack.ConnectionAcceptComplete();
                if (!success)
                {
                    trace.Log(FunctionTraceLevel.Error, "Session Checkpoint: failed to accept connection");
                }
                else
                {
                    CDE.IcaStressEvent.IcaConnectionAcceptComplete((UInt32)(sessionId));
                }
            }
            else if (success)
            {
                if (connectionAlreadyAccepted)
                {
                    trace.Log(FunctionTraceLevel.Debug, "Session Checkpoint: connection already accepted previously => ACR reconnection");
                    CDE.IcaStressEvent.IcaConnectionAcceptComplete((UInt32)(sessionId));
                }
            }

            // set up the session id
            if (success)
            {
                trace.Log(FunctionTraceLevel.Debug, "Session Checkpoint: set stack sessionId");
                // _SessionID must be in place before SetSessionID, InitClientData and
                // CreateSessionReliabilityEvents, which all read it.
                _SessionID = ((UInt32)(sessionId));
                success = SetSessionID();
                if (!success)
                {
                    trace.Log(FunctionTraceLevel.Error, "Session Checkpoint: failed to set stack sessionId");
                }
            }

            // set up the thinwire channels
            if (success)
            {
                trace.Log(FunctionTraceLevel.Debug, "Session Checkpoint: initialize Thinwire");
                success = InitializeThinwire();
                if (!success)
                {
                    trace.Log(FunctionTraceLevel.Error, "Session Checkpoint: failed to initialize Thinwire");
                }
            }

            // retrieve the client configuration information.
            if (success)
            {
                trace.Log(FunctionTraceLevel.Debug, "Session Checkpoint: initialize client data");

                // Keyboard values captured before InitClientData replaces _clientConfig; a
                // difference afterwards is pushed to the keyboard channel.
                UInt32 previousKeyboardType = _clientConfig.KeyboardType;
                UInt32 previousKeyboardSubType = _clientConfig.KeyboardSubType;

                success = InitClientData();

                // Runs on ClientConfig even when InitClientData failed; the failure is only acted
                // on afterwards.
                FilterEvidence.Process(ClientConfig);

                //CTXRHOST-1310
                trace.Log(FunctionTraceLevel.Debug, "Keyboard Type: {0} Previous: {1}, Subtype: {2}, Previous: {3}", previousKeyboardType, _clientConfig.KeyboardType, previousKeyboardSubType, _clientConfig.KeyboardSubType);

                if (!success)
                {
                    trace.Log(FunctionTraceLevel.Error, "Session Checkpoint: failed to initialize client data");
                }
                else
                {
                    if ((previousKeyboardType != _clientConfig.KeyboardType) || (previousKeyboardSubType != _clientConfig.KeyboardSubType))
                    {
                        //inform keyboard channel about change in keyboard type
                        ICA_KEYBOARD_TYPEINFO kbdTypeInfo = new ICA_KEYBOARD_TYPEINFO();
                        kbdTypeInfo.keyboardType = _clientConfig.KeyboardType;
                        kbdTypeInfo.keyboardSubType = _clientConfig.KeyboardSubType;
                        kbdTypeInfo.keyboardFunctionKey = _clientConfig.KeyboardFunctionKey;

                        trace.Log(FunctionTraceLevel.Debug, "Keyboard Type has changed. Need to notify the keyboard channel of ICA_KEYBOARD_TYPEINFO: with kbdType: {0} SubType: {1}", kbdTypeInfo.keyboardType, kbdTypeInfo.keyboardSubType);

                        // Temporary keyboard channel opened only to send ICA_KEYBOARD_TYPEINFO and
                        // disposed at the end of the block; if it cannot be opened the change is
                        // logged and setup continues.
                        using (VirtualChannel kbdChannel = new VirtualChannel(CHANNELCLASS.KEYBOARD, null, CommandBufferSize))
                        {
                            if (kbdChannel.Open(_connection))
                            {
                                using (UnmanagedBuffer ubTypeInfo = UnmanagedBuffer.AllocCopy(kbdTypeInfo, System.Reflection.MethodInfo.GetCurrentMethod()))
                                {
                                    trace.Log(FunctionTraceLevel.Debug, "Sending ICA_KEYBOARD_TYPEINFO with kbdType :{0} SubType:{1}", kbdTypeInfo.keyboardType, kbdTypeInfo.keyboardSubType);
                                    kbdChannel.DeviceIoControl(IOCTL.ICA_KEYBOARD_TYPEINFO, ubTypeInfo);
                                }
                            }
                            else
                            {
                                trace.Log(FunctionTraceLevel.Error, "Session Checkpoint: failed to open keyboard channel");
                            }
                        }
                    }
                }
            }

            if (success)
            {
                try
                {
                    // Reads the UIModuleFlags policy value; when its seamless bit is set, the
                    // seamless component must pass TWIVerifyBasicFunctionality.
                    PicaSessionParametersAccessors accessor = new PicaSessionParametersAccessors();
                    if ((accessor.UIModuleFlags & (uint)UiModuleFlags.UI_C2H_SEAMLESS) == (uint)UiModuleFlags.UI_C2H_SEAMLESS)
                    {
                        // Seamless Session Set seamless begunConnection event
                        trace.Log(FunctionTraceLevel.Debug, "Session Checkpoint: verifing seamless component capability");
                        try
                        {
                            uint verifySeamlessComponentStatus = Obrotro.Portica.Interop.Seamls20.TWIVerifyBasicFunctionality();
                            // Any non-zero status, or any exception from the check, fails setup at
                            // once instead of letting the session run into a long timeout later.
                            if (verifySeamlessComponentStatus != 0)
                            {
                                success = false; // Lets not wait for a long timeout. This condition should never happen and there is some problem on the machine.
                                trace.Log(FunctionTraceLevel.Error, "Session Checkpoint: failed to verify seamless component capability with error: {0}", verifySeamlessComponentStatus.ToString());
                            }
                        }
                        catch (Exception ee)
                        {
                            trace.Except(ee);
                            success = false; // Lets not wait for a long timeout. This condition should never happen and there is some problem on the machine.
                            trace.Log(FunctionTraceLevel.Error, "Session Checkpoint: failed to verify seamless component capability");
                        }
                    }
                }
                catch (Exception e)
                {
                    //we want to silently fail here because some Receivers dont support info for this and we should continue setting up the session.
                    trace.Except(e);
                }
            }

            if (success)
            {
                trace.Log(FunctionTraceLevel.Debug, "Session Checkpoint: checking Thinwire version to use");
                // Only clients that want Thinwire 2 are accepted; others fail setup with an event
                // log entry.
                if (!_clientConfig.WantThinwire2)
                {
                    trace.Log(FunctionTraceLevel.Information, "Session Checkpoint: failed because client requested unsupported Thinwire version");
                    ObrotroProvider.EventWriteErrorUnsupportedThinwireVersion("");
                    success = false;
                }
            }

            if (success)
            {
                trace.Log(FunctionTraceLevel.Debug, "Session Checkpoint: checking for connection to self");
                // Refuses a client that appears to be this same machine; IsClientSameAsServer
                // holds the exact test.
                if (IsClientSameAsServer())
                {
                    trace.Log(FunctionTraceLevel.Error, "Session Checkpoint: failed because client address is same as server address");
                    success = false;
                }
            }

            if (success)
            {
                trace.Log(FunctionTraceLevel.Debug, "Session Checkpoint: setting keep alive timer");
                // SetKeepAliveTimer returns true on every path, so this step never stops setup by
                // its return value.
                success = SetKeepAliveTimer();
            }

            if (success)
            {
                trace.Log(FunctionTraceLevel.Debug, "Session Checkpoint: create monitor thread");
                // The session thread starts before HotCache, module data and display switching;
                // those later steps can still fail while Main is already running.
                _sessionThread = new Thread(Main);
                _sessionThread.Start();
            }

            if (success)
            {
                trace.Log(FunctionTraceLevel.Debug, "Session Checkpoint: update HotCache configuration");
                UpdateHotCache();
            }

            if (success)
            {
                trace.Log(FunctionTraceLevel.Debug, "Session Checkpoint: retrieve Client Module Data (best effort)");
                // Outcome is not checked; a failed query only leaves _clientModuleData empty.
                RetrieveClientModuleData(); // best effort only in post-v4 enhancements
            }

            if (success)
            {
                trace.Log(FunctionTraceLevel.Debug, "Session Checkpoint: switching screens");
                // Set before SetThinwire so disposal calls DisableGraphics even if the display
                // switch then fails.
                _enabledGraphics = true;
                success = SetThinwire(display);
            }

            // ACR Remote Logoff
            bool acrExist = false;
            // The ACR cookie check runs only for fresh connections, and only when every step
            // succeeded; a cookie the ACR manager accepts marks this connection ActiveAcr.
            if (!connectionAlreadyAccepted)
            {
                if (success)
                {
                    ACRCOOKIE acrCookie;
                    if (Acr.GetCookie(_stack, out acrCookie))
                    {
                        acrExist = Singleton<StackManager>.Instance.Acr.CheckIfValidConnection(ref acrCookie);
                    }
                    if (acrExist)
                    {
                        _initState = SetupState.ActiveAcr;
                    }
                    else
                    {
                        _initState = SetupState.ActiveNormal;
                    }
                }
            }
            else
            {
                // else, we are on a reconnection
                trace.Log(FunctionTraceLevel.Information, "Connection was already accepted => ACR connection");
                acrExist = true;
                // On a reconnection the state is ActiveAcr whatever the outcome of the earlier
                // steps.
                _initState = SetupState.ActiveAcr;
            }

            if (success)
            {
                trace.Log(FunctionTraceLevel.Debug, "Session Checkpoint: load CtxSr setting");
                // some smart auditing settings
                try
                {
                    // CtxSr is enabled when SmAudAllowed exists and is greater than zero; a
                    // missing value keeps false and any read or cast exception forces false.
                    // SetCtxSrSessionID acts only when this is true.
                    object smartAudit = RegistryUtilities.GetRegValue("SOFTWARE\\Obrotro\\SmartAuditor", "SmAudAllowed");
                    if (smartAudit != null)
                    {
                        _enabledCtxSr = (((int)smartAudit) > 0);
                    }
                }
                catch (Exception e)
                {
                    trace.Except(e);
                    _enabledCtxSr = false;
                }
                trace.Log(FunctionTraceLevel.Debug, "_enabledCtxSr = {0}", _enabledCtxSr);
            }

            if (!success)
            {
                // Undoes the display switch and SessionManager registration; the session thread
                // started above is not stopped here.
                display.SwitchDisplayToLocal();
                Singleton<SessionManager>.Instance.SetDisplayManager(null);
            }

            trace.Exit("Return: {0}", success);
            return success;
        }

        /// <summary>
        /// Creates, or opens if already present, the manual-reset suspend and resume events for the
        /// current _SessionID. Any previous pair is closed first because SetSessionID runs again
        /// from NotifyNewSession with a new id. For session 5 the names are
        /// Global\Ctx_Session0000000005_Suspend and Global\Ctx_Session0000000005_Resume, the id
        /// padded to ten digits. Returns false on any exception, which callers only log.
        /// </summary>
        private bool CreateSessionReliabilityEvents()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool success = false;

            try
            {
                if (_connectionSuspend != null)
                {
                    _connectionSuspend.Close();
                }
                if (_connectionResume != null)
                {
                    _connectionResume.Close();
                }

                string suspendEventName = string.Format(@"Global\Ctx_Session{0:0000000000}_Suspend", _SessionID);
                bool bCreatedNew = false;
                EventWaitHandleSecurity security = new EventWaitHandleSecurity();

                // Everyone gets Synchronize only, so any process may wait on these events but
                // cannot set or reset them; the service's own account gets full control.
                EventWaitHandleAccessRule world_rule = new EventWaitHandleAccessRule(
                   new SecurityIdentifier(WellKnownSidType.WorldSid, null), EventWaitHandleRights.Synchronize, AccessControlType.Allow);

                // Current user gets both synchronization and full control permission
                EventWaitHandleAccessRule update_rule = new EventWaitHandleAccessRule(
                   WindowsIdentity.GetCurrent().User, EventWaitHandleRights.FullControl, AccessControlType.Allow);

                security.AddAccessRule(world_rule);
                security.AddAccessRule(update_rule);


                // bCreatedNew is not checked: an existing event of this name is opened and used as
                // is, and the access list only applies when the event is newly created.
                _connectionSuspend = new EventWaitHandle(false, EventResetMode.ManualReset, suspendEventName, out bCreatedNew, security);

                string resumeEventName = string.Format(@"Global\Ctx_Session{0:0000000000}_Resume", _SessionID);
                _connectionResume = new EventWaitHandle(false, EventResetMode.ManualReset, resumeEventName, out bCreatedNew, security);

                success = true;
            }
            catch (Exception e)
            {
                trace.Debug(FunctionTraceLevel.Error, "Failed to create session reliability events");
                trace.Except(e);
            }

            trace.Exit();

            return success;
        }

        /// <summary>
        /// Queues AsyncBindVCD on the thread pool and returns true at once, so NotifyNewSession
        /// marks _Bound before the bind has run; disposal then unbinds whether or not that bind
        /// succeeded.
        /// </summary>
        private bool VcBind(UInt32 SessionId)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());

            //Actual VC bind happens in this thread asynchronously
            System.Threading.ThreadPool.QueueUserWorkItem(AsyncBindVCD, SessionId);

            trace.Exit();
            return true;
        }

        //Bind may take much time overlaying with remaining part of session startup
        private void AsyncBindVCD(object state)
        {
            // Runs on a pool thread with the session id boxed as its state; configuration must
            // precede binding.
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            UInt32 ssId = (UInt32)state;


            // Setup virtual channel drivers.
            trace.Log(FunctionTraceLevel.Debug, "Session Checkpoint: Configuring virtual channel drivers");
            Singleton<VCDManager>.Instance.Configure();

            // Bind virtual channel drivers.
            trace.Log(FunctionTraceLevel.Debug, "Session Checkpoint: binding virtual channel drivers");
            if (!Singleton<VCDManager>.Instance.Bind(ssId))
            {
                trace.Log(FunctionTraceLevel.Error, "Session Checkpoint: failed to bind virtual channel drivers");
            }
            try
            {
                // Set whether or not Bind succeeded, so anything waiting on the event is released
                // in both cases; exceptions from a handle already closed by disposal or
                // replacement are only traced.
                if (_cdmWaitBind != null)
                {
                    _cdmWaitBind.Set();
                }
            }
            catch (Exception we)
            {
                trace.Except(we);
            }
            //Disable CDM virtual channel if driver not allowed 
            bool cdmFlags = false;
            // Drive redirection policy is read for this session id; when it is not allowed, the
            // CTXCDM channel is unbound after the bind.
            VCPoliciesAccessors policies = new VCPoliciesAccessors((int)ssId);
            cdmFlags = policies.AllowDriveRedir;
            if (!cdmFlags)
            {
                DisableCdmVirtualChannel();
            }

            trace.Exit();
        }

        // Update HotCache configuration
        public void UpdateHotCache()
        {
            // Refreshes the cached audio, visual and multimedia policy values in HotCache;
            // Initialize calls it after the session thread starts, and it is public so it can be
            // run again.
            Singleton<HotCache>.Instance.UpdateClientAudioQuality();
            Singleton<HotCache>.Instance.UpdateClientAudioQualityPolicy();
            Singleton<HotCache>.Instance.UpdatePolicyDisableClientAudioMapping();
            Singleton<HotCache>.Instance.UpdatePolicyTurnOnClientAudioMicrophone();
            Singleton<HotCache>.Instance.UpdatePolicyTurnOffWallpaper();
            Singleton<HotCache>.Instance.UpdatePolicyTurnOffMenuWindowAnimation();
            Singleton<HotCache>.Instance.UpdatePolicyDoNotShowWindowContentsWhileDragging();
            Singleton<HotCache>.Instance.UpdateSpeedScreenMultimediaEnabled();
            Singleton<HotCache>.Instance.UpdateSpeedScreenMultimediaShadowDisable();
            Singleton<HotCache>.Instance.UpdateSpeedScreenMultimediaUseDefaultBufferSize();
            Singleton<HotCache>.Instance.UpdateSpeedScreenMultimediaUserBufferSize();
        }

        //push CDM user policies at logon
        public bool RefreshCdmPolicies(UInt32 SessionID)
        {
            // Pushes CDM policies through this session's stack; the result is that call's result.
            return IcaCdmPolicy.PushCdmPoliciesToWd(_stack, SessionID);
        }

        // Query and return the ICA session idle time.
        internal bool GetElapsedInputTimeInMilliSeconds(out ulong timeSinceLastInput)
        {
            // Both buffers start as copies of an empty ICA_TIME_SINCE_LAST_INPUT; the stack fills
            // the return buffer, which is read back. The value is in milliseconds and is compared
            // with _idleTimeOut by TimerHandler; with no stack or a failed IOCTL the result is
            // false and 0.
            ICA_TIME_SINCE_LAST_INPUT ti = new ICA_TIME_SINCE_LAST_INPUT();
            timeSinceLastInput = 0;

            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            bool success = false;

            using (UnmanagedBuffer inBuffer = UnmanagedBuffer.AllocCopy(ti, MethodInfo.GetCurrentMethod()), returnBuffer = UnmanagedBuffer.AllocCopy(ti, MethodInfo.GetCurrentMethod()))
            {
                if (_stack != null)
                {
                    success = _stack.DeviceIoControl(IOCTL.ICA_STACK_QUERY_TIME_SINCE_LAST_INPUT, inBuffer, returnBuffer);
                }

                if (success)
                {
                    returnBuffer.ToStructure(0, ref ti);
                    timeSinceLastInput = ti.timeSinceLastInput;
                    success = true;
                }
                else
                {
                    trace.Log(FunctionTraceLevel.Error, Resources.Timers_QueryTimeSinceLastInputError);
                    timeSinceLastInput = 0;
                    success = false;
                }
            }

            return success;
        }

        /// <summary>
        /// Acts only while _shutdown is false: it sets the flag, signals the Shutdown event so
        /// Main's WaitAny returns, and waits up to _ShutdownTimeout milliseconds for the thread,
        /// aborting it after that. If _shutdown was already set, for example by a broken-connection
        /// command or by Main itself, it returns without signalling or joining.
        /// </summary>
        private void Shutdown()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            if (!_shutdown)
            {
                _shutdown = true;

                _events[(int)EventType.Shutdown].Set();

                // Never joins from the session thread itself, which would wait on its own exit
                // until the timeout.
                if (_sessionThread != null && !_sessionThread.Equals(Thread.CurrentThread) && _sessionThread.IsAlive)
                {
                    if (!_sessionThread.Join((int)_ShutdownTimeout))
                    {
                        trace.Log(FunctionTraceLevel.Error, "Session shutdown timed out - Aborting thread");
                        _sessionThread.Abort();
                    }
                    _sessionThread = null;
                }
            }

            trace.Exit();
        }

        /// <summary>
        /// Runs on each one-minute tick; AutoReset is off, so the timer fires once per Start. It
        /// only signals ConnectionTimeOut or IdleTimeOut and stops the timer; Main reacts by
        /// disconnecting the remote console user. _sessionTimerActive gates the work so a tick
        /// racing with an expiry or disposal does nothing.
        /// </summary>
        private void TimerHandler(object sender, ElapsedEventArgs e)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            if (_sessionTimerActive)
            {
                if (_connectionTimerEnabled == true)
                {
                    DateTime currentTime = DateTime.UtcNow;
                    // Wall-clock time since InitializeConnectionTimers; with a 1440-minute policy
                    // the limit is 86,400,000 ms, detected on the first tick after 24 hours.
                    if ((currentTime - _sessionStartTime).TotalMilliseconds > _connectionTimeOut)
                    {
                        _sessionTimerActive = false;

                        _sessionTimer.Stop();

                        _events[(int)EventType.ConnectionTimeOut].Set();
                        trace.Log("Connection timer expired");
                        ObrotroProvider.EventWriteErrorCnxnTimerExpired("");
                    }
                }

                if (_idleTimerEnabled == true)
                {
                    ulong timeSinceLastInput = 0;
                    bool bGetIdleTimeSuccess = GetElapsedInputTimeInMilliSeconds(out timeSinceLastInput);

                    if (bGetIdleTimeSuccess)
                    {
                        // Example: a 30-minute policy gives 1,800,000 ms; a reading of 1,800,001
                        // ms without input signals IdleTimeOut and stops polling.
                        if (timeSinceLastInput > _idleTimeOut)
                        {
                            _sessionTimerActive = false;
                            _sessionTimer.Stop();

                            _events[(int)EventType.IdleTimeOut].Set();
                            trace.Log("Idle timer expired");
                            ObrotroProvider.EventWriteErrorIdleTimerExpired("");
                            return;
                        }
                        else
                        {
                            // Not yet idle long enough, so the one-shot timer is armed for another
                            // minute.
                            _sessionTimerActive = true;
                            _sessionTimer.Start();
                        }
                    }
                    else
                    {
                        //GetIdle query failed, restart the timer 
                        trace.Log(Resources.Timers_QueryTimeSinceLastInputFailed);
                        // A failed query is treated as not idle: the timer is rearmed and the next
                        // tick tries again.
                        _sessionTimerActive = true;
                        _sessionTimer.Start();
                    }
                }
            }
        }

        // Initialize Connection and Idle timers for the session
        internal bool InitializeConnectionTimers(int sessionID)
        {
            // Reads both timeouts from ICA policy for the given session, clamps each to
            // MinimumTimerInterval..MaximumTimerInterval minutes and converts them to
            // milliseconds. It creates a one-shot 60-second timer only when at least one timeout
            // is enabled. Whenever it returns, it returns true; a policy value that cannot be read
            // stays 0 and is raised to one minute.
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            bool bReturn = true;
            _connectionTimerEnabled = false;

            trace.Log("Retrieving timer values.  Session ID={0}", sessionID);
            // Get Connection and Idle timers (obtained from policy settings)
            ICAPoliciesAccessors ica = new ICAPoliciesAccessors(sessionID);

            // Connection Timer
            _connectionTimerEnabled = ica.EnableSessionConnectionTimer;
            trace.Log("Enable Session Connection Timer={0}", _connectionTimerEnabled);

            if (_connectionTimerEnabled == true)
            {
                UInt32 connectionTimerInterval = 0;
                try
                {
                    // Default is 1440 (24 hours)
                    connectionTimerInterval = (uint)ica.SessionConnectionTimerInterval;	// Minutes
                    trace.Log("Session Connection Timer Interval= {0} minutes.", connectionTimerInterval);
                }
                catch (System.UnauthorizedAccessException uae)
                {
                    trace.Except(uae);
                }
                catch (System.InvalidOperationException ioe)
                {
                    trace.Except(ioe);
                }

                // Example: 0 or an unreadable value becomes 1 minute (60,000 ms); a policy of 1440
                // becomes 86,400,000 ms.
                _connectionTimeOut = (ulong)connectionTimerInterval; //_connectionTimeOut is in minutes
                if (_connectionTimeOut < MinimumTimerInterval)
                {
                    trace.Log(FunctionTraceLevel.Error, Resources.Timers_ConnectionTimeOutTooSmall);
                    _connectionTimeOut = MinimumTimerInterval;
                }
                if (_connectionTimeOut > MaximumTimerInterval)
                {
                    trace.Log(FunctionTraceLevel.Error, Resources.Timers_ConnectionTimeOutTooBig);
                    _connectionTimeOut = MaximumTimerInterval;
                }

                // Convert to milliseconds
                _connectionTimeOut *= 1000 * 60;

                // Record the time at session initialization
                _sessionStartTime = System.DateTime.UtcNow;
            }
            else
            {
                trace.Log(FunctionTraceLevel.Error, Resources.Timers_ConnectionTimerDisabled);
            }

            //// Idle Timer
            _idleTimerEnabled = false;
            try
            {
                _idleTimerEnabled = ica.EnableSessionIdleTimer;
                trace.Log("Enable Session Idle Timer={0}", _idleTimerEnabled);
            }
            catch (System.UnauthorizedAccessException uae)
            {
                trace.Except(uae);
            }
            catch (System.InvalidOperationException ioe)
            {
                trace.Except(ioe);
            }


            if (_idleTimerEnabled)
            {
                UInt32 idleTimerInterval = 0;
                try
                {
                    // Default is 1440 (24 hours)
                    idleTimerInterval = (uint)ica.SessionIdleTimerInterval;	// Minutes
                    trace.Log("Session Idle Timer Interval= {0} minutes.", idleTimerInterval);
                }
                catch (System.UnauthorizedAccessException uae)
                {
                    trace.Except(uae);
                }
                catch (System.InvalidOperationException ioe)
                {
                    trace.Except(ioe);
                }

                _idleTimeOut = (ulong)idleTimerInterval; //_idleTimeOut is in minutes
                if (_idleTimeOut < MinimumTimerInterval)
                {
                    trace.Log(FunctionTraceLevel.Error, Resources.Timers_IdleTimeOutTooSmall);
                    _idleTimeOut = MinimumTimerInterval;
                }
                if (_idleTimeOut > MaximumTimerInterval)
                {
                    trace.Log(FunctionTraceLevel.Error, Resources.Timers_IdleTimeOutTooBig);
                    _idleTimeOut = MaximumTimerInterval;
                }

                // Convert to milliseconds
                _idleTimeOut *= 1000 * 60;
            }
            else
            {
                trace.Log(FunctionTraceLevel.Error, Resources.Timers_IdleTimerDisabled);
            }

            // Timer only exists when some timeout is enabled; SafeDisposeObj stops and closes it
            // if present.
            if (_idleTimerEnabled || _connectionTimerEnabled)
            {
                // Create the Timer
                _sessionTimer = new System.Timers.Timer();
                _sessionTimer.Enabled = false;
                _sessionTimer.Interval = SessionTimerInterval;
                // Off so each tick is one-shot and TimerHandler decides whether to rearm.
                _sessionTimer.AutoReset = false;
                _sessionTimer.Elapsed += new System.Timers.ElapsedEventHandler(TimerHandler);

                // Set before Start so the first tick is not ignored by TimerHandler's gate.
                _sessionTimerActive = true;

                _sessionTimer.Start();

            }

            return bReturn;
        }

        private bool InitializeThinwire()
        {
            // Opens a temporary CTXTW channel, checks it is bound, then sends the Thinwire
            // settings array and a 32 bpp maximum colour depth. Returns false only when the
            // channel cannot be opened or is not bound; failures of the two setting IOCTLs are
            // logged and ignored.
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool success = false;

            using (VirtualChannel channelTw = new VirtualChannel("CTXTW  ", null, ThinwireBufferSize))
            {
                if (!channelTw.Open(_connection))
                {
                    trace.Log(FunctionTraceLevel.Error, Resources.ThinWireChannel_OpenFailed);
                }
                else
                {
                    if (channelTw.DeviceIoControl(IOCTL.ICA_VIRTUAL_BOUND))
                    {
                        success = true;

                        // Thinwire buffer size registry values override defaults.
                        ConfigurationManager configManager = Singleton<ConfigurationManager>.Instance;

                        ICA_TW_SETTINGS_DATA twSettings = new ICA_TW_SETTINGS_DATA();
                        // One slot per _twParams entry, in the same order, so slot positions match
                        // the entry positions.
                        twSettings.TwRegSettings = new uint[_twParams.GetLength(0)];

                        //Need to introduce the "Thinwire" section under registry, if it is not already there
                        try
                        {
                            Microsoft.Win32.RegistryKey twsettings = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OBROTRO\PORTICA\THINWIRE", Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree);
                        }
                        catch (System.Exception ue)
                        {
                            trace.Except(ue);
                        }

                        // Each slot starts at its default; ShimGetNumberValue supplies a policy
                        // value for some names, and only when it declines is the
                        // ConfigurationManager value used, so policy takes precedence over
                        // configuration.
                        for (int i = 0; i < _twParams.GetLength(0); i++)
                        {
                            twSettings.TwRegSettings[i] = _twParams[i].defaultValue;
                            if (!ShimGetNumberValue(_twParams[i].configName, ref twSettings.TwRegSettings[i]))
                            {
                                configManager.GetNumberValue(_twParams[i].configName, ref twSettings.TwRegSettings[i]);
                            }
                            trace.Log(FunctionTraceLevel.Verbose, "{0}={1}", _twParams[i].configName, twSettings.TwRegSettings[i]);
                        }

                        //CTXRHOST-1237
                        //set the default value of THIN16_MAX_FRAMES_PER_SECOND to 24fps value as the Policy is in Framesize and not in FPS
                        twSettings.TwRegSettings[13] = 24;
                        GraphicsPoliciesAccessors accessors = new GraphicsPoliciesAccessors();
                        twSettings.TwRegSettings[13] = (uint)accessors.FramesPerSecond;
                        trace.Log("MaxFramesPerSecond re-set to: {0}", twSettings.TwRegSettings[13]);

                        // Slot 14 likewise ends as the PersistentCache graphics policy value,
                        // overriding anything the loop produced.
                        twSettings.TwRegSettings[THIN16_PERSTCACHE_BANDWIDTH_THRESHOLD_INBITSPS_REGISTRY_SETTING] = DEFAULT_THIN16_PERSTCACHE_BANDWIDTH_THRESHOLD_INBITSPS;
                        twSettings.TwRegSettings[THIN16_PERSTCACHE_BANDWIDTH_THRESHOLD_INBITSPS_REGISTRY_SETTING] = (uint)accessors.PersistentCache;

                        using (UnmanagedBuffer inBuffer = UnmanagedBuffer.AllocCopy(twSettings, MethodInfo.GetCurrentMethod()))
                        {
                            success = channelTw.DeviceIoControl(IOCTL.ICA_SET_THINWIRE_SETTINGS, inBuffer, null);
                            if (success == false)
                            {
                                trace.Log(FunctionTraceLevel.Error, "IOCTL_ICA_SET_THINWIRE_SETTINGS failed.  Failure ignored.");
                                success = true; // Ignore failure
                                ObrotroProvider.EventWriteErrorIcaSetThinwireSettings("");
                            }
                        }

                        ICA_MAX_COLOR_DEPTH maxColorDepth = new ICA_MAX_COLOR_DEPTH();
                        maxColorDepth.reserved = 0;
                        // 32 bpp is sent as the maximum independent of the client's colour depth;
                        // SetThinwire applies the client's own depth separately.
                        maxColorDepth.MaxColorDepth = 32;

                        using (UnmanagedBuffer mcdInBuffer = UnmanagedBuffer.AllocCopy(maxColorDepth, MethodInfo.GetCurrentMethod()))
                        {
                            success = channelTw.DeviceIoControl(IOCTL.ICA_SET_MAX_COLOR_DEPTH, mcdInBuffer, null);
                            if (success == false)
                            {
                                trace.Log(FunctionTraceLevel.Error, "IOCTL_ICA_SET_MAX_COLOR_DEPTH failed for {0}bpp.  Failure ignored.", maxColorDepth.MaxColorDepth);
                                ObrotroProvider.EventWriteErrorIcaSetMaxColorDepth("");
                                success = true; // Ignore failure.
                            }
                        }
                    }
                    else
                    {
                        trace.Log(FunctionTraceLevel.Error, Resources.ThinWireChannel_NotBound);
                    }
                }
            }
            trace.Exit("Return:{0}", success);
            return success;
        }

        string GetLicensingModel()
        {
            // Returns LicensingModel from the VirtualDesktopAgent State registry key as text, or
            // an empty string when the key or value is missing or reading throws.
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            string modelString = "";
            try
            {
                using (Microsoft.Win32.RegistryKey headKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\VirtualDesktopAgent\State", Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree))
                {
                    if (headKey != null)
                    {
                        object model = headKey.GetValue("LicensingModel");
                        if (model != null)
                        {
                            modelString = model.ToString();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                trace.Except(e);
            }
            trace.Exit("Return: \"{0}\"", modelString);
            return modelString;
        }

        private bool InitClientData()
        {
            // Asks the stack for the client's data and records it three ways: policy settings for
            // this session, a ConfigurationDocument pushed into ConfigurationManager, and fields
            // other methods read later (_sessionWanScalerConfig, _clientMonLayout, _credentials,
            // _appLaunchInfo). Returns true only when the stack query succeeds, the configuration
            // update does not throw and the stack returns credentials; errors while writing policy
            // settings are only traced.
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool success = false;
            // Reset first, so a failed query leaves a fresh structure instead of data from an
            // earlier call.
            _clientConfig = new PICADDAPI_CONFIG();

            // GetClientData fills _clientConfig in place; when it fails, nothing below runs and
            // the method returns false.
            if (_stack.GetClientData(ref _clientConfig))
            {
                ConfigurationDocument configuration = new ConfigurationDocument();

                trace.Log(FunctionTraceLevel.Debug, "ClientName {0} SerialNumber {1} Session Id {2}", _clientConfig.ClientName, _clientConfig.SerialNumber, ID);

                // Defense in depth.
                try
                {
                    List<string> appNames = new List<string>();

                    // Create a reference to the group policy accessors.
                    PicaSessionParametersAccessors picaPolicySettings = new PicaSessionParametersAccessors();
                    SessionParametersAccessors sessionPolicySettings = new SessionParametersAccessors();

                    int encryptionLevel = _clientConfig.ClientEncryptionLevel;

                    // Decided through the broker from the parsed published name; it controls which
                    // of InitialProgram and DesktopName is written below and the CTXTYPE that
                    // SetClientDetails sends later.
                    IsPublishedApp = RetrieveIsPublishedApp();

                    // Store all the client details into the combined picaPolicySettings
                    PolicyWriter.SetSetting(picaPolicySettings, "ClientName", _clientConfig.ClientName);
                    PolicyWriter.SetSetting(picaPolicySettings, "ClientAddressFamily", (int)_clientConfig.ClientSockAddress.AddressFamily);

                    System.Net.IPAddress ClientSockIPAddr = _clientConfig.ClientSockAddress.IPAddress;
                    PolicyWriter.SetSetting(picaPolicySettings, "ClientAddress", ClientSockIPAddr.ToString());

                    PolicyWriter.SetSetting(picaPolicySettings, "ClientDirectory", _clientConfig.ClientDirectory);
                    PolicyWriter.SetSetting(picaPolicySettings, "EncryptionLevel", encryptionLevel);
                    PolicyWriter.SetSetting(picaPolicySettings, "ClientHardwareId", (int)_clientConfig.SerialNumber);
                    PolicyWriter.SetSetting(picaPolicySettings, "ClientProductId", (int)_clientConfig.ClientProductId);

                    PolicyWriter.SetSetting(picaPolicySettings, "HRes", (int)_clientConfig.HorizontalRes);
                    PolicyWriter.SetSetting(picaPolicySettings, "VRes", (int)_clientConfig.VerticalRes);
                    PolicyWriter.SetSetting(picaPolicySettings, "WorkDirectory", _clientConfig.WorkDirectory);
                    PolicyWriter.SetSetting(picaPolicySettings, "UIModuleVersionH", (int)_clientConfig.WDVersionHigh);
                    PolicyWriter.SetSetting(picaPolicySettings, "UIPreferredIconBPP", (int)_clientConfig.PreferredIconBPP);

                    // PublishedName is the substring
                    PolicyWriter.SetSetting(picaPolicySettings, "PublishedName", ParsePublishedName(_clientConfig.InitialProgram));
                    PolicyWriter.SetSetting(picaPolicySettings, "ClientVersion", _clientConfig.ClientVersion);
                    PolicyWriter.SetSetting(picaPolicySettings, "ClientBuildNumber", (int)_clientConfig.ClientBuildNumber);
                    PolicyWriter.SetSetting(picaPolicySettings, "WanScalersPresent", _clientConfig.bWanScalersPresent);

                    // Licensing model
                    PolicyWriter.SetSetting(picaPolicySettings, "LicensingModel", GetLicensingModel());
                    PolicyWriter.SetSetting(picaPolicySettings, "IsPublishedApp", IsPublishedApp);

                    // The raw initial program is recorded only for a published application;
                    // otherwise the setting is an empty string.
                    if (IsPublishedApp)
                    {
                        PolicyWriter.SetSetting(picaPolicySettings, "InitialProgram", _clientConfig.InitialProgram);
                    }
                    else
                    {
                        PolicyWriter.SetSetting(picaPolicySettings, "InitialProgram", string.Empty);
                    }

                    trace.Log(FunctionTraceLevel.Debug, "HRes {0} VRes {1}", _clientConfig.HorizontalRes.ToString(), _clientConfig.VerticalRes.ToString());

                    // Only the seamless bit is derived from the client config; every other flag
                    // bit stays 0.
                    uint UIModuleFlags = 0;
                    if (_clientConfig.IsSeamless)
                    {
                        UIModuleFlags = (uint)UiModuleFlags.UI_C2H_SEAMLESS;
                    }
                    PolicyWriter.SetSetting(picaPolicySettings, "UIModuleFlags", (int)UIModuleFlags);

                    string remoteAddress = "";
                    int addressFamily = 0;
                    if (RemoteIPAddr != null)
                    {
                        try
                        {
                            remoteAddress = RemoteIPAddr.ToString();
                            if (RemoteIPAddr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            {
                                addressFamily = 1;
                            }
                            else if (RemoteIPAddr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                            {
                                addressFamily = 2;
                            }
                            else
                            {
                                addressFamily = 0;
                            }
                        }
                        catch (Exception e)
                        {
                            trace.Except(e);
                        }
                    }
                    PolicyWriter.SetSetting(picaPolicySettings, "ConnectedViaIpAddress", remoteAddress);
                    PolicyWriter.SetSetting(picaPolicySettings, "ConnectedViaIpAddressFamily", addressFamily);

                    // Store all the client details into the target picaPolicySettings (in this case the PicaSessionParameters class)

                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "ClientName", picaPolicySettings.ClientName);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "ClientAddress", picaPolicySettings.ClientAddress);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "ClientAddressFamily", picaPolicySettings.ClientAddressFamily);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "ClientBuildNumber", picaPolicySettings.ClientBuildNumber);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "ClientVersion", picaPolicySettings.ClientVersion);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "ClientHardwareId", picaPolicySettings.ClientHardwareId);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "ClientProductId", picaPolicySettings.ClientProductId);

                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "EncryptionLevel", picaPolicySettings.EncryptionLevel);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "HRes", picaPolicySettings.HRes);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "VRes", picaPolicySettings.VRes);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "WorkDirectory", picaPolicySettings.WorkDirectory);

                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "UIModuleVersionH", picaPolicySettings.UIModuleVersionH);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "UIModuleFlags", picaPolicySettings.UIModuleFlags);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "UIPreferredIconBPP", picaPolicySettings.UIPreferredIconBPP);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "PublishedName", picaPolicySettings.PublishedName);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "WanScalersPresent", picaPolicySettings.WanScalersPresent);

                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "UIModuleFlags", picaPolicySettings.UIModuleFlags);

                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "ConnectedViaIpAddress", picaPolicySettings.ConnectedViaIpAddress);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "ConnectedViaIpAddressFamily", picaPolicySettings.ConnectedViaIpAddressFamily);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "IsPublishedApp", picaPolicySettings.IsPublishedApp);

                    if (IsPublishedApp)
                    {
                        PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "InitialProgram", picaPolicySettings.InitialProgram);
                        PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "DesktopName", string.Empty);
                    }
                    else
                    {
                        PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "InitialProgram", string.Empty);
                        PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "DesktopName", picaPolicySettings.InitialProgram);
                    }

                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "AppNames", appNames);
                }
                catch (Exception e)
                {
                    trace.Log(FunctionTraceLevel.Debug, "{0}", e.ToString());
                }


                // The same client data, under ConfigClient and ConfigSession keys, is staged here;
                // AllocateIcaRedrawScreenMsg later reads colour depth and resolution back from
                // ConfigurationManager.
                configuration.Set(ConfigClient.KeyboardLayout, _clientConfig.KeyboardLayout);
                configuration.Set(ConfigClient.KeyboardType, _clientConfig.KeyboardType);
                configuration.Set(ConfigClient.PreferredIconBPP, (uint)_clientConfig.PreferredIconBPP);
                configuration.Set(ConfigClient.KeyboardSubType, _clientConfig.KeyboardSubType);
                configuration.Set(ConfigClient.KeyboardFunctionKey, _clientConfig.KeyboardFunctionKey);
                configuration.Set(ConfigClient.InputLocale, _clientConfig.InputLocale);
                configuration.Set(ConfigClient.MaxColorDepth, _clientConfig.MaxColorDepth);
                configuration.Set(ConfigClient.HorizontalResolution, _clientConfig.HorizontalRes);
                configuration.Set(ConfigClient.VerticalResolution, _clientConfig.VerticalRes);
                configuration.Set(ConfigClient.EncodingType, _clientConfig.EncodingType);
                configuration.Set(ConfigClient.SerialNumber, _clientConfig.SerialNumber);
                configuration.Set(ConfigClient.BuildNumber, _clientConfig.ClientBuildNumber);
                configuration.Set(ConfigClient.Version, _clientConfig.ClientVersion);
                configuration.Set(ConfigClient.HardwareId, _clientConfig.ClientHardwareId);
                configuration.Set(ConfigClient.ProductId, (uint)_clientConfig.ClientProductId);
                configuration.Set(ConfigClient.MousePresent, _clientConfig.MousePresent);
                configuration.Set(ConfigClient.DoubleClick, _clientConfig.ClientDoubleClickSupport);
                configuration.Set(ConfigClient.EnableWindowsKey, _clientConfig.EnableWindowsKey);
                configuration.Set(ConfigClient.IsAutoReconnect, _clientConfig.IsAutoReconnect);
                configuration.Set(ConfigClient.IsPassthrough, _clientConfig.IsPassthrough);
                configuration.Set(ConfigClient.IsSeamless, _clientConfig.IsSeamless);
                configuration.Set(ConfigClient.PromptForPassword, _clientConfig.PromptForPassword);
                configuration.Set(ConfigClient.DisableCtrlAltDel, _clientConfig.DisableCtrlAltDel);
                configuration.Set(ConfigClient.HighestVersion, (uint)_clientConfig.HightestSupportedVersion);
                configuration.Set(ConfigClient.LowestVersion, (uint)_clientConfig.LowestSupportedVersion);
                configuration.Set(ConfigClient.EncryptionLevel, (uint)_clientConfig.ClientEncryptionLevel);
                configuration.Set(ConfigClient.AddressFamily, (uint)_clientConfig.ClientSockAddress.AddressFamily);
                System.Net.IPAddress ClientIPAddr = _clientConfig.ClientSockAddress.IPAddress;
                configuration.Set(ConfigClient.Address, ClientIPAddr.ToString());
                configuration.Set(ConfigClient.Name, _clientConfig.ClientName);
                configuration.Set(ConfigClient.WDVersionHigh, _clientConfig.WDVersionHigh);
                configuration.Set(ConfigClient.IcaBufferLength, _clientConfig.ICABufferLength);
                configuration.Set(ConfigClient.Directory, _clientConfig.ClientDirectory);
                configuration.Set(ConfigSession.InitialProgram, _clientConfig.InitialProgram);
                configuration.Set(ConfigSession.PublishedName, ParsePublishedName(_clientConfig.InitialProgram));
                configuration.Set(ConfigSession.WorkDirectory, _clientConfig.WorkDirectory);
                _sessionWanScalerConfig = new WANSCALER_QUERY_OPTIMIZED_OUTBUF();
                // WAN scaler values are added only when the stack query succeeds; otherwise the
                // field stays a new empty structure for WanScalerConfig.
                if (_stack.GetWanScalerConfig(ref _sessionWanScalerConfig))
                {
                    configuration.Set(ConfigSession.WanScalerIcaClientProtocolVersion, (uint)_sessionWanScalerConfig.IcaClientProtocolVersion);
                    configuration.Set(ConfigSession.WanScalerIcaClientFlags, _sessionWanScalerConfig.IcaClientFlags);
                    configuration.Set(ConfigSession.WanScalerClientWsProtocolVersion, (uint)_sessionWanScalerConfig.ClientWsProtocolVersion);
                    configuration.Set(ConfigSession.WanScalerClientWsFlags, _sessionWanScalerConfig.ClientWsFlags);
                    configuration.Set(ConfigSession.WanScalerServerWsProtocolVersion, (uint)_sessionWanScalerConfig.ServerWsProtocolVersion);
                    configuration.Set(ConfigSession.WanScalerServerWsFlags, _sessionWanScalerConfig.ServerWsFlags);
                    configuration.Set(ConfigSession.WanScalerCpsServerProtocolVersion, (uint)_sessionWanScalerConfig.CpsServerProtocolVersion);
                    configuration.Set(ConfigSession.WanScalerCpsServerFlags, _sessionWanScalerConfig.CpsServerFlags);
                    configuration.Set(ConfigSession.WanScalerCompressionDisabled, _sessionWanScalerConfig.bCompressionDisabled);
                    configuration.Set(ConfigSession.WanScalerPrinterCompressionDisabled, _sessionWanScalerConfig.bPrinterCompressionDisabled);
                    configuration.Set(ConfigSession.WanScalerSessionReliabilityDisabled, _sessionWanScalerConfig.bSessionReliabilityDisabled);
                }
                // A failed monitor layout query is only logged; SetThinwire and
                // AllocateIcaRedrawScreenMsg then use whatever _clientMonLayout holds.
                if (!_stack.GetClientMonitorLayout(ref _clientMonLayout))
                {
                    trace.Log("Failed to get Client Monitor Layout");
                }

                try
                {
                    ConfigurationManager configManager = Singleton<ConfigurationManager>.Instance;
                    // The document is applied before credentials are fetched; a
                    // ConfigurationException skips the credential step and leaves success false.
                    configManager.Update(configuration.CreateXml("Config", "Portica.xsd"));

                    ClientCredentials credentials;
                    if (_stack.GetCredentials(out credentials, _clientConfig))
                    {
                        // This instance owns the credentials until TakeOwnershipOfCredentials
                        // hands them out; disposal frees them if they are still held.
                        _credentials = credentials;
                        success = true;
                    }
                }
                catch (ConfigurationException ce)
                {
                    trace.Except(ce);
                }

                try
                {
                    // Launch info, including the allowed-user list used by
                    // IsUserAllowedToLaunchApp, is fetched only for published applications with a
                    // non-empty parsed name; errors are traced and leave it unchanged.
                    if (IsPublishedApp)
                    {
                        string initialProgram = ParsePublishedName(ClientConfig.InitialProgram);
                        if (!string.IsNullOrEmpty(initialProgram))
                        {
                            _appLaunchInfo = Singleton<BrokerAgentFacade>.Instance.BrokerAgentGetAppLaunchInfo2(initialProgram);
                        }
                    }
                }
                catch (Exception e)
                {
                    trace.Except(e);
                }
            }

            trace.Exit();
            return success;
        }

        internal bool IsUserAllowedToLaunchApp(string domainName, string userName)
        {
            // With no allowed-user list recorded (null or empty) every user is allowed; otherwise
            // SeamlessAppManager decides from the domain, user name and the stored list.
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool isAllowed = false;

            if (_appLaunchInfo.AllowedUsers == null || _appLaunchInfo.AllowedUsers.Length == 0)
            {
                isAllowed = true;
            }
            else
            {
                isAllowed = SeamlessAppManager.IsUserInAllowedSidList(domainName, userName, _appLaunchInfo.AllowedUsers);
            }

            trace.Log("UserName={0}, DomainName={1}, isAllowed={2}", userName, domainName, isAllowed);

            trace.Exit();

            return isAllowed;
        }

        /// <summary>
        /// Extracts the published name from an initial program starting with '#'; any other string,
        /// or one shorter than two characters, gives an empty string. Examples: "#Notepad" gives
        /// "Notepad"; "#\"Word Pad\" /x" gives "Word Pad"; "#\"Word" has no closing quote and gives
        /// "\"Word"; "#\"\"" finds its closing quote at index 2 and gives "\"\"". The argument must
        /// be non-null.
        /// </summary>
        string ParsePublishedName(string initialProgram)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            string publishedName = string.Empty;

            // Strip the application delimiters from the command line.
            if (initialProgram.Length > 1 && initialProgram[0] == CTX_APP_DELIMITER)
            {
                if ((initialProgram.Length >= 3) && initialProgram[1] == CTX_APP_DELIMITER_LFN)
                {
                    int endPos = initialProgram.IndexOf(CTX_APP_DELIMITER_LFN, 2);
                    if (endPos > 2)
                    {
                        publishedName = initialProgram.Substring(2, endPos - 2);
                    }
                    else
                        publishedName = initialProgram.Substring(1);
                }
                else
                {
                    publishedName = initialProgram.Substring(1);
                }
            }

            trace.Exit();
            return publishedName;
        }

        private void RetrieveClientModuleData()
        {
            // Reads client module data in at most two IOCTL calls: first into a 1024-byte buffer,
            // then, if the driver answers ERROR_MORE_DATA, into a buffer of the size it reported.
            // Example: 3000 bytes of data make the first call report 3000 in returnSize and the
            // second call use a 3000-byte buffer. Any other error leaves _clientModuleData empty;
            // the method never fails setup.
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            uint ret = 0;
            uint returnSize = 0;
            Boolean setData = false;

            using (UnmanagedBuffer data = new UnmanagedBuffer(1024, MethodInfo.GetCurrentMethod()))
            {
                if (_stack != null)
                {
                    ret = _stack.DeviceIoControl(IOCTL.ICA_STACK_QUERY_MODULE_DATA, null, data, out returnSize);
                }

                if (ret == 0)
                {
                    // client module data fit in the initial buffer
                    _clientModuleData = data.ToByteArray();
                }
                else if (ret == Win32ErrorCodes.ERROR_MORE_DATA)
                {
                    setData = true;
                    trace.Log("Client Module Data effective length (from first call to DeviceIoControl): {0}", returnSize);
                }
                else
                {
                    // for now silently ignore failure systematically
                    // this means the array may be empty here
                    _clientModuleData = new byte[0];
                }
            }

            // re-allocate buffer with more room to store data and re-issue driver call
            if (setData == true)
            {
                // Sized from returnSize as reported by the first call.
                using (UnmanagedBuffer data = new UnmanagedBuffer(returnSize, MethodInfo.GetCurrentMethod()))
                {
                    if (_stack != null)
                    {
                        ret = _stack.DeviceIoControl(IOCTL.ICA_STACK_QUERY_MODULE_DATA, null, data, out returnSize);
                    }

                    if (ret == 0)
                    {
                        _clientModuleData = data.ToByteArray();
                    }
                    else
                    {
                        // for now silently ignore failure systematically
                        // this means the array may be empty here
                        _clientModuleData = new byte[0];
                    }
                }
            }

            trace.Log("Retrieved Client Module Data byte array length: {0}", _clientModuleData.Length);
            trace.Exit();
        }

        public bool SetClientDetails(string username, string domain)
        {
            // Publishes user, domain, server name, session id and application type to the stack
            // under seven-character keys (the trailing space in "CTXSID " is part of the key),
            // then has the stack refresh its diagnostic info. Returns false and sends nothing when
            // there is no stack.
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool success = false;

            // Tell the driver the user and domain names.
            if (_stack != null)
            {
                trace.Log(FunctionTraceLevel.Normal, "SetClientData User:{0} Domain:{1} Server:{2}", username, domain, Environment.MachineName);
                _stack.SetClientData("CTXUSRN", username);
                _stack.SetClientData("CTXDOMN", domain);
                _stack.SetClientData("CTXSRVR", Environment.MachineName);
                _stack.SetClientData("CTXSID ", _SessionID.ToString());

                // Update the app type field
                if (IsPublishedApp)
                {
                    _stack.SetClientData("CTXTYPE", "Published Application");
                }
                else
                {
                    _stack.SetClientData("CTXTYPE", "Published Desktop");
                }

                _stack.SetDiagnosticInfo();

                success = true;
            }

            trace.Exit();
            return success;
        }

        public ClientCredentials TakeOwnershipOfCredentials()
        {
            // Hands the credentials to the caller and clears the field, so SafeDisposeObj no
            // longer disposes them; a second call returns null.
            ClientCredentials temp = _credentials;
            _credentials = null;
            return temp;
        }

        public void GiveupOwnershipOfCredentials(ref ClientCredentials credentials)
        {
            // Returns ownership to this session, which then disposes the credentials during
            // disposal.
            _credentials = credentials;
        }

        public void SetDisconnectEventForUser(string username, string domain)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            bool bCreatedNew;

            if (!string.IsNullOrEmpty(domain) && !string.IsNullOrEmpty(username))
            {
                string fullUsername = domain + "\\" + username;

                try
                {
                    EventWaitHandleAccessRule accessRuleUser = new EventWaitHandleAccessRule(fullUsername, EventWaitHandleRights.Modify, AccessControlType.Allow);
                    EventWaitHandleAccessRule accessRuleSystem = new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), EventWaitHandleRights.Modify, AccessControlType.Allow);
                    EventWaitHandleAccessRule accessRuleOwner = new EventWaitHandleAccessRule(WindowsIdentity.GetCurrent().Owner, EventWaitHandleRights.FullControl, AccessControlType.Allow);
                    EventWaitHandleAccessRule accessRuleUserFullControl = new EventWaitHandleAccessRule(fullUsername, EventWaitHandleRights.FullControl, AccessControlType.Allow);
                    EventWaitHandleSecurity security1 = new EventWaitHandleSecurity();
                    EventWaitHandleSecurity security2 = new EventWaitHandleSecurity();

                    security1.AddAccessRule(accessRuleUser);
                    security1.AddAccessRule(accessRuleSystem);
                    security1.AddAccessRule(accessRuleOwner);


                    security2.AddAccessRule(accessRuleUserFullControl);
                    security2.AddAccessRule(accessRuleSystem);
                    security2.AddAccessRule(accessRuleOwner);

                    bCreatedNew = false;

                    // The swap happens under _eventsLock, which Main holds during WaitAny, so no
                    // handle is closed while the session thread waits on it.
                    lock (_eventsLock)
                    {
                        EventWaitHandle old = _events[(int)EventType.Disconnect];
                        // The new disconnect event is auto-reset, unlike the manual-reset one from
                        // the constructor; if an event of this name already exists it is opened
                        // instead and the access list is not applied.
                        _events[(int)EventType.Disconnect] = new EventWaitHandle(false, EventResetMode.AutoReset, DISCONNECT_EVENT_NAME, out bCreatedNew, security1);
                        old.Close();

                        old = _cdmWaitBind;
                        // AsyncBindVCD sets whichever object this field holds when it runs.
                        _cdmWaitBind = new EventWaitHandle(false, EventResetMode.ManualReset, CDM_BIND_WAIT, out bCreatedNew, security2);
                        old.Close();
                    }
                }
                catch (System.IO.IOException ie)
                {
                    trace.Log("A Win32 error has occurred: {0}", ie.Message);
                }
                catch (UnauthorizedAccessException ue)
                {
                    trace.Log("Unauthorized access to named event: {0}", ue.Message);
                }
                catch (System.Threading.WaitHandleCannotBeOpenedException we)
                {
                    trace.Log("Named event cannot be created: {0}", we.Message);
                }
                catch (NotSupportedException ne)
                {
                    trace.Log("Not supported: {0}", ne.Message);
                }
                catch (ArgumentOutOfRangeException ro)
                {
                    trace.Log("Invalid event rights: {0}", ro.Message);
                }
                catch (ArgumentNullException ne)
                {
                    trace.Log("Null reference: {0}", ne.Message);
                }
                catch (System.ArgumentException ae)
                {
                    trace.Log("Invalid argument: {0}", ae.Message);
                }
            }

            trace.Exit();
        }

        public void TriggerDisconnect()
        {
            // Opens the named disconnect event with Modify rights and sets it; Main receives this
            // as the Disconnect event. If no event of that name exists or access is denied, the
            // exception is traced and nothing else happens.
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            try
            {
                using (EventWaitHandle evtDisconnect = EventWaitHandle.OpenExisting(DISCONNECT_EVENT_NAME, EventWaitHandleRights.Modify))
                {
                    evtDisconnect.Set();
                }
            }
            catch (Exception e)
            {
                trace.Except(e);
            }

            trace.Exit();
        }

        private bool SetThinwire(DisplayManager display)
        {
            // Gives the Thinwire channel the requested and session resolution and the client
            // monitor layout, then asks the display manager to redraw with an ICA_REDRAW_SCREEN
            // built from client config. IOCTL failures are logged and ignored. The result is false
            // only when the channel cannot be opened or RedrawScreen fails, and a false result
            // writes the could-not-switch event.
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool success = false;

            // create the initial redraw message.
            ICA_REDRAW_SCREEN redrawScreen = AllocateIcaRedrawScreenMsg();
            ICA_SESSION_RES_INFO sessionResInfo = new ICA_SESSION_RES_INFO();
            sessionResInfo.reserved = 0;
            // Requested values are copied before the depth is forced, so the driver sees both what
            // the client asked for and what the session uses.
            sessionResInfo.RequestedXRes = redrawScreen.HorizontalResolution;
            sessionResInfo.RequestedYRes = redrawScreen.VerticalResolution;
            sessionResInfo.RequestedBPP = redrawScreen.BitsPerPixel;
            sessionResInfo.SessionXRes = redrawScreen.HorizontalResolution;
            sessionResInfo.SessionYRes = redrawScreen.VerticalResolution;

            // Example: a client at 24 bpp gets RequestedBPP 24 and SessionBPP 32; a client at 16
            // bpp stays 16 in both.
            if (redrawScreen.BitsPerPixel >= 24)
            {
                // force 32bpp max
                redrawScreen.BitsPerPixel = 32;
            }

            sessionResInfo.SessionBPP = redrawScreen.BitsPerPixel;
            sessionResInfo.Reason = 0;

            using (VirtualChannel channelTw = new VirtualChannel("CTXTW  ", null, ThinwireBufferSize))
            {
                if (!channelTw.Open(_connection))
                {
                    trace.Log(FunctionTraceLevel.Error, Resources.ThinWireChannel_OpenFailed);
                }
                else
                {
                    using (UnmanagedBuffer inBuffer = UnmanagedBuffer.AllocCopy(sessionResInfo, MethodInfo.GetCurrentMethod()))
                    {
                        success = channelTw.DeviceIoControl(IOCTL.ICA_SET_SESSION_RESOLUTION_INFO, inBuffer, null);
                        if (success == false)
                        {
                            trace.Log(FunctionTraceLevel.Error, "IOCTL ICA_SET_SESSION_RESOLUTION_INFO failed.");
                            success = true;
                            ObrotroProvider.EventWriteErrorIcaSetSessionResolutionInfo("");
                        }
                    }

                    if (success)
                    {
                        // The layout is copied into a buffer four bytes larger than its own size,
                        // with 4 passed as the adjustment; the IOCTL is skipped when the resulting
                        // buffer length is 0.
                        uint adjustBuffer = 4;
                        using (UnmanagedBuffer inBuffer = new UnmanagedBuffer(_clientMonLayout.Size + adjustBuffer, MethodInfo.GetCurrentMethod()))
                        {
                            _clientMonLayout.ToUnmanagedBuffer(inBuffer, adjustBuffer);
                            if (inBuffer.Length != 0)
                            {
                                success = channelTw.DeviceIoControl(IOCTL.ICA_SET_MONITOR_LAYOUT_INFO, inBuffer, null);
                                if (success == false)
                                {
                                    trace.Log(FunctionTraceLevel.Error, "IOCTL ICA_SET_MONITOR_LAYOUT_INFO failed.");
                                    success = true;
                                    ObrotroProvider.EventWriteErrorIcaSetMonitorLayoutInfo("");
                                }
                            }
                        }
                    }
                }
            }

            if (success)
            {
                CDE.IcaStressEvent.SwitchDisplayToRemote(_SessionID);
                // RedrawScreen with the prepared message is what switches the display to the
                // remote session; only its success records the switch as complete.
                success = display.RedrawScreen(redrawScreen);
            }

            if (success == false)
            {
                ObrotroProvider.EventWriteErrorCouldNotSwitchToRemoteDisplay("");
                trace.Log(FunctionTraceLevel.Error, "Unable to enable remote ICA display.");
            }
            else
            {
                CDE.IcaStressEvent.SwitchDisplayToRemoteComplete(_SessionID);
                ObrotroProvider.EventWriteEventDisplaySwitchedToRemote(_SessionID);
            }

            trace.Exit("Return:{0}", success);
            return success;
        }

        // Create and return an ICA_REDRAW_SCREEN structure based on the ClientConfig.
        //   This structure tells the TD what display mode to set the device it is bound
        //   to (physical or virtual) into.
        public ICA_REDRAW_SCREEN AllocateIcaRedrawScreenMsg()
        {
            // Depth and resolution come from ConfigurationManager, which InitClientData updated,
            // so this must run after InitClientData. The Tw2 cache values, client name and monitor
            // layout are copied straight from the stored client data.
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
            ConfigurationManager configuration = Singleton<ConfigurationManager>.Instance;
            ICA_REDRAW_SCREEN redrawScreen = new ICA_REDRAW_SCREEN();

            redrawScreen.Cmd = ICA_CHANNEL_COMMAND.REDRAW_SCREEN;
            configuration.GetNumberValue(ConfigClient.MaxColorDepth, ref redrawScreen.BitsPerPixel);
            configuration.GetNumberValue(ConfigClient.HorizontalResolution, ref redrawScreen.HorizontalResolution);
            configuration.GetNumberValue(ConfigClient.VerticalResolution, ref redrawScreen.VerticalResolution);

            // Thinwire 2.0 Cache Size export options
            redrawScreen.Tw2CachePower = _clientConfig.Tw2CachePower;
            redrawScreen.Tw2CacheHandlePower = _clientConfig.Tw2CacheHandlePower;
            redrawScreen.Tw2MaxCacheObjSize = _clientConfig.Tw2MaxCacheObjSize;
            redrawScreen.Tw2MinDiskCacheObjSize = _clientConfig.Tw2MinDiskCacheObjSize;

            redrawScreen.ClientName = _clientConfig.ClientName;
            redrawScreen.MonitorLayout = _clientMonLayout;

            trace.Exit();
            return redrawScreen;
        }

        void Main()
        {
            // Session thread body. It first queues a read on the command channel so the Command
            // event can fire. It then loops until _shutdown, each time waiting up to one second on
            // _events while holding _eventsLock, so the array cannot be swapped or trimmed
            // mid-wait. LocalSAS and Disconnect end the loop by setting _shutdown; timeouts and
            // device attach events are handed to singletons and the loop continues. The listed
            // exceptions end the thread with only a trace.
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            int index;
            Boolean lockTaken = false;

            try
            {
                _vcCommand.QueueRead();
                while (!_shutdown)
                {
                    index = 0;
                    lockTaken = false;

                    // Wait for an event. Timeout of "Infinite" would suffice other than the addition of MSI events adding the requirement for polling.
                    try
                    {
                        Monitor.Enter(_eventsLock, ref lockTaken);
                        // The lock is released as soon as WaitAny returns, so other threads wait
                        // at most about a second for it; a timeout simply rechecks _shutdown.
                        index = EventWaitHandle.WaitAny(_events, new TimeSpan(0, 0, 1), true);
                    }
                    finally
                    {
                        if (lockTaken) Monitor.Exit(_eventsLock);
                    }

                    // Checked right after the wait so nothing is dispatched once another thread
                    // has requested shutdown.
                    if (_shutdown)
                    {
                        // No need to process additional commands
                        break;
                    }

                    if (index != EventWaitHandle.WaitTimeout)
                    {
                        switch ((EventType)index)
                        {
                            // Only logged; the loop ends only if _shutdown is also set, as
                            // Shutdown does but SetPendingShutdown does not.
                            case EventType.Shutdown:
                                trace.Log("Shutdown");
                                break;

                            case EventType.LocalSAS:
                                trace.Log("Local SAS detected");
                                _shutdown = true;
                                break;

                            case EventType.Command:
                                // Lets the command channel process the data whose arrival
                                // signalled its event.
                                _vcCommand.OnReadComplete();
                                break;

                            case EventType.ConnectionTimeOut:
                                trace.Log(FunctionTraceLevel.Information, "Connection Timer has expired");
                                // Both timeouts lead to the same disconnect of the remote console
                                // user; the session thread itself keeps running.
                                Singleton<SessionManager>.Instance.DisconnectRemoteConsoleUser();
                                break;
                            case EventType.IdleTimeOut:
                                trace.Log(FunctionTraceLevel.Information, "Idle Timer has expired");
                                Singleton<SessionManager>.Instance.DisconnectRemoteConsoleUser();
                                break;

                            case EventType.Disconnect:
                                trace.Log("User initiated disconnect");
                                _shutdown = true;
                                // Raised directly on the session thread after _shutdown is set, so
                                // the loop ends once handlers return.
                                ConnectionBroke(new BrokenCnxnArgs(BROKENCLASS.Disconnect));
                                break;
                            case EventType.KeyboardAttached:
                                trace.Log("Keyboard attached in the middle of an ICA session.");
                                // Routes a newly attached keyboard or mouse to the remote session
                                // through KVMControl.
                                Singleton<KVMControl>.Instance.SetKeyboardToRemote();
                                break;
                            case EventType.MouseAttached:
                                trace.Log("Mouse attached in the middle of an ICA session.");
                                Singleton<KVMControl>.Instance.SetMouseToRemote();
                                break;

                            default:
                                trace.Log(FunctionTraceLevel.Error, "Invalid wait index:{0}", index);
                                break;
                        }
                    }
                }
            }
            catch (System.NotSupportedException e)
            {
                trace.Except(e);
            }
            catch (System.ArgumentNullException e)
            {
                trace.Except(e);
            }
            catch (System.ArgumentOutOfRangeException e)
            {
                trace.Except(e);
            }
            catch (System.Threading.AbandonedMutexException e)
            {
                trace.Except(e);
            }
            catch (System.InvalidOperationException e)
            {
                trace.Except(e);
            }
            catch (System.ArgumentException e)
            {
                trace.Except(e);
            }
            catch (System.Threading.ThreadAbortException e)
            {
                //ignore exceptions caused by thread being aborted
                trace.Except(e);
            }
            trace.Exit("Session thread finished.");
        }

        private bool OnCommand(UnmanagedBuffer data)
        {
            // Command-channel callback: the first byte of the data is the command, and data.Length
            // is trimmed to that command's structure before the data is passed on. Returns
            // !_shutdown, so it reports false once any path has requested shutdown.
            ICA_CHANNEL_COMMAND command = (ICA_CHANNEL_COMMAND)Marshal.ReadByte(data.Address);

            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Verbose, "Command:{0}", command.ToString());

            switch (command)
            {
                case ICA_CHANNEL_COMMAND.BROKEN_CONNECTION:
                    // Set before the check so redraws and other commands that arrive afterwards
                    // are discarded.
                    _shutdown = true;

                    // No need to do anything if the cleanup logic is already in progress.
                    if (!_disableDriverRequested)
                    {
                        // Trimmed to ICA_BROKEN_CONNECTION so SetBrokenReason reads exactly that
                        // structure.
                        data.Length = (uint)Marshal.SizeOf(typeof(ICA_BROKEN_CONNECTION));
                        this.SetBrokenReason(data);
                    }
                    else
                    {
                        trace.Log(FunctionTraceLevel.Information, "Ignore stack BROKEN_CONNECTION command because the connection is already being cleaned up (e.g. disconnect)");
                    }

                    break;

                case ICA_CHANNEL_COMMAND.REDRAW_RECTANGLE:
                case ICA_CHANNEL_COMMAND.REDRAW_EXTENDED_RECTANGLE:
                    if (!_shutdown)
                    {
                        data.Length = (uint)Marshal.SizeOf(typeof(ICA_REDRAW_RECTANGLE));
                        // Looked up per command and may be null, for example after a failed
                        // Initialize cleared it; the redraw is then dropped.
                        DisplayManager display = Singleton<SessionManager>.Instance.GetDisplayManager();
                        if (display != null)
                        {
                            display.RedrawExtendedRectangle(data);
                        }
                    }
                    else
                    {
                        trace.Log(FunctionTraceLevel.Error, "REDRAW_RECTANGLE discarded due to shutdown");
                    }

                    break;

                case ICA_CHANNEL_COMMAND.DISPLAY_IOCTL:
                    if (!_shutdown)
                    {
                        ICA_DISPLAY_IOCTL displayIoctl = new ICA_DISPLAY_IOCTL();
                        int ioctSize = Marshal.SizeOf(displayIoctl);
                        data.ToStructure(0, ref displayIoctl);
                        // Example: with a header of H bytes and cbDisplayIOCtlData of 100, the
                        // length forwarded is H + 100, the header plus its payload.
                        data.Length = (uint)ioctSize + displayIoctl.cbDisplayIOCtlData;
                        DisplayManager displayManager = Singleton<SessionManager>.Instance.GetDisplayManager();
                        if (displayManager != null)
                        {
                            displayManager.FowardDisplayIoctl(data);
                        }
                    }
                    else
                    {
                        trace.Log(FunctionTraceLevel.Error, "DISPLAY_IOCTL discarded due to shutdown");
                    }

                    break;

                case ICA_CHANNEL_COMMAND.CONNECTION_SUSPEND:
                    if (!_shutdown)
                    {
                        trace.Log(FunctionTraceLevel.Debug, "Session Reliability Suspend message received");

                        // Signal suspension
                        if (_connectionResume != null)
                        {
                            // Resume is reset before suspend is set, and the reverse on resume, so
                            // a waiter never sees both events signalled at once.
                            _connectionResume.Reset();
                        }
                        if (_connectionSuspend != null)
                        {
                            _connectionSuspend.Set();
                        }

                        // VCDManager is told too, keyed by the current session id.
                        Singleton<VCDManager>.Instance.NotifySuspended(this._SessionID);
                    }
                    else
                    {
                        trace.Log(FunctionTraceLevel.Error, "CONNECTION_SUSPEND discarded due to shutdown");
                    }

                    break;

                case ICA_CHANNEL_COMMAND.CONNECTION_RESUME:
                    if (!_shutdown)
                    {
                        trace.Log(FunctionTraceLevel.Debug, "Session Reliability Resume message received");

                        // Signal resumption
                        if (_connectionSuspend != null)
                        {
                            _connectionSuspend.Reset();
                        }
                        if (_connectionResume != null)
                        {
                            _connectionResume.Set();
                        }

                        Singleton<VCDManager>.Instance.NotifyResumed(this._SessionID);
                    }
                    else
                    {
                        trace.Log(FunctionTraceLevel.Error, "CONNECTION_RESUME discarded due to shutdown");
                    }

                    break;
            }

            trace.Exit();

            return !_shutdown;
        }

        private void SetBrokenReason(UnmanagedBuffer data)
        {
            // Marks the ICA session as not running in HotCache, reads ICA_BROKEN_CONNECTION from
            // the data and stores its reason for BrokenReason. It then raises ConnectionBroke if
            // anyone is subscribed. An Unexpected reason or a raw 0 also writes the
            // connection-broken event log entry.
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            Singleton<HotCache>.Instance.SetIsIcaSessionRunning(false, -1);
            Singleton<HotCache>.Instance.IsSmartCard = false;

            CDE.IcaStressEvent.IcaDisconnect(0xFFFFFFFF);
            ICA_BROKEN_CONNECTION broken = new ICA_BROKEN_CONNECTION();
            data.ToStructure(0, ref broken);
            this._brokenReason = broken.Reason;

            trace.Log(FunctionTraceLevel.Debug, "BrokenReason is {0}", this._brokenReason);

            if ((this._brokenReason == BROKENCLASS.Unexpected) || (((int)this._brokenReason) == 0))
            {
                CDE.IcaStressEvent.BrokenConnection(0xFFFFFFFF);
                ObrotroProvider.EventWriteEventIcaConnectionBroken("");
            }

            if (ConnectionBroke != null)
            {
                ConnectionBroke(new BrokenCnxnArgs(_brokenReason));
            }

            trace.Exit();
        }

        protected override void SafeDisposeObj(bool disposing)
        {
            // Releases everything in dependency order. The session thread is stopped before its
            // wait handles are closed. Virtual channels are unbound and the command channel
            // disposed before the stack, and the stack (graphics disabled first if they were
            // enabled) before the connection. Wait handles are closed only when disposing is true;
            // the rest runs on both paths, and credentials are disposed only if no caller took
            // ownership.
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            if (disposing)
            {
                // Must come first: closing handles that Main is still waiting on would make its
                // WaitAny throw.
                Shutdown();

                foreach (EventWaitHandle evt in _events)
                {
                    evt.Close();
                }
                _events = null;

                // CDM fix - close CDM signaling object
                if (_cdmWaitBind != null)
                {
                    _cdmWaitBind.Close();
                    _cdmWaitBind = null;
                }
            }

            if (_credentials != null)
            {
                // If we still own the credentials, clean them up.
                _credentials.Dispose();
                _credentials = null;
            }

            if (_sessionTimer != null)
            {
                // Cleared before stopping so a tick already in progress does nothing.
                _sessionTimerActive = false;

                _sessionTimer.Stop();
                _sessionTimer.Close();
                _sessionTimer = null;
            }

            trace.Log(FunctionTraceLevel.Information, "Disconnect printers for session:{0}", _SessionID);
            // Printers are disconnected for the session id whether or not binding ever happened.
            CtxPrn.DisconnectSession((int)_SessionID);

            if (_Bound)
            {
                trace.Log("Unbinding virtual channels for session {0}", _SessionID);
                Singleton<VCDManager>.Instance.Unbind(_SessionID);
                _Bound = false;
            }

            if (_vcCommand != null)
            {
                _vcCommand.Dispose();
                _vcCommand = null;
            }

            if (_stack != null)
            {
                // DisableGraphics only after Initialize set _enabledGraphics, which happens just
                // before the display switch.
                if (_enabledGraphics)
                {
                    _stack.DisableGraphics();
                }

                _stack.Dispose();
                _stack = null;
            }

            if (_connection != null)
            {
                _connection.Dispose();
                _connection = null;
            }

            trace.Exit();
        }

        // we need to know if we are using Obrotro Gateway Protocol instead of normal ICA protocol.
        // note that StackQueryICAWrappers can theorically be used concurrently during a session, as the protocol can change dynamically after session establishment
        public bool IsCgpUsed()
        {
            // Queries the stack's four-byte wrapper flags and reports whether the CGP bit is set.
            // Example: flags 0x1 or 0x3 give true, 0x0 or 0x2 give false. A missing stack or
            // failed query leaves the flags 0, so the answer is false.
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            uint returnCode = 0;
            uint asflags = 0;
            bool cgpUsed = false;

            if (_stack != null)
            {
                uint winStationQueryLength;
                using (UnmanagedBuffer asbuffer = new UnmanagedBuffer(4, MethodInfo.GetCurrentMethod()))
                {
                    returnCode = _stack.DeviceIoControl(IOCTL.ICA_STACK_QUERY_ICA_WRAPPERS, null, asbuffer, out winStationQueryLength);

                    if (returnCode == 0)
                    {
                        // queried the value
                        asflags = (uint)Marshal.ReadInt32(asbuffer.Address);
                        trace.Log(" Queried the ica wrappers value: {0}", asflags);
                    }
                    else
                    {
                        trace.Log("Failed to query ica wrappers, {0}", Marshal.GetLastWin32Error());
                    }
                }
            }
            if ((asflags & ICA_WRAPPER_CGP) == ICA_WRAPPER_CGP)
            {
                cgpUsed = true;
            }
            else
            {
                cgpUsed = false;
            }

            trace.Log("returning {0}", cgpUsed);
            return cgpUsed;
        }

        // Send the session ID to the driver so that it can set up the thinwire.
        public bool SetSessionID()
        {
            // Creates the session-reliability events for the current _SessionID, tolerating
            // failure, then sends the id to the stack with ICA_SET_SESSION_LOGONID. Returns that
            // IOCTL's result, or false with no stack. Called by Initialize and again by
            // NotifyNewSession after the id changes.
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            trace.Log("SessionID = {0}", _SessionID);
            bool success = false;

            // create session reliability events
            if (!CreateSessionReliabilityEvents())
            {
                trace.Log("Failed to create events for session reliability");
                // failed to create events, but keep going as this is only needed for session reliability operations
            }

            if (_stack != null)
            {
                ICA_SESSIONID_DATA sessionId = new ICA_SESSIONID_DATA();
                sessionId.Reserved = 0;
                sessionId.SessionId = _SessionID;

                using (UnmanagedBuffer inSessionId = UnmanagedBuffer.AllocCopy(sessionId, MethodInfo.GetCurrentMethod()))
                {
                    success = _stack.DeviceIoControl(IOCTL.ICA_SET_SESSION_LOGONID, inSessionId, null);
                }

                trace.Log("SetSessionID setting session ID to {0}", _SessionID);
            }

            trace.Exit();
            return success;
        }

        // Send the session ID to the driver so that Ctx Smart Auditing can start.
        public bool SetCtxSrSessionID()
        {
            // Sends ICA_CTXSR_SETSID with no buffers only when a stack exists and Initialize found
            // SmAudAllowed greater than zero; otherwise returns false without sending.
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool success = false;

            if (_stack != null && _enabledCtxSr)
            {
                trace.Log("SetCtxSrSessionID setting session ID to {0}", _SessionID);
                success = _stack.DeviceIoControl(IOCTL.ICA_CTXSR_SETSID, null, null);
            }

            trace.Exit();
            return success;
        }

        // Determine if the client machine is the same as the server machine by
        // checking sockaddr of TD and client.
        private bool IsClientSameAsServer()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool returnValue = false;

            System.Net.IPAddress clientSockAddr = _clientConfig.ClientSockAddress.IPAddress;
            System.Net.IPAddress remoteAddress = _RemoteIPAddr;

            if (remoteAddress != null)
            {
                trace.Log(FunctionTraceLevel.Debug, "Client IP Address {0}", clientSockAddr.ToString());
                trace.Log(FunctionTraceLevel.Debug, "Remote IP Address {0}", remoteAddress.ToString());
                if (IsAddressLocal(clientSockAddr) == true && IsAddressLocal(remoteAddress) == true)
                {
                    // see if the hostname is the same and not local host
                    string hostName = System.Net.Dns.GetHostName();
                    string clientName = _clientConfig.ClientName;
                    trace.Log(FunctionTraceLevel.Debug, "Hostname {0} Clientname {1}", hostName, clientName);
                    if (string.Compare(clientName, hostName, true) == 0)
                    {
                        // If the names match, then it is the same machine
                        trace.Log(FunctionTraceLevel.Debug, "Client and TD IP addresses are local. HostName == ClientName.");
                        returnValue = true;
                    }
                    else if (((clientSockAddr == null) || (System.Net.IPAddress.IsLoopback(clientSockAddr) == false)) &&
                             ((remoteAddress == null) || (System.Net.IPAddress.IsLoopback(remoteAddress) == false)))
                    {
                        // If both CA is not the loop back, than it is a equivalent to $ secret share
                        trace.Log(FunctionTraceLevel.Debug, "Client and TD IP Addresses are local and non-loopback");
                        returnValue = true;
                    }
                }
                else
                {
                    trace.Log(FunctionTraceLevel.Debug, "Address not local");
                }

            }

            trace.Exit("returnValue={0}", returnValue);
            return returnValue;
        }

        // Checks to see if the address is local or not by comparing it to the local host names.
        private bool IsAddressLocal(System.Net.IPAddress Address)
        {
            // A null address, any loopback address, or an address equal to one that DNS returns
            // for this machine's host name counts as local. Each call resolves the host name
            // through DNS again.
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool returnValue = false;
            if (Address == null)
            {
                trace.Log(FunctionTraceLevel.Debug, "Address is null");
                returnValue = true;
            }
            else
            {
                if (System.Net.IPAddress.IsLoopback(Address) == true)
                {
                    trace.Log(FunctionTraceLevel.Debug, "Address {0} is a loopback address", Address.ToString());
                    returnValue = true;
                }
                else
                {

                    string hostName = System.Net.Dns.GetHostName();
                    trace.Log(FunctionTraceLevel.Verbose, "Hostname {0}  Address to compare {1}", hostName, Address.ToString());

                    System.Net.IPAddress[] hostAddresses = System.Net.Dns.GetHostAddresses(hostName);

                    foreach (System.Net.IPAddress qm in hostAddresses)
                    {
                        trace.Log(FunctionTraceLevel.Verbose, "Host IPAddress {0}", qm.ToString());
                        if (qm.Equals(Address) == true)
                        {
                            trace.Log(FunctionTraceLevel.Debug, "Address {0} matches Host IPAddress {1}", Address.ToString(), qm.ToString());
                            returnValue = true;
                            break;
                        }
                    }
                }
            }
            trace.Exit("returnValue={0}", returnValue);
            return returnValue;

        }

        // Query WINSTATIONCONFIG and set up keep alive
        private bool SetKeepAliveTimer()
        {
            // Sends keep-alive settings only when the SendICAKeepAlives policy is greater than
            // zero. The policy timeout is in seconds and is sent in milliseconds, so 60 becomes
            // 60000, with ForcePing taken from the WinStation configuration. Every path returns
            // true: a failed IOCTL is logged and an event written.
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool returnValue = false;
            KEEP_ALIVE_INFO keepAliveInfo = new KEEP_ALIVE_INFO();
            bool icaKeepAlive = false;


            ConfigurationManager configManager = Singleton<ConfigurationManager>.Instance;
            ICAPoliciesAccessors icaAccessor = new ICAPoliciesAccessors();
            icaKeepAlive = (int)icaAccessor.SendICAKeepAlives > 0;
            if (icaKeepAlive == true)
            {
                //Do for both Win7 and before for seamless backward compatibility
                WinstationAccessors winStationAccessors = new WinstationAccessors();
                keepAliveInfo.KeepAliveDelay = (uint)icaAccessor.ICAKeepAliveTimeout;
                keepAliveInfo.ForcePing = (uint)winStationAccessors.WsConfigKeepAliveForcePing;
                keepAliveInfo.KeepAliveDelay *= 1000; // convert to ms
                keepAliveInfo.WritePingTimeToReg = 0;
                keepAliveInfo.LastTick = 0;
                trace.Log(FunctionTraceLevel.Verbose, "Sending keep alive settings. KeepAliveDelay = {0}, ForcePing = {1}", keepAliveInfo.KeepAliveDelay, keepAliveInfo.ForcePing);
                using (UnmanagedBuffer inBuf = UnmanagedBuffer.AllocCopy(keepAliveInfo, MethodInfo.GetCurrentMethod()))
                {
                    returnValue = _stack.DeviceIoControl(IOCTL.ICA_STACK_SEND_KEEPALIVE_PDU, inBuf, null);
                    if (returnValue == false)
                    {
                        trace.Log(FunctionTraceLevel.Error, "ICA_STACK_SEND_KEEPALIVE_PDU failed.");
                        returnValue = true;
                        ObrotroProvider.EventWriteErrorIcaStackSendKeepalivePdu("");
                    }
                }

            }
            else
            {
                returnValue = true;
            }

            trace.Exit("returnValue={0}", returnValue);
            return returnValue;

        }

        public bool SetTerminationReason(EXTENDED_TERMINATE_REASONS reason)
        {
            // Only the low byte of the reason is sent in ICA_EXTENDED_TERMINATE_REASON; the IOCTL
            // result is returned.
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Debug, "Reason:{0}", reason);
            bool success = false;

            ICA_EXTENDED_TERMINATE_REASON txReason = new ICA_EXTENDED_TERMINATE_REASON();
            txReason.reason = (byte)reason;

            using (UnmanagedBuffer inTerminationReason = UnmanagedBuffer.AllocCopy(txReason, MethodInfo.GetCurrentMethod()))
            {
                success = _stack.DeviceIoControl(IOCTL.ICA_SET_EXTENDED_TERMINATE_REASON, inTerminationReason, null);
            }

            trace.Exit("returnValue={0}", success);

            return success;
        }

        public void SetPendingShutdown()
        {
            // Signals the Shutdown event without setting _shutdown, closes the keyboard and mouse
            // attach events and shrinks _events to its first six slots, so Main no longer waits on
            // device attachment. It runs under _eventsLock so Main is never inside WaitAny on the
            // handles being closed, and expects the array to still hold all EventCount slots.
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            bool lockTaken = false;

            try
            {
                Monitor.Enter(_eventsLock, ref lockTaken);

                if (_events != null)
                {
                    if (_events[(int)EventType.Shutdown] != null)
                    {
                        _events[(int)EventType.Shutdown].Set();
                    }

                    //Remove the Keyboard and Mouse events now
                    _events[(int)EventType.KeyboardAttached].Close();
                    _events[(int)EventType.MouseAttached].Close();

                    // Array.Resize builds a new six-slot array and stores it in _events; Main
                    // reads the field under the same lock, so its next wait uses the shorter
                    // array.
                    Array.Resize<EventWaitHandle>(ref _events, (int)EventType.KeyboardAttached);
                }
            }
            finally
            {
                if (lockTaken) Monitor.Exit(_eventsLock);
            }

            trace.Exit();
        }

        public void NotifyNewSession(uint SessionId)
        {
            // Records the new session id and starts the asynchronous channel bind the first time
            // only. It then resends the id through SetSessionID, which also recreates the
            // reliability events under the new name, and stores it in HotCache. A failure of
            // either step is logged and does not stop the others.
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            trace.Log("Binding virtual channels for session:{0} Bound:{1}", SessionId, _Bound);
            _SessionID = SessionId;
            // _Bound stays true after the first call, so a later call with another id does not
            // bind again.
            if (!_Bound)
            {
                _Bound = VcBind(_SessionID);
                if (!_Bound)
                {
                    trace.Log("Error binding virtual channels for session {0}", _SessionID);
                }
            }

            if (!SetSessionID())
            {
                trace.Log("SetSessionID failed");
            }

            Singleton<HotCache>.Instance.SessionId = (int)SessionId;

            trace.Exit();
        }

        public bool EnableMultiStream(ref Obrotro.Portica.ICA.MSI_RESULTANT_INFO msiResultant)
        {
            // Reads the MultiStream policy for this session and sends 1 or 0 as a uint with
            // ICA_STACK_MSI_USER_POLICY_ENABLE, through _connection rather than the stack. The
            // output buffer starts as a copy of msiResultant and is copied back into it only when
            // the call succeeds.
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            Boolean bResult = false;
            Boolean enableMSI = false;

            trace.Log("EnableMultiStream User SessionID = {0}", _SessionID);

            //Read cached value as it gets flushed everytime the Configure VCs are complete
            ICAPoliciesAccessors icaPolicyAccessors = new ICAPoliciesAccessors((int)_SessionID);
            enableMSI = icaPolicyAccessors.MultiStream;
            trace.Log("IcaPoliciesAccessors User MultiStream Enabled = {0}", enableMSI);

            uint flag = (uint)0;
            if (enableMSI == true)
            {
                flag = 1;
            }

            trace.Log("ICA_STACK_MSI_USER_POLICY_ENABLE Enabled = {0}", flag);

            using (UnmanagedBuffer inBuffer = UnmanagedBuffer.AllocCopy(flag, MethodInfo.GetCurrentMethod()))
            using (UnmanagedBuffer outBuffer = UnmanagedBuffer.AllocCopy(msiResultant, MethodInfo.GetCurrentMethod()))
            {
                bResult = bResult = _connection.DeviceIoControl(IOCTL.ICA_STACK_MSI_USER_POLICY_ENABLE, inBuffer, outBuffer);
                if (bResult)
                {
                    outBuffer.ToStructure(0, ref msiResultant);
                }
            }

            trace.Exit();

            return bResult;
        }

        public bool QueryMultiStreamCapabilities(ref Obrotro.Portica.ICA.CAP_MULTI_STREAM_ICA capMsi)
        {
            // Delegates to StackManager with this session's stack.
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool bResult = StackManager.QueryMultiStreamCapabilities(_stack, ref capMsi);
            trace.Exit("Result: {0}", bResult);
            return bResult;
        }

        private void DisableCdmVirtualChannel()
        {
            // Asks the connection to unbind the channel named "CTXCDM " (padded to seven
            // characters). A failed IOCTL is logged with the last Win32 error and exceptions are
            // traced, so callers never see an error.
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            try
            {
                VCNAME VcName;
                VcName.VcName = "CTXCDM ";

                using (UnmanagedBuffer vcNameBuffer = UnmanagedBuffer.AllocCopy(VcName, MethodInfo.GetCurrentMethod()))
                {
                    if (!_connection.DeviceIoControl(IOCTL.ICA_UNBIND_VIRTUAL_CHANNEL, vcNameBuffer, null))
                    {
                        trace.Log(FunctionTraceLevel.Error, "DisableCdmVirtualChannel : Failed to send IOCTL_ICA_UNBIND_VIRTUAL_CHANNEL. Status:{0:x}", Marshal.GetLastWin32Error());
                    }
                }
            }
            catch (Exception e)
            {
                trace.Except(e);
            }
            trace.Exit();
        }

        //Request to disable ICA driver e.g. disconnect
        public bool DisableDriver()
        {
            // Sets _disableDriverRequested before the IOCTL, so a BROKEN_CONNECTION the stack
            // sends as a result is only logged by OnCommand. Returns false with no stack.
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool returnValue = false;
            _disableDriverRequested = true;

            if (_stack != null)
            {
                returnValue = _stack.DeviceIoControl(IOCTL.ICA_STACK_DISABLE_DRIVER, null, null);
            }

            trace.Exit();
            return returnValue;
        }

        //set thinwire values directly from pica
        //TW settings from stack through client data must have preference
        private bool ShimGetNumberValue(string name, ref uint value)
        {
            // Supplies policy-derived values for five Thinwire names (flags, LVB memory, large LVB
            // size and count, frames per second) and returns true. For any other name it returns
            // false and leaves value untouched, so InitializeThinwire falls back to
            // ConfigurationManager.
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            WDSettingsAccessors wdAccessors = new WDSettingsAccessors();
            GraphicsPoliciesAccessors GraphicsAccessors = new GraphicsPoliciesAccessors();

            // Thinwire flags
            if (name.Equals(THIN16_ICATHINWIREFLAGS))
            {
                bool allowQueueAndToss = true;
                bool allowImageCaching = true;
                bool displayDegradePolicy = true;
                bool displayDegradeNotifyUser = true;
                // Flags add bit values: 1 for queue-and-toss, 2 for image caching, 0x20 for the
                // quality degrade policy, 0x40 for user notification. With all four on the value
                // is 0x63, which is 99, the same as the ThinWireFlags default.
                uint flags = 0;

                allowQueueAndToss = GraphicsAccessors.AllowQueueandToss;
                if (allowQueueAndToss == true)
                {
                    flags += 1;
                }
                allowImageCaching = GraphicsAccessors.AllowImageCaching;
                if (allowImageCaching == true)
                {
                    flags += 2;
                }

                if (GraphicsAccessors.DisplayDegradePolicy == EnumDisplayDegrade.Speed)
                    displayDegradePolicy = false;
                else if (GraphicsAccessors.DisplayDegradePolicy == EnumDisplayDegrade.Quality)
                {
                    displayDegradePolicy = true;
                }
                else
                {
                    // An unrecognised policy value keeps displayDegradePolicy at its initial true,
                    // so 0x20 is still added.
                    trace.Log("DisplayDegradePolicy: invalid enum detected.");
                }
                if (displayDegradePolicy == true)
                {
                    flags += 0x20;
                }
                displayDegradeNotifyUser = GraphicsAccessors.DisplayDegradeNotifyUser;
                if (displayDegradeNotifyUser == true)
                {
                    flags += 0x40;
                }

                value = flags;

                trace.Log("AllowQueueandToss = {0}", allowQueueAndToss);
                trace.Log("AllowImageCaching = {0}", allowImageCaching);
                trace.Log("DisplayDegradePolicy = {0}", displayDegradePolicy);
                trace.Log("DisplayDegradeNotifyUser = {0}", displayDegradeNotifyUser);

                return true;
            }
            // Max LVBMem size 8192000
            else if (name.Equals(THIN16_MAXLVBMEM))
            {
                // The policy value is multiplied by 1024; 8000 gives 8,192,000, equal to the
                // MaxLVBMem default.
                value = (uint)(GraphicsAccessors.MaxDisplayMemory * 1024);
                return true;
            }
            // THIN16_MAXLARGELVBMEM_SIZE
            else if (name.Equals(THIN16_MAXLARGELVBMEM_SIZE))
            {
                value = (uint)(wdAccessors.MaxLargeLVBMemSize);
                return true;
            }
            // Max LVBMem Num - 0
            else if (name.Equals(THIN16_MAXLARGELVBMEM_NUM))
            {
                value = (uint)(wdAccessors.MaxLargeLVBMemNum);
                return true;
            }
            // Max FPS 24
            else if (name.Equals(THIN16_MAX_FRAMES_PER_SECOND))
            {
                // Whatever is returned here is replaced afterwards, since InitializeThinwire
                // writes the FramesPerSecond graphics policy into slot 13.
                value = (uint)(wdAccessors.MaxLargeLVBMemNum);
                return true;
            }

            return false;
        }

        internal bool IsPublishedApp
        {
            get { return _isPublishedApp; }
            private set { _isPublishedApp = value; }
        }

        private bool RetrieveIsPublishedApp()
        {
            // True only when the initial program parses to a non-empty published name and the
            // broker classifies that name as an application. An empty initial program gives false
            // silently. One that parses to an empty name, such as "Notepad" without the leading
            // '#', is logged as an error and gives false.
            bool retValue = false;
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            string initialProgram = ClientConfig.InitialProgram;
            if (!String.IsNullOrEmpty(initialProgram))
            {
                string publishedName = ParsePublishedName(initialProgram);
                if (!String.IsNullOrEmpty(publishedName))
                {
                    retValue = (StackControlCallback.INITIAL_PROGRAM_TYPE.INITIAL_PROGRAM_TYPE_APP == Singleton<BrokerAgentFacade>.Instance.BrokerAgentIsPublishedApp(publishedName));
                }
                else
                {
                    trace.Log(FunctionTraceLevel.Error, "PublishedName could not be retrieved from Initial Program: {0}", ClientConfig.InitialProgram);
                }
            }

            trace.Log(FunctionTraceLevel.Debug, "IsPublishedApp: {0}", retValue);
            trace.Exit();
            return retValue;
        }

        public bool RetrieveConnectionStatus(ref PROTOCOLSTATUS protocolStatus)
        {
            // Fills protocolStatus from ICA_STACK_QUERY_STATUS using a buffer allocated from the
            // structure. A missing stack, a non-zero return code or any other exception is traced
            // and the method returns false.
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            uint returnCode = 0;
            uint returnSize = 0;
            Boolean bResult = false;

            try
            {
                if (_stack == null)
                    throw new PorticaException("Stack is not inistialised.");

                using (UnmanagedBuffer data = UnmanagedBuffer.Alloc(protocolStatus, MethodInfo.GetCurrentMethod()))
                {
                    returnCode = _stack.DeviceIoControl(IOCTL.ICA_STACK_QUERY_STATUS, null, data, out returnSize);

                    if (returnCode != 0)
                    {
                        throw new PorticaException(string.Format("Ioctl (ICA_STACK_QUERY_STATUS) failed - error code: {0}", returnCode));
                    }

                    bResult = data.ToStructure(0, ref protocolStatus);
                }
            }
            catch (Exception e)
            {
                trace.Except(e);
            }

            trace.Exit();

            return bResult;
        }

        public bool RetrieveStackNetworkConfig(ref NETWORKCONFIG2W networkConfig)
        {
            // Reads up to 1024 bytes of stack state as a run of records, each a header followed by
            // DataLength bytes, and returns the first SD_NETWORK record as NETWORKCONFIG2W.
            // Returns false when no such record exists. It traces and returns false when a record
            // claims more bytes than remain or the network record has the wrong size.
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            uint returnCode = 0;
            uint returnSize = 0;
            Boolean result = false;

            try
            {
                if (_stack == null)
                    throw new PorticaException("Stack is not inistialised.");

                // buffer holds header followed by data
                using (UnmanagedBuffer buffer = new UnmanagedBuffer(1024, MethodInfo.GetCurrentMethod()))
                {
                    returnCode = _stack.DeviceIoControl(IOCTL.ICA_STACK_QUERY_STATE, null, buffer, out returnSize);

                    if (returnCode != 0)
                    {
                        throw new PorticaException(string.Format("Ioctl (ICA_STACK_QUERY_STATE) failed - error code: {0}", returnCode));
                    }

                    IntPtr pData = buffer.Address;
                    // Stops once fewer bytes than a header remain. Example: 200 bytes returned,
                    // header H bytes, first record of another class with DataLength 40: the
                    // pointer moves H + 40 on and 160 - H bytes remain for the next header.
                    while (returnSize >= Marshal.SizeOf(typeof(ICA_STACK_STATE_HEADER)))
                    {
                        ICA_STACK_STATE_HEADER header = (ICA_STACK_STATE_HEADER)Marshal.PtrToStructure(pData, typeof(ICA_STACK_STATE_HEADER));

                        pData = IntPtr.Add(pData, Marshal.SizeOf(typeof(ICA_STACK_STATE_HEADER)));
                        returnSize -= (uint)Marshal.SizeOf(typeof(ICA_STACK_STATE_HEADER));

                        // check the header contents are still in buffer
                        if (header.DataLength > returnSize)
                        {
                            // Guards against reading past the data the driver returned.
                            throw new PorticaException(string.Format("header.DataLength ({0}) > returnedSize ({1})", header.DataLength, returnSize));
                        }

                        if (header.SdClass == SDCLASS.SD_NETWORK)
                        {
                            if (header.DataLength != Marshal.SizeOf(typeof(NETWORKCONFIG2W)))
                            {
                                throw new PorticaException(string.Format("header.DataLength ({0}) != sizeof(NETWORKCONFIG2W) ({1})", header.DataLength, Marshal.SizeOf(typeof(NETWORKCONFIG2W))));
                            }

                            // The record data is copied into a new structure returned through
                            // networkConfig; the loop stops at the first network record.
                            networkConfig = (NETWORKCONFIG2W)Marshal.PtrToStructure(pData, typeof(NETWORKCONFIG2W));
                            result = true;
                            break;
                        }

                        pData = IntPtr.Add(pData, (int)header.DataLength);
                        returnSize -= header.DataLength;
                    }
                }
            }
            catch (Exception e)
            {
                trace.Except(e);
            }
            trace.Exit();

            return result;
        }

    }
}
