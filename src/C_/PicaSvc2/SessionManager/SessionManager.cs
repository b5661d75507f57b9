/*
 * Keeps one state machine (WinBaseFsm) per Windows session, keyed by session id. It turns service
 * session notifications, Winlogon and dialog hook callbacks, agent registrations, ICA disconnects
 * and SAS signals into events posted to those machines. After construction, Initialize must run to
 * start the lower-level singletons, the SAS thread and FSMs for sessions that already exist;
 * Shutdown stops every FSM and then those singletons. Every access to the session map takes one
 * lock, and loops that block on FSM processing iterate a copy instead. Two manual-reset events
 * gate session change handling and remote console connects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;

using Obrotro.Diagnostics;
using Obrotro.Diagnostics.Wmi;
using Obrotro.DtsAgentLib;
using Obrotro.Utils.Diagnostics;
using Obrotro.Portica.Base;
using Obrotro.Portica.ICA;
using Obrotro.Portica.Interop;
using Obrotro.Portica.Keyboard;
using Obrotro.Portica.Configuration;
using Obrotro.Portica.Policies;

namespace Obrotro.Portica
{
    /// <summary>
    /// Each handler resolves a session id, a session key or the current console session to an FSM
    /// and posts an event to it. Connect and registration handlers create the FSM on demand through
    /// RetrieveCreateWinFsm. Disconnect, lock, logon and hook handlers only look it up and log an
    /// alert when it is missing. Some handlers block until the FSM marks the event processed, so
    /// their callers wait on the FSM's own thread of work.
    /// </summary>
    class SessionManager
    {
        /// <summary>
        /// Read and written only under _displayManagerLock. It stays null until SetDisplayManager
        /// is called, and while it is null SessionManagerHandler does nothing.
        /// </summary>
        private DisplayManager _displayManager;
        /// <summary>
        /// Created in the constructor, but its thread runs only between Initialize, which calls
        /// Start, and Shutdown, which calls Stop and Dispose.
        /// </summary>
        private SasMonitor _sasMonitor;
        /// <summary>
        /// Maps a session id to its FSM. Only CreateWinFsm adds entries, and only for ids greater
        /// than zero; only DestroyWinFsm removes them. Every read and write takes
        /// _sessionId2FsmsLock, and copies made by MakeSessionId2FsmsShallowCopy share the same FSM
        /// objects.
        /// </summary>
        private Dictionary<int, WinBaseFsm> _sessionId2Fsms = new Dictionary<int, WinBaseFsm>();
        private readonly object _sessionId2FsmsLock = new Object();
        private readonly object _displayManagerLock = new Object();
        /// <summary>
        /// Captured once in the constructor from Environment.OSVersion. ProcessConsoleConnect reads
        /// the major and minor values to decide whether to poll for the active console session id.
        /// </summary>
        private int _operatingSystemMajorVersion;
        private int _operatingSystemMinorVersion;
        private bool _operatingSystemIsSupported;
        /// <summary>
        /// Manual-reset and initially unsignaled. CreateWinFsm sets it whenever a console FSM is
        /// built, and DestroyWinFsm resets it once no remaining FSM looks like a console session.
        /// WaitForConsoleSessionReadyEvent blocks on it.
        /// </summary>
        private ManualResetEvent _consoleSessionReadyEvent = new ManualResetEvent(false);
        /// <summary>
        /// Manual-reset and initially unsignaled. OnSessionChange waits on it with no timeout, so
        /// every service session notification stalls until SetPorticaReadyEvent has been called.
        /// </summary>
        private ManualResetEvent _porticaReadyEvent = new ManualResetEvent(false);
        /// <summary>
        /// Holds the session id from the latest PreLogon hook that found an FSM, or -1 when the
        /// latest PreLogon found none. NotifySessionLogon falls back to it for its single retry.
        /// </summary>
        private int _lastPreLogonSessionId = -1;

        /// <summary>
        /// Records the OS version and a support flag, creates the SAS monitor without starting it,
        /// and subscribes to ICA disconnects. The support flag is only stored, so construction
        /// completes whether or not the OS passes the check.
        /// </summary>
        public SessionManager()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            _sasMonitor = new SasMonitor(this);

            OperatingSystem operatingSystem = Environment.OSVersion;
            functionTrace.Log("Windows OS Platform: {0} MajorVersion: {1} MinorVersion: {2}", operatingSystem.Platform, operatingSystem.Version.Major, operatingSystem.Version.Minor);
            _operatingSystemMajorVersion = operatingSystem.Version.Major;
            _operatingSystemMinorVersion = operatingSystem.Version.Minor;
            // Example: a Win32NT platform reporting version 6.1 passes because major 6 >= 6.
            // Version 5.1 fails, and only an alert trace results.
            if (operatingSystem.Platform == PlatformID.Win32NT && operatingSystem.Version.Major >= 6)
            {
                functionTrace.Log("Windows OS version is supported (Windows Vista, Windows 7 , Windows 2008, Windows 2008 R2 or better");
                _operatingSystemIsSupported = true;
            }
            else
            {
                functionTrace.Log(FunctionTraceLevel.Alert, "Windows OS version is not supported");
                _operatingSystemIsSupported = false;
            }

            // From here on, an ICA disconnect raised by the StackManager singleton reaches
            // ProcessRemoteConsoleDisconnect, which queues a disconnect event for every FSM in the
            // map.
            Singleton<StackManager>.Instance.IcaDisconnect += ProcessRemoteConsoleDisconnect;
        }

        public int OperatingSystemMajorVersion
        {
            get { return _operatingSystemMajorVersion; }
        }

        public int OperatingSystemMinorVersion
        {
            get { return _operatingSystemMinorVersion; }
        }

        public bool OperatingSystemIsSupported
        {
            get { return _operatingSystemIsSupported; }
        }

        /// <summary>
        /// Startup runs in this order: per-session registry entries are cleared, StackManager
        /// starts, KVMControl initializes, VCDManager starts, the SAS thread starts, and finally
        /// FSMs are built for existing sessions. The return value reflects only
        /// KVMControl.Initialize. An exception rethrown by CreateWinFsmForExistingSessions escapes
        /// to the caller after the singletons and the SAS thread are already running.
        /// </summary>
        public bool Initialize()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Clean up HKLM/SYSTEM/SOFTWARE/Obrotro/ICA/Session to remove ghost entries
            NativeRegistryMethods.RemoveRegKeyPath(@"SOFTWARE\Obrotro\ICA\Session");

            // Start low-level thread processing
            Singleton<StackManager>.Instance.Startup();
            // A false result here does not stop the remaining steps. They run regardless, and the
            // value is only handed back at the end.
            bool result = Singleton<KVMControl>.Instance.Initialize();
            Singleton<VCDManager>.Instance.Start();

            // Start SAS event monitoring thread
            _sasMonitor.Start();

            CreateWinFsmForExistingSessions();

            functionTrace.Exit("completed with result: {0}", result);

            return result;
        }

        /// <summary>
        /// Only FSMs whose current state index is exactly ConsoleLoggedOn or RemoteSessionLoggedOn
        /// are told to initialize their logged-on session; locked, disconnected and every other
        /// state are skipped. The loop holds the map lock, so each
        /// InitializeLoggedOnExistingSession call blocks all other map users until it returns. It
        /// acts on whatever the map holds, which after Initialize includes the FSMs built for
        /// existing sessions.
        /// </summary>
        public void InitializeWinFsmForLoggedOnExistingSessions()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            lock (_sessionId2FsmsLock)
            {
                foreach (KeyValuePair<int, WinBaseFsm> pair in _sessionId2Fsms)
                {
                    WinBaseFsm winBaseFsm = pair.Value;
                    int currentStateEnumIndex = winBaseFsm.CurrentStateEnumIndex;
                    switch (currentStateEnumIndex)
                    {
                        case (int)WinBaseFsm.EnumeratedWinStates.ConsoleLoggedOn:
                        case (int)WinBaseFsm.EnumeratedWinStates.RemoteSessionLoggedOn:
                            winBaseFsm.InitializeLoggedOnExistingSession();
                            break;
                    }
                }
            }

            functionTrace.Exit();
        }

        /// <summary>
        /// Enumerate existing sessions and call the Windows FSM creation method for found console and RDP sessions.
        /// Note: Console session FSMs are initialized with StartService start type and RDP session FSMs are initialized with RDP0Connect start type.
        /// </summary>
        private void CreateWinFsmForExistingSessions()
        {
            // The whole enumeration runs under the map lock, so no session change handler can add
            // an FSM for the same id between the TryGetValue check and CreateWinFsm. CreateWinFsm
            // takes the same lock again, which is allowed because Monitor locks are re-entrant on
            // the owning thread.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            lock (_sessionId2FsmsLock)
            {
                WTS_SESSION_INFO[] sessions = new WTS_SESSION_INFO[0];
                bool success;
                try
                {
                    // The server handle is the local server, and 0 and 1 are the reserved and
                    // version arguments that WTSEnumerateSessions expects. On failure no FSM is
                    // created and the method returns normally. Startup then continues with an
                    // empty map, and later connect events create FSMs lazily.
                    success = Wtsapi32.WTSEnumerateSessions(Wtsapi32.WTS_CURRENT_SERVER_HANDLE, 0, 1, out sessions);
                    if (!success)
                    {
                        int lastError = Marshal.GetLastWin32Error();
                        if (lastError == 1702) // RPC_S_INVALID_BINDING "The binding handle is invalid." (Termsrvr not yet ready).
                        {
                            functionTrace.Log(FunctionTraceLevel.Alert, "Wtsapi32.WTSEnumerateSessions: failed unexpectedly with last error: RPC_S_INVALID_BINDING");
                        }
                        else
                        {
                            functionTrace.Log(FunctionTraceLevel.Alert, "Wtsapi32.WTSEnumerateSessions: failed unexpectedly with last error: {0}", lastError);
                        }
                    }
                    else
                    {
                        functionTrace.Log("Wtsapi32.WTSEnumerateSessions: succeeded");
                        foreach (WTS_SESSION_INFO wtsSessionInfo in sessions)
                        {
                            functionTrace.Log("WinStationName: {0} SessionId: {1} State: {2}", wtsSessionInfo.WinStationName, wtsSessionInfo.SessionId, wtsSessionInfo.State.ToString());

                            WinBaseFsm fsm = null;

                            // Loook at named sessions that are RDP or console sessions
                            string winStationName = wtsSessionInfo.WinStationName == null ? string.Empty : wtsSessionInfo.WinStationName.ToUpper();
                            // Window station names are upper-cased, with null turned into an empty
                            // string, so the match is case-insensitive. Only CONSOLE and names
                            // starting with RDP get an FSM; any other station name is logged and
                            // skipped.
                            if (winStationName == "CONSOLE")
                            {
                                // An FSM already present for this id is reused and only re-seeded
                                // with the current WTS state. This also keeps Dictionary.Add in
                                // CreateWinFsm from throwing on a duplicate key when enumeration
                                // runs again.
                                if (!_sessionId2Fsms.TryGetValue((int)wtsSessionInfo.SessionId, out fsm))
                                {
                                    fsm = CreateWinFsm((int)wtsSessionInfo.SessionId, WTS_CLIENTPROTOCOLTYPE.Console);
                                }

                                // The FSM state is seeded from the enumerated WTS connect state
                                // first, and console session parameters are loaded after that. The
                                // RDP branch below does the same with remote session parameters.
                                fsm.SetInitialStateExistingSession(wtsSessionInfo);
                                fsm.SessionParametersNewConsoleInfo();
                            }
                            else if (winStationName.StartsWith("RDP"))
                            {
                                // Check for unnamed RDP listening session (RAC RDS case) 
                                if (wtsSessionInfo.State != WTS_CONNECTSTATE_CLASS.WTSListen)
                                {
                                    // Only RDP stations that are not listeners reach this point,
                                    // so a listener never gets an FSM keyed by its own session id.
                                    if (!_sessionId2Fsms.TryGetValue((int)wtsSessionInfo.SessionId, out fsm))
                                    {
                                        fsm = CreateWinFsm((int)wtsSessionInfo.SessionId, WTS_CLIENTPROTOCOLTYPE.Rdp);
                                    }

                                    fsm.SetInitialStateExistingSession(wtsSessionInfo);
                                    fsm.SessionParametersNewRemoteSessionInfo();
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // The exception is traced and rethrown, so Initialize fails instead of
                    // continuing. FSMs created before the exception stay registered and started in
                    // the map.
                    functionTrace.Except(e);
                    throw; // re-throw
                }
            }
            functionTrace.Exit();
        }

        /// <summary>
        /// Builds, registers and starts an FSM for a session id greater than zero and returns it.
        /// For 0 or a negative id nothing happens and null is returned, which is why callers check
        /// for null. The order is fixed: states are initialized and WMI is updated before the FSM
        /// is published in the map, and the FSM starts only once it is findable by id.
        /// Dictionary.Add throws on a duplicate id, so callers check the map first while holding
        /// the lock.
        /// </summary>
        private WinBaseFsm CreateWinFsm(int sessionId, WTS_CLIENTPROTOCOLTYPE clientProtocolType)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Override, "SessionId: {0} ClientProtocolType: {1}", sessionId, clientProtocolType);

            WinBaseFsm winBaseFsm = null;

            if (sessionId > 0)
            {
                // The boolean tells the FSM whether it serves the console. Rdp, and any protocol
                // type other than Console, gives false.
                winBaseFsm = new Win7MainFsm(sessionId, (clientProtocolType == WTS_CLIENTPROTOCOLTYPE.Console));

                // Initialize the Fsm state machine
                winBaseFsm.InitializeStates();
                winBaseFsm.UpdateWMI();

                // Callers that already hold _sessionId2FsmsLock, RetrieveCreateWinFsm and
                // CreateWinFsmForExistingSessions, re-enter the lock here without blocking.
                lock (_sessionId2FsmsLock)
                {
                    _sessionId2Fsms.Add(sessionId, winBaseFsm);
                }

                winBaseFsm.Start();

                // Only console FSMs open the remote console gate. It stays set until DestroyWinFsm
                // finds no console-like FSM left in the map.
                if (clientProtocolType == WTS_CLIENTPROTOCOLTYPE.Console)
                {
                    SetConsoleSessionReadyEvent();
                }

                // Stress and event-log notifications follow creation. The extra RDP connect
                // notification is raised only for the Rdp protocol type.
                CDE.IcaStressEvent.NewSessionCreated((uint)sessionId);
                EventLog.ObrotroProvider.EventWriteEventSessionCreated((uint)sessionId, (uint)clientProtocolType);
                if (clientProtocolType == WTS_CLIENTPROTOCOLTYPE.Rdp)
                {
                    CDE.IcaStressEvent.RdpConnect((uint)sessionId);
                }
            }

            functionTrace.Exit();

            return winBaseFsm;
        }

        /// <summary>
        /// Asks WTS for the session's protocol type. When the query fails for any reason, including
        /// the Terminal Services RPC binding not being ready, the method returns Console, so
        /// CreateWinFsm then builds a console FSM.
        /// </summary>
        public WTS_CLIENTPROTOCOLTYPE RetrieveClientProtocolType(int sessionId)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Override, "SessionId: {0}", sessionId);

            WTS_CLIENTPROTOCOLTYPE clientProtocolType = WTS_CLIENTPROTOCOLTYPE.Console;
            // The out argument is written by the call even on failure, so the failure branch below
            // resets it to Console explicitly to guarantee the fallback.
            bool success = Wtsapi32.WTSQuerySessionProtocolType(Wtsapi32.WTS_CURRENT_SERVER_HANDLE, (uint)sessionId, out clientProtocolType);
            if (!success)
            {
                int lastError = Marshal.GetLastWin32Error();
                if (lastError == 1702) // RPC_S_INVALID_BINDING "The binding handle is invalid." (Termsrvr not yet ready).
                {
                    functionTrace.Log("Wtsapi32.WTSQuerySessionProtocolType: failed (expected if Termsrv is not ready) with last error: RPC_S_INVALID_BINDING");
                }
                else
                {
                    functionTrace.Log(FunctionTraceLevel.Alert, "Wtsapi32.WTSQuerySessionProtocolType: failed unexpectedly with last error: {0}", lastError);
                }
                // Assume worst case to avoid failing to launch authentication prompt loop in session zero (only console) and telling user insanity.
                clientProtocolType = WTS_CLIENTPROTOCOLTYPE.Console;
            }

            functionTrace.Log("ClientProtocolType: {0} SessionId: {1}", clientProtocolType, sessionId);
            functionTrace.Exit();

            return clientProtocolType;
        }

        /// <summary>
        /// Retrieve WinFsm for specified session ID.  Lazily create WinFsm if not found based on sessionId.
        /// Session ID takes precedence over session keys and tickets.
        /// </summary>
        /// <param name="sessionId">Windows Terminal Services session ID</param>
        /// <returns>WinFsm if found or created or null if not found or created</returns>
        private WinBaseFsm RetrieveCreateWinFsm(int sessionId)
        {
            // Lookup and creation happen within one hold of the lock, so two threads asking for
            // the same new id cannot both create an FSM. The WTS protocol query also runs under
            // the lock, so a slow WTS call delays every other map user. Null is returned only when
            // CreateWinFsm refuses the id because it is zero or negative.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Override, "SessionId: {0}", sessionId);

            WinBaseFsm winBaseFsm = null;
            lock (_sessionId2FsmsLock)
            {
                if (_sessionId2Fsms.TryGetValue(sessionId, out winBaseFsm))
                {
                    // Lookup based on session id used first since its fast (most common), only one customer edition is supported per namespace, and it takes precedence over other information.
                    // DisconnectCurrent() will cause this case to trigger for RDP brokered sessions when a connection is disconnected (if connected quickly).
                    functionTrace.Log("Found existing FSM for sessionId: {0}", sessionId);
                    return winBaseFsm;
                }

                WTS_CLIENTPROTOCOLTYPE clientProtocolType = RetrieveClientProtocolType(sessionId);
                winBaseFsm = CreateWinFsm(sessionId, clientProtocolType);
            }

            functionTrace.Exit();

            return winBaseFsm;
        }

        /// <summary>
        /// Pure lookup: it never creates an FSM and returns null when the id has none. The lock
        /// covers only the dictionary read, and the caller uses the returned FSM after the lock has
        /// been released.
        /// </summary>
        public WinBaseFsm RetrieveWinFsm(int sessionId)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Override, "SessionId: {0}", sessionId);

            WinBaseFsm winBaseFsm = null;
            bool found;
            lock (_sessionId2FsmsLock)
            {
                found = _sessionId2Fsms.TryGetValue(sessionId, out winBaseFsm);
            }
            if (found)
            {
                functionTrace.Log("Found FSM for sessionId: {0} FSM: {1}", sessionId, winBaseFsm);
            }
            else
            {
                functionTrace.Log("Failed to find FSM for sessionId: {0}", sessionId);
            }

            functionTrace.Exit();

            return winBaseFsm;
        }

        /// <summary>
        /// Destroy FSM with specified id.
        /// This function is synchronous and should not be called by FSMs to prevent deadlocks
        /// </summary>
        /// <param name="sessionId"></param>
        /// <returns></returns>
        public bool DestroyWinFsm(int sessionId)
        {
            // Stops the FSM while the map lock is held, then removes it, purges its WMI data and
            // raises the destroyed notifications. It returns false when no FSM exists for the id,
            // but the console gate check below still runs in that case.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Override, "SessionId: {0}", sessionId);

            bool success = false;

            lock (_sessionId2FsmsLock)
            {
                WinBaseFsm winBaseFsm = null;
                success = _sessionId2Fsms.TryGetValue(sessionId, out winBaseFsm);
                if (success)
                {
                    winBaseFsm.Stop();
                    _sessionId2Fsms.Remove(sessionId);
                    DeleteWMI(sessionId);

                    CDE.IcaStressEvent.SessionDestroyed((uint)sessionId);
                    EventLog.ObrotroProvider.EventWriteEventSessionDestroyed((uint)sessionId);
                }

                // The remaining FSMs decide whether the console-ready gate stays open. Example:
                // destroying session 2 while session 1 is in a state named ConsoleLoggedOn keeps
                // the gate set. If only an FSM whose state name starts with RemoteSession remains,
                // the gate is reset, and WaitForConsoleSessionReadyEvent blocks until a new
                // console FSM is created.
                bool consoleSessionFound = false;
                functionTrace.Log("Check if FSM for console session is still available...");
                foreach (KeyValuePair<int, WinBaseFsm> pair in _sessionId2Fsms)
                {
                    WinBaseFsm fsm = pair.Value;
                    string stateName = fsm.CurrentStateName;
                    // These are prefix tests, so any state name beginning with Con counts, not
                    // just exact console state names.
                    if (stateName.StartsWith("Con") || stateName.StartsWith("RemoteConsole"))
                    {
                        functionTrace.Log("FSM for console session is found and available.");
                        consoleSessionFound = true;
                        break;
                    }
                    else if (stateName.StartsWith("Initial"))
                    {
                        // An FSM still in an Initial state has no console state name yet, so its
                        // id is compared with the session id WTS currently reports for the active
                        // console.
                        int wtsActiveConsoleSessionId = Wtsapi32.WTSGetActiveConsoleSessionId();
                        int fsmSessionId = pair.Key;
                        if (fsmSessionId == wtsActiveConsoleSessionId)
                        {
                            functionTrace.Log("FSM for console session is found in Initial state with sessionId: {0}", fsmSessionId);
                            consoleSessionFound = true;
                            break;
                        }
                    }
                }
                if (!consoleSessionFound)
                {
                    ResetConsoleSessionReadyEvent();
                }
            }

            functionTrace.Exit();

            return success;
        }

        /// <summary>
        /// Removes the session's WMI metrics, keyed by the decimal session id string, then fires a
        /// Delete session-updated event. Any exception is traced and swallowed, so DestroyWinFsm
        /// continues and still raises its destroyed notifications.
        /// </summary>
        internal void DeleteWMI(int sessionId)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            try
            {
                Singleton<WmiMetricRepository>.Instance.PurgeMetrics(sessionId.ToString());
                FireWmiEvent(sessionId, ICAServiceUpdateType.Delete);
            }
            catch (Exception e)
            {
                functionTrace.Except(e);
                functionTrace.Log(FunctionTraceLevel.Alert, "DeleteWMI failed with generic exception {0}", e.Message);
            }

            functionTrace.Exit();
        }

        /// <summary>
        /// Builds a session-updated WMI event that carries the session id and the integer value of
        /// the update type, and fires it through the WMIHelper singleton. No exception is caught
        /// here; DeleteWMI catches exceptions around its own call.
        /// </summary>
        public void FireWmiEvent(int sessionId, ICAServiceUpdateType type)
        {
            Obrotro_ICAService_Session_Updated sessionEvent = new Obrotro_ICAService_Session_Updated();
            sessionEvent.SessionId = sessionId;
            sessionEvent.UpdateType = (int)type;
            Singleton<WMIHelper>.Instance.Fire(sessionEvent);
        }

        //an easy destructor... wipe out all our famous fsm's
        public void Shutdown()
        {
            // Teardown runs in this order: every FSM handles a ServiceStop event and is waited
            // for, then all of them are destroyed, then KVMControl, VCDManager and StackManager
            // are closed and released, then the SAS thread is stopped and disposed, and last
            // SessionManagerHandler is removed from ExitHandlers.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Iterates a copy so the map lock is not held while blocking on each FSM.
            // DestroyWinFsm below takes the lock itself for each id.
            Dictionary<int, WinBaseFsm> sessionId2FsmsShallowCopy = MakeSessionId2FsmsShallowCopy();
            List<int> sessionIdList = new List<int>();

            foreach (KeyValuePair<int, WinBaseFsm> pair in sessionId2FsmsShallowCopy)
            {
                // One waitable event is created per FSM, and FSMs are handled one at a time in
                // dictionary enumeration order. WaitOne(-1) has no timeout, so an FSM that never
                // processes ServiceStop stops shutdown at this point.
                FsmWaitableEvent fsmWaitableEvent = new FsmWaitableEvent(EventIds.ServiceStop);
                WinBaseFsm fsm = pair.Value;
                fsm.PostQueuedEvent(fsmWaitableEvent);
                fsmWaitableEvent.ProcessIndicator.WaitOne(-1);
                sessionIdList.Add(pair.Key);
            }

            // Destruction is a separate pass, so every FSM has handled ServiceStop before any is
            // removed from the map. Ids added after the copy was taken are not destroyed here.
            foreach (int sessionId in sessionIdList)
            {
                // Destroy FSM with specified session ID.
                DestroyWinFsm(sessionId);
            }

            Singleton<KVMControl>.Instance.Close();
            Singleton<KVMControl>.Release();
            Singleton<VCDManager>.Instance.Stop();
            Singleton<VCDManager>.Release();

            // Stop and cleanup low-level thread processing
            Singleton<StackManager>.Instance.Shutdown();
            Singleton<StackManager>.Instance.Dispose();
            Singleton<StackManager>.Release();

            // Stop and cleanup SAS event monitoring thread
            _sasMonitor.Stop();
            // Dispose closes the stop and SAS wait handles, so it must follow Stop, which joins
            // the thread that waits on them. Stop throws InvalidOperationException if Start never
            // ran.
            _sasMonitor.Dispose();

            Singleton<ExitHandlers>.Instance.Unregister(SessionManagerHandler);

            functionTrace.Exit();
        }

        public void OnSessionChange(SessionChangeDescription changeDescription)
        {
            // The call first blocks with no timeout until SetPorticaReadyEvent has been called,
            // then dispatches on the reason. Only ids from 1 up to Int32.MaxValue - 1 are
            // dispatched; session 0 gets the warning below and nothing else. Exceptions from the
            // handlers are logged and swallowed, so the service's session change callback never
            // sees them.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Override, "SessionId: {0} Reason: {1}", changeDescription.SessionId, changeDescription.Reason);

            functionTrace.Log("Begin to wait for portica to be ready before proceeding.");
            _porticaReadyEvent.WaitOne(-1);
            functionTrace.Log("Finished to wait for portica to be ready before proceeding.");

            int sessionId = changeDescription.SessionId;
            // Interactive Service Detection workaround: Sess0 state change has session ID = 0, but must handle.  Console system comes up connected, and disconnected when
            // detection is enabled.  Note that in this case, the reason will be reported as 0, which is undocumented.
            if (sessionId == 0)  // Workaround HW bug ID=58665
            {
                functionTrace.Log(FunctionTraceLevel.Warning, "(!) Warning: possible invalid sessionId (equal zero) received for session change reason: {0} => assume Interactive Services Detection is enabled", changeDescription.Reason);
            }
            // Example: id 0 only logs the warning and falls through to Exit, while id 3 with
            // ConsoleConnect goes to ProcessConsoleConnect.
            if (sessionId > 0 && sessionId < Int32.MaxValue)
            {
                try
                {
                    switch (changeDescription.Reason)
                    {
                        case SessionChangeReason.ConsoleConnect:
                            ProcessConsoleConnect(sessionId);
                            break;

                        case SessionChangeReason.ConsoleDisconnect:
                            ProcessConsoleDisconnect(sessionId);
                            break;

                        case SessionChangeReason.RemoteConnect:
                            ProcessRemoteConnect(sessionId);
                            break;

                        case SessionChangeReason.RemoteDisconnect:
                            ProcessRemoteDisconnect(sessionId);
                            break;

                        // Logon posts to an existing FSM only; a new FSM is created by the connect
                        // handlers, not here.
                        case SessionChangeReason.SessionLogon:
                            NotifySessionLogon(sessionId);
                            break;

                        // A WTS logoff only removes communication channel event registrations for
                        // the session. The FSM's Logoff event arrives through
                        // OnSessionAgentSessionChange instead.
                        case SessionChangeReason.SessionLogoff:
                            WtsNotifySessionLogoff(sessionId);
                            break;

                        case SessionChangeReason.SessionLock:
                            NotifySessionLock(sessionId);
                            break;

                        case SessionChangeReason.SessionUnlock:
                            NotifySessionUnlock(sessionId);
                            break;

                        case SessionChangeReason.SessionRemoteControl: // ignore
                            break;

                        default:
                            functionTrace.Log(FunctionTraceLevel.Alert, "Unexpected SessionChangeReason: {0} => ignore", changeDescription.Reason);
                            break;
                    }
                }
                catch (Exception e)
                {
                    functionTrace.Log(FunctionTraceLevel.Alert, "(!) Critical error: exception when processing session change event: {0}", e.Message);
                    functionTrace.Except(e);
                }
            }

            functionTrace.Exit();
        }

        public void OnSessionAgentSessionChange(SessionChangeReason sessionChangeReason, int sessionId)
        {
            // Only SessionLogoff is acted on: a Logoff event is posted, and the call blocks until
            // the FSM has processed it. Unlike OnSessionChange, there is no readiness wait and no
            // session id range check, and exceptions are rethrown to the caller.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Override, "SessionId: {0} Reason: {1}", sessionId, sessionChangeReason);
            try
            {
                switch (sessionChangeReason)
                {
                    case SessionChangeReason.SessionLogoff: // User Agent communication only covers logoff case (not unlock)
                        NotifySessionLogoff(sessionId);
                        break;

                    default:
                        functionTrace.Log(FunctionTraceLevel.Alert, "Unexpected SessionChangeReason: {0} => ignore", sessionChangeReason);
                        break;
                }
            }
            catch (Exception e)
            {
                functionTrace.Except(e);
                throw; // re-throw
            }

            functionTrace.Exit();
        }

        private void ProcessConsoleConnect(int sessionId)
        {
            // Works out which session really owns the console before posting ConsoleConnect,
            // because the notified id and WTS's active console id can disagree. The FSM is created
            // on demand, so the first connect for a session builds it.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Override, "SessionId: {0}", sessionId);

            //Before fetching the fsm let us check if the session is correct or not
            //This protects us from the wtsapi32 bug in Win8.1.
            int wtsActiveConsoleSessionId = Wtsapi32.WTSGetActiveConsoleSessionId();

            //WA for BUG: The active session ID returns -1 if its Win8.1
            //            and it is in the middle of transition.  for 2 seconds.
            //            This works for 2 seconds or fails wtsapi32.
            //            This is fixed on Win8.2 and higher
            if (_operatingSystemMajorVersion >= 6 && _operatingSystemMinorVersion > 2)
            {
                // This runs only when the major version is 6 or more and the minor version is
                // above 2; for example 6.3 polls, while 6.1 and 6.2 skip it. The loop polls every
                // 100 ms while WTS reports a different console id that is not -1. The count is
                // tested and then incremented, so the break fires on the 20th pass after 20
                // sleeps, about 2 seconds. A -1 reading ends the loop at once.
                int count = 1;
                functionTrace.Log(FunctionTraceLevel.Information, "Win8.1: checking for correct console session");
                while((wtsActiveConsoleSessionId != -1) && (wtsActiveConsoleSessionId != sessionId))
                {
                    Thread.Sleep(100);
                    wtsActiveConsoleSessionId = Wtsapi32.WTSGetActiveConsoleSessionId();
                    if(count++ >= 20)
                    {
                        functionTrace.Log(FunctionTraceLevel.Alert, "(!) Critical error: After 2 sec wait console connect SessionId: {0} and WTS active console SessionId: {1} are different", sessionId, wtsActiveConsoleSessionId);
                        break;
                    }
                }
            }

            // If the ids still differ and WTS reported a real console id, the WTS id replaces the
            // notified one. When WTS reported -1, the notified id is kept.
            if ((wtsActiveConsoleSessionId != -1) &&
                (wtsActiveConsoleSessionId != sessionId))
            {
                // Sess-0 interactive service detection BB 68350: WTSDisconnect notification does not now come from WTS, but from the HW device (Sess-Mgr), which assumes WTS made the
                // correct determination.  The computed active console session ID returned from the WTS API is in fact different, most likely because the HW device believes
                // the old session is gone (disconnected) even though it still exists (computable from API).  The old session(s) are later cleaned up.  For now, we will log prominent
                // warning, since receiving such a disconnect could impact some other session's behavior.  However, we believe the WTS is the arbiter of truth that is correctly
                // determining the active console session (Session Manger is wrong in this state).  After a timeout, the sess-0 disconnects go away properly,
                // and all subsequent sessions become correct.
                functionTrace.Log(FunctionTraceLevel.Alert, "(!) Critical error: detected inconsistent console connect SessionId: {0} and WTS active console SessionId: {1}", sessionId, wtsActiveConsoleSessionId);
                if (wtsActiveConsoleSessionId != -1)  // this condition would mean there is no console at al, PH-37101
                {
                    functionTrace.Log(FunctionTraceLevel.Information, "Overriding possibly invalid SessionId with WTS active console SessionId: {0}", wtsActiveConsoleSessionId);
                    sessionId = wtsActiveConsoleSessionId;
                }
            }

            // Null here means the final id is not positive, for example when WTS reported an
            // active console id of 0 and it replaced the notified id above.
            WinBaseFsm winBaseFsm = RetrieveCreateWinFsm(sessionId);
            if (winBaseFsm != null)
            {
                FsmEvent fsmEvent = new FsmEvent(EventIds.ConsoleConnect);
                winBaseFsm.PostQueuedEvent(fsmEvent);
            }
            else
            {
                functionTrace.Log(FunctionTraceLevel.Alert, "(!) Critical error: FSM does not exist for specified SessionId: {0}", sessionId);
            }

            functionTrace.Exit();
        }

        private void ProcessConsoleDisconnect(int sessionId)
        {
            // Disconnects never create an FSM. A missing FSM is logged only at normal trace level
            // rather than as an alert.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Override, "SessionId: {0}", sessionId);

            WinBaseFsm winBaseFsm = RetrieveWinFsm(sessionId);
            if (winBaseFsm != null)
            {
                FsmEvent fsmEvent = new FsmEvent(EventIds.ConsoleDisconnect);
                winBaseFsm.PostQueuedEvent(fsmEvent);
            }
            else
            {
                functionTrace.Log("WinFsm not found for sessionId: {0} => expected if console or remote console session logoff", sessionId);
            }

            functionTrace.Exit();
        }

        private void ProcessRemoteConnect(int sessionId)
        {
            // Follows the same create-on-demand path as a console connect, but without reconciling
            // against the active console id. For a new id the protocol type comes from WTS and
            // falls back to Console if the query fails.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Override, "SessionId: {0}", sessionId);

            WinBaseFsm winBaseFsm = RetrieveCreateWinFsm(sessionId);
            if (winBaseFsm != null)
            {
                FsmEvent fsmEvent = new FsmEvent(EventIds.RemoteConnect);
                winBaseFsm.PostQueuedEvent(fsmEvent);
            }
            else
            {
                functionTrace.Log(FunctionTraceLevel.Alert, "(!) Critical error: FSM does not exist for specified SessionId: {0}", sessionId);
            }

            functionTrace.Exit();
        }

        private void ProcessRemoteDisconnect(int sessionId)
        {
            // Lookup only: no FSM is created, and a missing FSM is logged at normal trace level.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Override, "SessionId: {0}", sessionId);

            WinBaseFsm winBaseFsm = RetrieveWinFsm(sessionId);
            if (winBaseFsm != null)
            {
                FsmEvent fsmEvent = new FsmEvent(EventIds.RemoteDisconnect);
                winBaseFsm.PostQueuedEvent(fsmEvent);
            }
            else
            {
                functionTrace.Log("WinFsm not found for sessionId: {0} => expected if remote session logoff", sessionId);
            }

            functionTrace.Exit();
        }

        private void NotifySessionLogon(int sessionId)
        {
            // Posts a Logon event that carries the WTS user name and domain. If no FSM exists and
            // either WTS query failed with 7022, a second pass retries with the session id saved
            // by the last PreLogon hook. Any other outcome ends the loop after the first pass.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Override, "SessionId: {0}", sessionId);

            int attempts = 0;
            bool gotFsmForSessionId = false;
            // attempts++ < 2 admits passes while attempts is 0 and 1, so at most two passes run.
            // gotFsmForSessionId also becomes true when retrying would not help, not only when an
            // FSM was found.
            while (!gotFsmForSessionId && (attempts++ < 2))
            {
                string username = String.Empty;
                string domain = String.Empty;
                int errorObtainingUserName = 0;
                int errorObtainingDomain = 0;

                // Post Logon event in any case so that FSM cleans up guard thread and prompts if needed.
                bool wtsSuccess = Wtsapi32.WTSQuerySessionUsername(Wtsapi32.WTS_CURRENT_SERVER_HANDLE, (uint)sessionId, out username);
                if (!wtsSuccess)
                {
                    errorObtainingUserName = Marshal.GetLastWin32Error();
                    functionTrace.Log(FunctionTraceLevel.Alert, "WTSQuerySessionUsername failed with last error: {0}", errorObtainingUserName);
                    username = "??unknown??"; // Logon event MUST still be posted so that FSM cleans up guard thread properly.
                }

                wtsSuccess = Wtsapi32.WTSQuerySessionDomain(Wtsapi32.WTS_CURRENT_SERVER_HANDLE, (uint)sessionId, out domain);
                if (!wtsSuccess)
                {
                    errorObtainingDomain = Marshal.GetLastWin32Error();
                    functionTrace.Log(FunctionTraceLevel.Alert, "WTSQuerySessionDomain failed with last error: {0}", errorObtainingDomain);
                    domain = "??unknown??"; // Name is not needed for logon event, and user name is more important to determine validity.
                }

                functionTrace.Log(FunctionTraceLevel.Trace, "Retrieved from WTS API Username: {0} Domain: {1}", username, domain); 
                WinBaseFsm winBaseFsm = RetrieveWinFsm(sessionId);
                if (winBaseFsm == null)
                {
                    functionTrace.Log(FunctionTraceLevel.Alert, "(!) Critical error: FSM does not exist for specified SessionId: {0}", sessionId);

                    if (errorObtainingUserName == 7022 || errorObtainingDomain == 7022) // session not found
                    {
                        functionTrace.Log(FunctionTraceLevel.Information, "Detected invalid SessionId => attempting to recover by using last PreLogon SessionId: {0}", _lastPreLogonSessionId);
                        // If _lastPreLogonSessionId is -1, the retry queries id -1, finds no FSM,
                        // and the loop then ends because attempts has reached 2.
                        sessionId = _lastPreLogonSessionId;
                        gotFsmForSessionId = false;
                    }
                    else
                    {
                        gotFsmForSessionId = true;
                    }
                }
                else
                {
                    gotFsmForSessionId = true;
                    // The event carries the values queried on the pass that found the FSM. After a
                    // retry, the user name and domain therefore come from the PreLogon session id.
                    FsmEvent fsmEvent = new FsmEventLogon(username, domain);
                    winBaseFsm.PostQueuedEvent(fsmEvent);
                 }
            }

            functionTrace.Exit();
        }

        private void NotifySessionLogoff(int sessionId)
        {
            // Reached only from OnSessionAgentSessionChange. It posts a waitable Logoff event and
            // blocks with no timeout until the FSM marks it processed, so the agent's call returns
            // only after the FSM has handled the logoff.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Override, "SessionId: {0}", sessionId);

            WinBaseFsm winBaseFsm = RetrieveWinFsm(sessionId);
            if (winBaseFsm == null)
            {
                functionTrace.Log(FunctionTraceLevel.Alert, "(!) Critical error: FSM does not exist for specified SessionId: {0}", sessionId);
            }
            else
            {
                FsmWaitableEvent fsmWaitableEvent = new FsmWaitableEvent(EventIds.Logoff);
                winBaseFsm.PostQueuedEvent(fsmWaitableEvent);

                fsmWaitableEvent.ProcessIndicator.WaitOne(-1);
            }

            functionTrace.Exit();
        }

        private void WtsNotifySessionLogoff(int sessionId)
        {
            // Removes both registered and unregistered communication channel events for the
            // session across all facades. No FSM is looked up or notified.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Override, "SessionId: {0}", sessionId);
            Singleton<CommunicationChannelsFacade>.Instance.RemoveRegisteredEventsForAllFacades(sessionId);
            Singleton<CommunicationChannelsFacade>.Instance.RemoveUnregisteredEventsForAllFacades(sessionId);
            functionTrace.Exit();
        }

        private void NotifySessionLock(int sessionId)
        {
            // Posts Lock without waiting, and also signals the FSM's SessionLockedEvent directly,
            // so code waiting on that handle wakes without going through the event queue.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Override, "SessionId: {0}", sessionId);

            WinBaseFsm winBaseFsm = RetrieveWinFsm(sessionId);
            if (winBaseFsm == null)
            {
                functionTrace.Log(FunctionTraceLevel.Alert, "(!) Critical error: FSM does not exist for specified SessionId: {0}", sessionId);
            }
            else
            {
                FsmEvent fsmEvent = new FsmEvent(EventIds.Lock);
                winBaseFsm.PostQueuedEvent(fsmEvent);

                try
                {
                    // A false return or an exception from Set is only traced. The Lock event has
                    // already been queued by then either way.
                    bool success = winBaseFsm.SessionLockedEvent.Set();
                    if (success)
                    {
                        functionTrace.Log(FunctionTraceLevel.Information, "Succeeded to set winBaseFsm.SessionLockedEvent");
                    }
                    else
                    {
                        functionTrace.Log(FunctionTraceLevel.Alert, "Failed to set winBaseFsm.SessionLockedEvent");
                    }
                }
                catch (Exception e)
                {
                    functionTrace.Except(e);
                }
            }

            functionTrace.Exit();
        }

        private void NotifySessionUnlock(int sessionId)
        {
            // Lookup only, no waiting: an Unlock for a session without an FSM is logged as an
            // alert and dropped.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Override, "SessionId: {0}", sessionId);

            WinBaseFsm winBaseFsm = RetrieveWinFsm(sessionId);
            if (winBaseFsm == null)
            {
                functionTrace.Log(FunctionTraceLevel.Alert, "(!) Critical error: FSM does not exist for specified SessionId: {0}", sessionId);
            }
            else
            {
                FsmEvent fsmEvent = new FsmEvent(EventIds.Unlock);
                winBaseFsm.PostQueuedEvent(fsmEvent);
            }

            functionTrace.Exit();
        }

        /// <summary>
        /// Process brokered remote session connected WMI event and send summary tickets to FSM waiting on TicketWaitHandle
        /// Note: The brokered remote session FSM should be created by the Remote Session connect call.
        /// </summary>
        /// <param name="ticket1">Summary ticket for first part</param>
        /// <param name="ticket2">Summary ticket for second part</param>
        public void ProcessBrokeredRemoteSessionTicket(int sessionId, string ticket1, string ticket2)
        {
            // Creates the FSM on demand, so a ticket that arrives before the remote connect
            // notification still finds an FSM to receive it. Both tickets are passed on unchanged
            // inside one event, and the call does not wait for processing.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            functionTrace.Log(FunctionTraceLevel.Information, "sessionId: {0}", sessionId);

            WinBaseFsm winBaseFsm = RetrieveCreateWinFsm(sessionId);
            if (winBaseFsm != null)
            {
                FsmEventBrokeredRemoteSessionTicket fsmEventBrokeredRemoteSessionTicket = new FsmEventBrokeredRemoteSessionTicket(ticket1, ticket2);
                winBaseFsm.PostQueuedEvent(fsmEventBrokeredRemoteSessionTicket);
            }
            else
            {
                functionTrace.Log(FunctionTraceLevel.Alert, "(!) Critical error: FSM does not exist for specified SessionId: {0}", sessionId);
            }

            functionTrace.Exit();
        }

        /// <summary>
        /// Process authentication agent registration notification
        /// </summary>
        /// <param name="sessionId">Windows terminal services session ID</param>
        public void ProcessAuthenticatorRegistered(int sessionId)
        {
            // Authenticator and smart card authenticator registrations create the FSM on demand.
            // User agent registration only looks it up.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Override, "SessionId: {0}", sessionId);

            WinBaseFsm winBaseFsm = RetrieveCreateWinFsm(sessionId);
            if (winBaseFsm != null)
            {
                FsmEvent fsmEvent = new FsmEvent(EventIds.AuthenticatorRegistered);
                winBaseFsm.PostQueuedEvent(fsmEvent);
            }
            else
            {
                functionTrace.Log(FunctionTraceLevel.Alert, "(!) Critical error: FSM does not exist for specified SessionId: {0}", sessionId);
            }

            functionTrace.Exit();
        }

        /// <summary>
        /// Process smart card authentication agent registration notification
        /// </summary>
        /// <param name="sessionId">Windows terminal services session ID</param>
        public void ProcessSCardAuthenticatorRegistered(int sessionId)
        {
            // Follows the same create-on-demand path as ProcessAuthenticatorRegistered, but posts
            // SCardAuthenticatorRegistered.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Override, "SessionId: {0}", sessionId);

            WinBaseFsm winBaseFsm = RetrieveCreateWinFsm(sessionId);
            if (winBaseFsm != null)
            {
                FsmEvent fsmEvent = new FsmEvent(EventIds.SCardAuthenticatorRegistered);
                winBaseFsm.PostQueuedEvent(fsmEvent);
            }
            else
            {
                functionTrace.Log(FunctionTraceLevel.Alert, "(!) Critical error: FSM does not exist for specified SessionId: {0}", sessionId);
            }

            functionTrace.Exit();
        }

        /// <summary>
        /// Process user session agent registration notification
        /// </summary>
        /// <param name="sessionId">Windows terminal services session ID</param>
        public void ProcessUserAgentRegistered(int sessionId)
        {
            // Lookup only: a user agent registering for a session with no FSM is logged as an
            // alert, and the registration is dropped.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Override, "SessionId: {0}", sessionId);

            WinBaseFsm winBaseFsm = RetrieveWinFsm(sessionId);
            if (winBaseFsm != null)
            {
                FsmEvent fsmEvent = new FsmEvent(EventIds.UserAgentRegistered);
                winBaseFsm.PostQueuedEvent(fsmEvent);
            }
            else
            {
                functionTrace.Log(FunctionTraceLevel.Alert, "(!) Critical error: FSM does not exist for specified SessionId: {0}", sessionId);
            }

            functionTrace.Exit();
        }

        public void OnFusChoiceDialogHookNotification(FusChoiceDialogNotificationType notificationType, int sessionId)
        {
            // Only Accept and Timeout produce an event; any other notification type is logged and
            // ignored. The caller blocks with no timeout until the FSM processes the event, and
            // exceptions are traced and rethrown.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Override, "NotificationType: {0} SessionId: {1}", notificationType, sessionId);

            try
            {
                WinBaseFsm winBaseFsm = RetrieveWinFsm(sessionId);
                if (winBaseFsm == null)
                {
                    functionTrace.Log(FunctionTraceLevel.Alert, "(!) Critical error: FSM does not exist for specified SessionId: {0}", sessionId);
                }
                else if ((notificationType == FusChoiceDialogNotificationType.Accept) || (notificationType == FusChoiceDialogNotificationType.Timeout))
                {
                    string stateName = winBaseFsm.CurrentStateName;
                    FsmWaitableEvent fsmEvent;
                    // The event depends on where the FSM is now. A state name starting with
                    // RemoteConsole gets the switch-to-remote-session event, and any other state
                    // gets the switch-to-remote-console event. The notification type travels
                    // inside either event.
                    if (stateName.StartsWith("RemoteConsole"))
                    {
                        fsmEvent = new FsmEventSwitchToRemoteSessionFusAccept(notificationType);                        
                    }
                    else
                    {
                        fsmEvent = new FsmEventSwitchToRemoteConsoleFusAccept(notificationType);                          
                    }                    
                    winBaseFsm.PostQueuedEvent(fsmEvent);
                    fsmEvent.ProcessIndicator.WaitOne(-1);
                }
                else
                {
                    functionTrace.Log("NotificationType: {0} is not Accept or Timeout => do nothing (FUS refused)", notificationType);
                }
            }
            catch (Exception e)
            {
                functionTrace.Except(e);
                throw; // re-throw
            }

            functionTrace.Exit();
        }

        public void OnWinlogonHookNotification(WinlogonNotificationType notificationType, int sessionId, string userSid)
        {
            // PreLogon, PreLogoff and both shutdown types each block until their FSM processes the
            // event, so the hook caller waits on the FSM. Unknown types are logged and ignored,
            // and exceptions are rethrown.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Override, "NotificationType: {0} SessionId: {1} UserSid: {2}", notificationType, sessionId, userSid);

            try
            {
                switch (notificationType)
                {
                    case WinlogonNotificationType.PreLogon:
                        NotifySessionPreLogon(sessionId, userSid);
                        break;

                    case WinlogonNotificationType.PreLogoff:
                        NotifySessionPreLogoff(sessionId);
                        break;

                    case WinlogonNotificationType.ShutdownReboot:
                        NotifyShutdownReboot(sessionId);
                        break;

                    case WinlogonNotificationType.ShutdownPowerOff:
                        NotifyShutdownPowerOff(sessionId);
                        break;

                    default:
                        functionTrace.Log(FunctionTraceLevel.Alert, "Unexpected WinlogonNotificationType: {0} => ignore", notificationType);
                        break;
                }
            }
            catch (Exception e)
            {
                functionTrace.Except(e);
                throw; // re-throw
            }

            functionTrace.Exit();
        }

        private void NotifySessionPreLogon(int sessionId, string userSid)
        {
            // The session id is saved for NotifySessionLogon's retry only when an FSM exists.
            // Otherwise the saved id is cleared to -1, so a later logon retry does not reuse the
            // id of an earlier session.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Override, "SessionId: {0} UserSid: {1}", sessionId, userSid);

            // Interactive Service Detection issue: setting prelogon with invalid sessionId in most cases described.  These invalid ID's are filtered, 
            // however there are cases even beyond the ones fixed now.  This member is passed to Logon event instead of session ID sent by HOOKSESSENG to ensure one retry can be done with a valid session ID.
            WinBaseFsm prelogonFsm = RetrieveWinFsm(sessionId);
            if (prelogonFsm == null)
            {
                functionTrace.Log(FunctionTraceLevel.Alert, "(!) Critical error: FSM does not exist for specified SessionId: {0}", sessionId);
                _lastPreLogonSessionId = -1;
            }
            else
            {
                _lastPreLogonSessionId = sessionId;

                FsmEventPreLogon fsmEvent = new FsmEventPreLogon(userSid);
                prelogonFsm.PostQueuedEvent(fsmEvent);

                // Waits with no timeout, so the hook returns only after the FSM has handled the
                // user SID.
                fsmEvent.ProcessIndicator.WaitOne(-1);
            }

            functionTrace.Exit();
        }

        private void NotifySessionPreLogoff(int sessionId)
        {
            // Lookup only. It waits with no timeout for PreLogoff to be processed; when the FSM is
            // missing nothing is posted and the call returns at once.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Override, "SessionId: {0}", sessionId);

            WinBaseFsm winBaseFsm = RetrieveWinFsm(sessionId);
            if (winBaseFsm == null)
            {
                functionTrace.Log(FunctionTraceLevel.Alert, "(!) Critical error (unless shutdown in progress): FSM does not exist for specified SessionId: {0}", sessionId);
            }
            else
            {
                FsmWaitableEvent fsmEventPreLogoff = new FsmWaitableEvent(EventIds.PreLogoff);
                winBaseFsm.PostQueuedEvent(fsmEventPreLogoff);

                fsmEventPreLogoff.ProcessIndicator.WaitOne(-1);
            }

            functionTrace.Exit();
        }

        private void NotifyShutdownReboot(int sessionId)
        {
            // Three steps run in order: the FSM is looked up, the shared IcaSession (if one
            // exists) is marked with termination reason RESTART, and then a reboot shutdown event
            // is posted and waited for. The IcaSession step runs even when no FSM exists.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Override, "SessionId: {0}", sessionId);

            WinBaseFsm winBaseFsm = RetrieveWinFsm(sessionId);
            if (winBaseFsm == null)
            {
                functionTrace.Log(FunctionTraceLevel.Alert, "(!) Critical error: FSM does not exist for specified SessionId: {0}", sessionId);
            }

            //by the time windows comes to call logoff credential inject functions, 
            //the IcaSession object might be completely destroyed and thus the ownership of the credential is 
            //lost. we need a way to let the process know about the shutdown in advance. 
            using (LockedItem<IcaSession> lockedIcaSession = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
            {
                // The locked item is disposed at the end of the using block, before the FSM event
                // is posted below.
                if (lockedIcaSession != null && lockedIcaSession.Item != null)
                {
                    lockedIcaSession.Item.SetTerminationReason(EXTENDED_TERMINATE_REASONS.RESTART);
                }
                else
                {
                    functionTrace.Log(FunctionTraceLevel.Information, "Unable to retrieve IcaSession object (expected) => unable to take ownership of credentials");
                }
            }

            if (winBaseFsm != null)
            {
                // true marks a reboot; NotifyShutdownPowerOff passes false.
                FsmEventShutdown fsmEvent = new FsmEventShutdown(true);
                winBaseFsm.PostQueuedEvent(fsmEvent);

                fsmEvent.ProcessIndicator.WaitOne(-1);
            }

            functionTrace.Exit();
        }

        private void NotifyShutdownPowerOff(int sessionId)
        {
            // Follows the same sequence as NotifyShutdownReboot. The only differences are the
            // termination reason SHUTDOWN and the false flag on FsmEventShutdown.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Override, "SessionId: {0}", sessionId);

            WinBaseFsm winBaseFsm = RetrieveWinFsm(sessionId);
            if (winBaseFsm == null)
            {
                functionTrace.Log(FunctionTraceLevel.Alert, "(!) Critical error: FSM does not exist for specified SessionId: {0}", sessionId);
            }

            //by the time windows comes to call logoff credential inject functions, 
            //the IcaSession object might be completely destroyed and thus the ownership of the credential is 
            //lost. we need a way to let the process know about the shutdown in advance. 
            using (LockedItem<IcaSession> lockedIcaSession = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
            {
                if (lockedIcaSession != null && lockedIcaSession.Item != null)
                {
                    lockedIcaSession.Item.SetTerminationReason(EXTENDED_TERMINATE_REASONS.SHUTDOWN);
                }
                else
                {
                    functionTrace.Log(FunctionTraceLevel.Information, "Unable to retrieve IcaSession object (expected) => unable to take ownership of credentials");
                }
            }
            
            if (winBaseFsm != null)
            {
                FsmEventShutdown fsmEvent = new FsmEventShutdown(false);
                winBaseFsm.PostQueuedEvent(fsmEvent);

                fsmEvent.ProcessIndicator.WaitOne(-1);
            }

            functionTrace.Exit();
        }

        /// <summary>
        /// Process RPCA Takeover response - currently only used for RemotePC Access where FUS is fixed to true.
        /// </summary>
        /// <param name="responseType">Takeover control response type</param>
        /// <param name="sessionId">Windows terminal services session ID</param>
        public void OnRpcaTakeoverControl(RpcaResponseType responseType, int sessionId)
        {
            // Forwards exactly five response values, Deny, Success, SuccessPreempted, GrantSuccess
            // and GrantFailure, to the session's FSM. Any other value is logged and dropped, and
            // exceptions are traced and rethrown.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Override, "ResponseType: {0} SessionId: {1}", responseType, sessionId);

            try
            {
                switch (responseType)
                {
                    case RpcaResponseType.Deny:
                    case RpcaResponseType.Success:
                    case RpcaResponseType.SuccessPreempted:
                    case RpcaResponseType.GrantSuccess:
                    case RpcaResponseType.GrantFailure:
                        NotifyRemotePCTakeover(sessionId, responseType);
                        break;

                    default:
                        functionTrace.Log(FunctionTraceLevel.Alert, "Unexpected RemotePC Control response: {0} => ignore", responseType);
                        break;
                }
            }
            catch (Exception e)
            {
                functionTrace.Except(e);
                throw; // re-throw
            }

            functionTrace.Exit();
        }
                
        private void NotifyRemotePCTakeover(int sessionId, RpcaResponseType notificationType)
        {
            // Lookup only, with no waiting: the response type travels inside the event, and the
            // caller returns as soon as the event is queued.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Override, "SessionId: {0} Response: {1}", sessionId, notificationType);

            WinBaseFsm winBaseFsm = RetrieveWinFsm(sessionId);
            if (winBaseFsm == null)
            {
                functionTrace.Log(FunctionTraceLevel.Alert, "(!) Critical error: FSM does not exist for specified SessionId: {0}", sessionId);
            }
            else
            {
                FsmEvent fsmEvent = new FsmEventRemotePCTakeoverControl(notificationType);                          
                winBaseFsm.PostQueuedEvent(fsmEvent);
            }

            functionTrace.Exit();
        }

        public void NotifyAllPowerSuspend()
        {
            // Posts a suspend event to each FSM in turn, using a copy of the map, and waits for
            // each before posting to the next. Total time is therefore the sum of every FSM's
            // handling, and FSMs created during the loop are not notified.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            Dictionary<int, WinBaseFsm> sessionId2FsmsShallowCopy = MakeSessionId2FsmsShallowCopy();

            foreach (KeyValuePair<int, WinBaseFsm> pair in sessionId2FsmsShallowCopy)
            {
                WinBaseFsm winBaseFsm = pair.Value;
                FsmEventPowerSuspend fsmEvent = new FsmEventPowerSuspend();
                winBaseFsm.PostQueuedEvent(fsmEvent);
                fsmEvent.ProcessIndicator.WaitOne(-1);
            }

            functionTrace.Exit();
        }

        public void NotifyAllPowerResume()
        {
            // Uses the same sequential, fully waited pattern as NotifyAllPowerSuspend, with a
            // resume event.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            Dictionary<int, WinBaseFsm> sessionId2FsmsShallowCopy = MakeSessionId2FsmsShallowCopy();

            foreach (KeyValuePair<int, WinBaseFsm> pair in sessionId2FsmsShallowCopy)
            {
                WinBaseFsm winBaseFsm = pair.Value;
                FsmEventPowerResume fsmEvent = new FsmEventPowerResume();
                winBaseFsm.PostQueuedEvent(fsmEvent);
                fsmEvent.ProcessIndicator.WaitOne(-1);
            }

            functionTrace.Exit();
        }

        /// <summary>
        /// Find the "first" console disconnected but not logged off session FSM for specified user.
        /// </summary>
        /// <param name="userSid">User SID specifying session</param>
        /// <param name="consoleDisconnectedSessionFsm">Console disconnected session FSM for specified user</param>
        /// <returns>True if found</returns>
        public bool LookupConsoleDisconnectedSessionFsmForUser(string userSid, out WinBaseFsm consoleDisconnectedSessionFsm)
        {
            // Works in two stages. Under the lock, the first FSM in dictionary enumeration order
            // whose state name starts with ConsoleDisconnected is picked, whatever its user. After
            // the lock, only that FSM's UserSid is compared using ordinal string equality. If that
            // first match belongs to another user, the result is false and the out value null,
            // even if a later disconnected FSM would have matched.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Override, "UserSid: {0}", userSid);

            consoleDisconnectedSessionFsm = null;
            lock (_sessionId2FsmsLock)
            {
                foreach (KeyValuePair<int, WinBaseFsm> pair in _sessionId2Fsms)
                {
                    WinBaseFsm winBaseFsm = pair.Value;
                    string stateName = winBaseFsm.CurrentStateName;
                    if (stateName.StartsWith("ConsoleDisconnected"))
                    {
                        functionTrace.Log("Found FSM for console disconnected session with SessionId: {0}", winBaseFsm.SessionId);
                        consoleDisconnectedSessionFsm = winBaseFsm;
                        break;
                    }
                }
            }
            bool found = false;
            if (consoleDisconnectedSessionFsm != null)
            {
                if (consoleDisconnectedSessionFsm.UserSid == userSid)
                {
                    functionTrace.Log("Found FSM for console disconnected session specified user with SessionId: {0} UserSid: {1}", consoleDisconnectedSessionFsm.SessionId, consoleDisconnectedSessionFsm.UserSid);
                    found = true;
                }
                else
                {
                    functionTrace.Log("Found FSM for remote session user is different (or no user logged on) with SessionId: {0} UserSid: {1}", consoleDisconnectedSessionFsm.SessionId, consoleDisconnectedSessionFsm.UserSid);
                    consoleDisconnectedSessionFsm = null;
                }
            }

            functionTrace.Exit();

            return found;
        }
        
        /// <summary>
        /// Find the "first" remote disconnected/locked/logged-on session FSM that has specified user.
        /// </summary>
        /// <param name="userSid">User SID specifying session</param>
        /// <param name="remoteSessionFsm">Remote session FSM for specified user</param>
        /// <returns>True if found</returns>
        public bool LookupRemoteSessionFsmForUser(string userSid, out WinBaseFsm remoteSessionFsm)
        {
            // Uses the same two-stage pattern as the console lookup. The candidate is the first
            // FSM whose state name starts with RemoteSessionDisconnected, RemoteSessionLocked or
            // RemoteSessionLoggedOn, and only that candidate's user is compared.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Override, "UserSid: {0}", userSid);

            remoteSessionFsm = null;
            lock (_sessionId2FsmsLock)
            {
                foreach (KeyValuePair<int, WinBaseFsm> pair in _sessionId2Fsms)
                {
                    WinBaseFsm winBaseFsm = pair.Value;
                    string stateName = winBaseFsm.CurrentStateName;
                    if (stateName.StartsWith("RemoteSessionDisconnected") || stateName.StartsWith("RemoteSessionLocked") || stateName.StartsWith("RemoteSessionLoggedOn"))
                    {
                        functionTrace.Log("Found FSM for remote session with SessionId: {0}", winBaseFsm.SessionId);
                        remoteSessionFsm = winBaseFsm;
                        break;
                    }
                }
            }
            bool found = false;
            if (remoteSessionFsm != null)
            {
                if (remoteSessionFsm.UserSid == userSid)
                {
                    functionTrace.Log("Found FSM for remote session specified user with SessionId: {0} UserSid: {1}", remoteSessionFsm.SessionId, remoteSessionFsm.UserSid);
                    found = true;
                }
                else
                {
                    functionTrace.Log("Found FSM for remote session user is different (or no user logged on) with SessionId: {0} UserSid: {1}", remoteSessionFsm.SessionId, remoteSessionFsm.UserSid);
                    remoteSessionFsm = null;
                }
            }

            functionTrace.Exit();

            return found;
        }

        /// <summary>
        /// Find the "first" remote locked/logged-on session FSM that does NOT have specified user.
        /// </summary>
        /// <param name="userSid">User SID specifying session</param>
        /// <param name="remoteSessionFsm">Remote session FSM for specified user</param>
        /// <returns>True if found</returns>
        public bool LookupLoggedOnRemoteSessionFsmForAnotherUser(string userSid, out WinBaseFsm remoteSessionFsm)
        {
            // Here the user test is part of the scan: it keeps going past FSMs belonging to the
            // given user and returns the first one with a RemoteSessionLoggedOn-prefixed state and
            // a different UserSid. Because this is a prefix test, longer state names that begin
            // with RemoteSessionLoggedOn also qualify.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Override, "UserSid: {0}", userSid);

            remoteSessionFsm = null;
            bool found = false;
            lock (_sessionId2FsmsLock)
            {
                foreach (KeyValuePair<int, WinBaseFsm> pair in _sessionId2Fsms)
                {
                    WinBaseFsm winBaseFsm = pair.Value;
                    string stateName = winBaseFsm.CurrentStateName;
                    if (stateName.StartsWith("RemoteSessionLoggedOn") && winBaseFsm.UserSid != userSid)
                    {
                        remoteSessionFsm = winBaseFsm;
                        found = true;
                        functionTrace.Log("Found FSM for remote session (user different from specified user) with SessionId: {0} UserSid: {1}", remoteSessionFsm.SessionId, remoteSessionFsm.UserSid);
                        break;
                    }
                }
            }
            functionTrace.Exit();

            return found;
        }

        /// <summary>
        /// Find a remote disconnected/locked/logged-on session FSM that does NOT have specified user.
        /// </summary>
        /// <param name="userSid">User SID specifying session</param>
        /// <param name="remoteSessionFsm">Remote session FSM for specified user</param>
        /// <returns>True if found</returns>
        public bool LookupRemoteSessionFsmForAnotherUser(string userSid, out WinBaseFsm remoteSessionFsm)
        {
            // Keeps the user test inside the loop like the previous method, but also accepts the
            // disconnected and locked prefixes. It returns the first FSM that is in one of the
            // three remote states and belongs to a different user.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Override, "UserSid: {0}", userSid);

            remoteSessionFsm = null;
            bool found = false;
            lock (_sessionId2FsmsLock)
            {
                foreach (KeyValuePair<int, WinBaseFsm> pair in _sessionId2Fsms)
                {
                    WinBaseFsm winBaseFsm = pair.Value;
                    string stateName = winBaseFsm.CurrentStateName;
                    if (stateName.StartsWith("RemoteSessionDisconnected") || stateName.StartsWith("RemoteSessionLocked") || stateName.StartsWith("RemoteSessionLoggedOn"))
                    {
                        if (winBaseFsm.UserSid != userSid)
                        {
                            remoteSessionFsm = winBaseFsm;
                            found = true;
                            functionTrace.Log("Found FSM for remote session (user different from specified user) with SessionId: {0} UserSid: {1}", remoteSessionFsm.SessionId, remoteSessionFsm.UserSid);
                            break;
                        }
                    }
                }
            }
            functionTrace.Exit();

            return found;
        }

        /// <summary>
        /// Find the "first" remote locked/logged-on session FSM with any user.
        /// </summary>
        /// <param name="remoteSessionFsm">Remote session FSM for specified user</param>
        /// <returns>True if found</returns>
        public bool LookupRemoteSessionFsm(out WinBaseFsm remoteSessionFsm)
        {
            // Matches any user, but only the locked and logged-on remote state prefixes; an FSM in
            // a RemoteSessionDisconnected state is never returned.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Override);

            bool found = false;
            remoteSessionFsm = null;
            lock (_sessionId2FsmsLock)
            {
                foreach (KeyValuePair<int, WinBaseFsm> pair in _sessionId2Fsms)
                {
                    WinBaseFsm winBaseFsm = pair.Value;
                    string stateName = winBaseFsm.CurrentStateName;
                    if (stateName.StartsWith("RemoteSessionLocked") || stateName.StartsWith("RemoteSessionLoggedOn"))
                    {
                        functionTrace.Log("Found FSM for remote session with SessionId: {0}", winBaseFsm.SessionId);
                        remoteSessionFsm = winBaseFsm;
                        found = true;
                        break;
                    }
                }
            }
            functionTrace.Exit();

            return found;            
        }

        /// <summary>
        /// Find the "first" remote console locked/logged-on session FSM with any user.
        /// </summary>
        /// <param name="remoteConsoleFsm">Remote console FSM for specified user</param>
        /// <returns>True if found</returns>
        public bool LookupRemoteConsoleFsm(out WinBaseFsm remoteConsoleFsm)
        {
            // Returns the first FSM whose state name starts with RemoteConsole, whatever its user.
            // The found flag and the out value are set together.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            bool found = false;
            remoteConsoleFsm = null;
            lock (_sessionId2FsmsLock)
            {
                foreach (KeyValuePair<int, WinBaseFsm> pair in _sessionId2Fsms)
                {
                    WinBaseFsm winBaseFsm = pair.Value;
                    string stateName = winBaseFsm.CurrentStateName;
                    if (stateName.StartsWith("RemoteConsole"))
                    {
                        functionTrace.Log("Found FSM for remote console with SessionId: {0} UserSid: {1}", winBaseFsm.SessionId, winBaseFsm.UserSid);
                        remoteConsoleFsm = winBaseFsm;
                        found = true;
                        break;
                    }
                }
            }
            functionTrace.Exit();

            return found;
        }        

        /// <summary>
        /// Retrieve unique identifier array for all FSMs.
        /// </summary>
        /// <returns>Array of unique identifiers for FSMs</returns>
        public Guid[] RetrieveFsmSessionKeys()
        {
            // The array is sized from Count and filled within the same hold of the lock, so its
            // length equals the number of FSMs at that moment. An empty map yields an empty array,
            // never null.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            Guid[] sessionKeys;
            lock (_sessionId2FsmsLock)
            {
                sessionKeys = new Guid[_sessionId2Fsms.Count];
                int index = 0;
                foreach (KeyValuePair<int, WinBaseFsm> pair in _sessionId2Fsms)
                {
                    WinBaseFsm winBaseFsm = pair.Value;
                    sessionKeys[index++] = winBaseFsm.SessionKey;
                }
                functionTrace.Exit();
            }

            return sessionKeys;
        }

        /// <summary>
        /// Retrieve unique identifier array for all active FSMs.
        /// </summary>
        /// <returns>Array of unique identifiers for active FSMs</returns>
        public Guid[] RetrieveFsmActiveSessionKeys()
        {
            // Filters by state index rather than by name. Twelve enumerated states count as
            // active: nine console states and three remote session states, and every other index
            // is logged and skipped. Example: a disconnected console session is reported, but a
            // remote session is reported only in RemoteSessionLoggedOn,
            // RemoteSessionLoggedOnPendingDisconnect or RemoteSessionLoggedOnAndLocked.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            List<Guid> sessionKeys;
            lock (_sessionId2FsmsLock)
            {
                sessionKeys = new List<Guid>(_sessionId2Fsms.Count);
                foreach (KeyValuePair<int, WinBaseFsm> pair in _sessionId2Fsms)
                {
                    WinBaseFsm winBaseFsm = pair.Value;
                    int currentStateEnumIndex = winBaseFsm.CurrentStateEnumIndex;
                    switch (currentStateEnumIndex)
                    {
                        case (int)WinBaseFsm.EnumeratedWinStates.ConsoleLoggedOn:
                        case (int)WinBaseFsm.EnumeratedWinStates.ConsoleLoggedOnSasRequestActive:
                        case (int)WinBaseFsm.EnumeratedWinStates.ConsoleLoggedOnAndLocked:
                        case (int)WinBaseFsm.EnumeratedWinStates.ConsoleLoggedOnAndLockedSasRequestActive:
                        case (int)WinBaseFsm.EnumeratedWinStates.ConsoleDisconnected:
                        case (int)WinBaseFsm.EnumeratedWinStates.ConsoleDisconnectedLogoffThresholdActive:
                        case (int)WinBaseFsm.EnumeratedWinStates.ConsoleDisconnectProcessingTakeover:
                        case (int)WinBaseFsm.EnumeratedWinStates.ConsolePasswordChange3rdPartyProcessRunning:
                        case (int)WinBaseFsm.EnumeratedWinStates.ConsolePasswordChange3rdPartyProcessRunningDisconnected:
                        case (int)WinBaseFsm.EnumeratedWinStates.RemoteSessionLoggedOn:
                        case (int)WinBaseFsm.EnumeratedWinStates.RemoteSessionLoggedOnPendingDisconnect:
                        case (int)WinBaseFsm.EnumeratedWinStates.RemoteSessionLoggedOnAndLocked:
                            functionTrace.Log(FunctionTraceLevel.Override, "Found Fsm: {0} curr: {1}  => reporting sessionKey: {2}", winBaseFsm.Name, winBaseFsm.CurrentStateName, winBaseFsm.SessionKey);
                            sessionKeys.Add(winBaseFsm.SessionKey);
                            break;

                        default:
                            functionTrace.Log(FunctionTraceLevel.Override, "Found Fsm: {0} curr: {1} => discarding sessionKey: {2}", winBaseFsm.Name, winBaseFsm.CurrentStateName, winBaseFsm.SessionKey);
                            break;
                    }
                }
                functionTrace.Exit();
            }

            return sessionKeys.ToArray();
        }
        
        //
        // Look up WinFSM/IcaSession pairs (typically, test methods specific to one system)
        //

        /// <summary>
        /// Retrieve WinFsm for specified session key.  Returns null if not found.
        /// </summary>
        /// <param name="sessionKey">Unique identifier for session.</param>
        /// <returns>WinFsm if found or null if not found</returns>
        public WinBaseFsm RetrieveWinFsm(Guid sessionKey)
        {
            // Linear search by SessionKey under the lock. The first FSM in enumeration order with
            // an equal key is returned, or null when none matches.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            functionTrace.Log("SessionKey: {0}", sessionKey);

            WinBaseFsm retFsm = null;
            lock (_sessionId2FsmsLock)
            {
                foreach (KeyValuePair<int, WinBaseFsm> pair in _sessionId2Fsms)
                {
                    WinBaseFsm winBaseFsm = pair.Value;
                    if (winBaseFsm.SessionKey == sessionKey)
                    {
                        retFsm = winBaseFsm;
                        break;
                    }
                }
            }
            if (retFsm != null)
            {
                functionTrace.Log("Found FSM for sessionKey: {0} FSM: {1}", sessionKey, retFsm);
            }
            else
            {
                functionTrace.Log("Failed to find FSM for sessionKey: {0}", sessionKey);
            }

            functionTrace.Exit();

            return retFsm;
        }

        /// <summary>
        /// Retrieve WinFsm for specified remote session key.  Returns null if not found.
        /// </summary>
        /// <param name="sessionKey">Unique identifier for session.</param>
        /// <returns>Remote session WinFsm if found or null if not found</returns>
        public WinBaseFsm RetrieveRemoteSessionWinFsm(Guid sessionKey)
        {
            // Uses the same key search, but the FSM must also be in a state whose name starts with
            // RemoteSession at lookup time. A matching key in any other state gives null.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            functionTrace.Log("SessionKey: {0}", sessionKey);

            WinBaseFsm retFsm = null;
            lock (_sessionId2FsmsLock)
            {
                foreach (KeyValuePair<int, WinBaseFsm> pair in _sessionId2Fsms)
                {
                    WinBaseFsm winBaseFsm = pair.Value;
                    if (winBaseFsm.SessionKey == sessionKey && winBaseFsm.CurrentStateName.StartsWith("RemoteSession"))
                    {
                        retFsm = winBaseFsm;
                        break;
                    }
                }
            }
            if (retFsm != null)
            {
                functionTrace.Log("Found RemoteSession session FSM for sessionKey: {0} FSM: {1}", sessionKey, retFsm);
            }
            else
            {
                functionTrace.Log("Failed to find RemoteSession session FSM for sessionKey: {0}", sessionKey);
            }

            functionTrace.Exit();

            return retFsm;
        }

        /// <summary>
        /// Retrieve WinFsm for current (at method execution time) console session.  Returns null if not found.
        /// </summary>
        /// <returns>WinBaseFsm if found or null if not found</returns>
        public WinBaseFsm RetrieveConsoleWinFsm()
        {
            // Matches on the id WTS reports as the active console at call time, not on protocol
            // type. FSMs exist only for ids above zero, so a -1 or 0 answer from WTS always yields
            // null.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            int wtsActiveConsoleSessionId = Wtsapi32.WTSGetActiveConsoleSessionId();
            functionTrace.Log("Console sessionId: {0}", wtsActiveConsoleSessionId);

            WinBaseFsm retFsm = null;
            lock (_sessionId2FsmsLock)
            {
                foreach (KeyValuePair<int, WinBaseFsm> pair in _sessionId2Fsms)
                {
                    WinBaseFsm winBaseFsm = pair.Value;
                    if (winBaseFsm.SessionId == wtsActiveConsoleSessionId)
                    {
                        retFsm = winBaseFsm;
                        break;
                    }
                }
            }
            if (retFsm != null)
            {
                functionTrace.Log("Found FSM for console sessionId: {0} FSM: {1}", wtsActiveConsoleSessionId, retFsm);
            }
            else
            {
                functionTrace.Log("Failed to find FSM for console sessionId: {0}", wtsActiveConsoleSessionId);
            }

            functionTrace.Exit();

            return retFsm;
        }

        /// <summary>
        /// Notify state machine FSM for console session of SAS.
        /// </summary>
        public void NotifyAllConsoleSAS()
        {
            // Called from the SAS monitor thread. It posts CtrlAltDel to every FSM in the map,
            // console or not, while holding the lock, and does not wait for processing, so the SAS
            // thread quickly goes back to waiting.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            lock (_sessionId2FsmsLock)
            {
                foreach (KeyValuePair<int, WinBaseFsm> pair in _sessionId2Fsms)
                {
                    FsmEvent fsmEvent = new FsmEvent(EventIds.CtrlAltDel);
                    WinBaseFsm winBaseFsm = pair.Value;
                    winBaseFsm.PostQueuedEvent(fsmEvent);
                }
            }

            functionTrace.Exit();
        }

        /// <summary>
        /// Notify state machine FSM for all remote sessions that remote console session is disconnecting due to ICA connection lost
        /// </summary>
        private void ProcessRemoteConsoleDisconnect(BrokenCnxnArgs arg)
        {
            // Handler for StackManager's IcaDisconnect, subscribed in the constructor; it only
            // forwards the broken-connection reason.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            NotifyAllRemoteConsoleDisconnect(arg.Reason);

            functionTrace.Exit();
        }

        /// <summary>
        /// Notify state machine FSM for console sessions of remote console broken or disconnected ICA connection.
        /// </summary>
        /// <param name="reason">Broken connection (i.e. remote disconnect) reason</param>
        private void NotifyAllRemoteConsoleDisconnect(BROKENCLASS reason)
        {
            // Each FSM receives its own event instance carrying the same reason. The events are
            // posted under the lock, with no wait.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Override, "Reason: {0}", reason);

            lock (_sessionId2FsmsLock)
            {
                foreach (KeyValuePair<int, WinBaseFsm> pair in _sessionId2Fsms)
                {
                    FsmEventRemoteConsoleDisconnect fsmEvent = new FsmEventRemoteConsoleDisconnect(reason);
                    WinBaseFsm winBaseFsm = pair.Value;
                    winBaseFsm.PostQueuedEvent(fsmEvent);
                }
            }

            // No waiting on events to complete since more could cause deadlocks in the remote console callback context or FSM hang (generally would not cause freeze with service-level callback when quickly coupled with NotifyAllRemoteConsoleConnect txn due to other injector txn processing delays).

            // Attempt too (never guaranteed to execute due to race with other events that signal valid console session for MTS site) to inform new sess-0 FSM of proper session-1 status
            WinBaseFsm winBaseFsmConsole = RetrieveConsoleWinFsm();
            // The direct agent notification goes out only when the console FSM exists and is
            // showing the cancel-reason modal dialog. Otherwise the queued events are the only
            // notification.
            if (winBaseFsmConsole != null && winBaseFsmConsole.DisplayingCancelReasonModalDialogToUser)
            {
                winBaseFsmConsole.DirectNotifySessionAgentOfDisconnect(SessionType.UserSession);
            }

            functionTrace.Exit();
        }

        /// <summary>
        /// Notify state machine FSM for console sessions of remote console ICA which was previsouly connected, but has now re-connected (re-connected dialog in initial connect state).
        /// Called for protocol connect pseudo-server event. There is one FSM per session, but one of them only is officially running a connection -- the others just join the same connection.
        /// Note: The FSM is typically in Initial(s) state when NotifyRemoteConsoleConnect is called.
        /// Console sessions transition to RemoteConsoleDisconnected state
        /// </summary>
        /// <param name="connectionAlreadyAccepted">Indicates whether the session connection has already been accepted or not at broker time.  FALSE if main thread/BrokerEndPoint picks this up first, TRUE if stack manager/VD Pusher thread picks this up first (default)</param>
        /// <param name="remoteConsoleConnectSuccess">Whether the remote console connect was successful or not</param>        
        /// <param name="sessionCreationFailed">Whether the console session FSM failed to process the remote console connect</param>
        public void NotifyAllRemoteConsoleConnect(ICA.IcaConnection connection, IcaClientStack stack, System.Net.IPAddress remoteIPAddress, bool connectionAlreadyAccepted, out bool remoteConsoleConnectSuccess, out bool sessionCreationFailed)
        {
            // Every FSM receives a RemoteConsoleConnect event one at a time, and the caller waits
            // for each. Only the FSM that was the console FSM when the method began decides the
            // out values. Example: with no console FSM, both outputs stay false; if the console
            // FSM reports a false Result, success is false and sessionCreationFailed becomes true.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            remoteConsoleConnectSuccess = false;
            sessionCreationFailed = false;
            WinBaseFsm winBaseFsm = RetrieveConsoleWinFsm();
            Dictionary<int, WinBaseFsm> sessionId2FsmsShallowCopy = MakeSessionId2FsmsShallowCopy();

            foreach (KeyValuePair<int, WinBaseFsm> pair in sessionId2FsmsShallowCopy)
            {
                FsmEventRemoteConsoleConnect fsmEvent = new FsmEventRemoteConsoleConnect(connection, stack, remoteIPAddress, connectionAlreadyAccepted, false);
                WinBaseFsm fsm = pair.Value;
                fsm.PostQueuedEvent(fsmEvent);
                fsmEvent.ProcessIndicator.WaitOne(-1);
                // Casting both sides to object forces a reference comparison, so whatever equality
                // operators WinBaseFsm defines cannot change which FSM is treated as the console
                // one.
                if ((object)fsm == (object)winBaseFsm)
                {
                    if (fsmEvent.Result)
                    {
                        functionTrace.Log(FunctionTraceLevel.Information, "Succeeded to process RemoteConsoleConnect event with Console session FSM: {0}", fsm);
                        remoteConsoleConnectSuccess = true;
                    }
                    else
                    {
                        functionTrace.Log(FunctionTraceLevel.Alert, "Failed to process RemoteConsoleConnect event with Console session FSM: {0}", fsm);
                        remoteConsoleConnectSuccess = false;
                        sessionCreationFailed = true;
                    }
                }
            }

            functionTrace.Exit();
        }

        /// <summary>
        /// Logoff user
        /// </summary>
        /// <param name="sessionKey"></param>
        /// <returns></returns>
        public bool LogoffUser(Guid sessionKey)
        {
            // Finds the FSM by session key under the lock and queues LogoffUserCmd. A true result
            // means the command was queued, not that the logoff has finished.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            bool success = false;
            lock (_sessionId2FsmsLock)
            {
                foreach (KeyValuePair<int, WinBaseFsm> pair in _sessionId2Fsms)
                {
                    WinBaseFsm winBaseFsm = pair.Value;
                    if (winBaseFsm.SessionKey == sessionKey)
                    {
                        FsmEvent fsmEventLogoffUser = new FsmEvent(EventIds.LogoffUserCmd);
                        winBaseFsm.PostQueuedEvent(fsmEventLogoffUser);
                        success = true;
                        break;
                    }
                }
            }
            if (!success)
            {
                functionTrace.Log(FunctionTraceLevel.Alert, "Failed to find session with SessionKey: {0}", sessionKey);
            }

            functionTrace.Exit();

            return success;
        }

        /// <summary>
        /// Disconnect user
        /// </summary>
        /// <param name="sessionKey"></param>
        /// <returns></returns>
        public bool DisconnectUser(Guid sessionKey)
        {
            // Works the same way as LogoffUser, but queues DisconnectUserCmd. It returns false
            // only when no FSM has the key.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            bool success = false;
            lock (_sessionId2FsmsLock)
            {
                foreach (KeyValuePair<int, WinBaseFsm> pair in _sessionId2Fsms)
                {
                    WinBaseFsm winBaseFsm = pair.Value;
                    if (winBaseFsm.SessionKey == sessionKey)
                    {
                        FsmEvent fsmEventDisconnectUser = new FsmEvent(EventIds.DisconnectUserCmd);
                        winBaseFsm.PostQueuedEvent(fsmEventDisconnectUser);
                        success = true;
                        break;
                    }
                }
            }
            if (!success)
            {
                functionTrace.Log(FunctionTraceLevel.Alert, "Failed to find session with SessionKey: {0}", sessionKey);
            }

            functionTrace.Exit();

            return success;
        }

        /// <summary>
        /// Disconnect console remote user
        /// </summary>
        /// <returns></returns>
        public bool DisconnectRemoteConsoleUser()
        {
            // Acts only on the current console FSM, and only while its state name starts with
            // RemoteConsole. Any other state, or no console FSM at all, returns false without
            // posting.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            bool success = false;
            WinBaseFsm winBaseFsm = RetrieveConsoleWinFsm();
            if (winBaseFsm != null)
            {
                string stateName = winBaseFsm.CurrentStateName;
                if (stateName.StartsWith("RemoteConsole"))
                {
                    FsmEvent fsmEventDisconnectUser = new FsmEvent(EventIds.DisconnectUserCmd);
                    winBaseFsm.PostQueuedEvent(fsmEventDisconnectUser);
                    success = true;
                }
            }
            if (!success)
            {
                functionTrace.Log(FunctionTraceLevel.Alert, "Failed to find RemoteConsole session");
            }

            functionTrace.Exit();

            return success;
        }

        /// <summary>
        /// Logoff console remote user
        /// </summary>
        /// <returns></returns>
        public bool LogoffRemoteConsoleUser()
        {
            // Mirrors DisconnectRemoteConsoleUser, but queues LogoffUserCmd instead.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            bool success = false;
            WinBaseFsm winBaseFsm = RetrieveConsoleWinFsm();
            if (winBaseFsm != null)
            {
                string stateName = winBaseFsm.CurrentStateName;
                if (stateName.StartsWith("RemoteConsole"))
                {
                    FsmEvent fsmEventLogoffUser = new FsmEvent(EventIds.LogoffUserCmd);
                    winBaseFsm.PostQueuedEvent(fsmEventLogoffUser);
                    success = true;
                }
            }
            if (!success)
            {
                functionTrace.Log(FunctionTraceLevel.Alert, "Failed to find RemoteConsole session");
            }

            functionTrace.Exit();

            return success;
        }

        /// <summary>
        /// Set console session ready event used to process remote console connect event in FSM.
        /// The method is called when the FSM for a console session is created.
        /// </summary>
        public void SetConsoleSessionReadyEvent()
        {
            // Manual reset: once set, current and later waiters all pass until
            // ResetConsoleSessionReadyEvent runs.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            _consoleSessionReadyEvent.Set();

            functionTrace.Exit();
        }

        /// <summary>
        /// Reset console session ready event used to prevent remote console connect event until FSM is ready for it.
        /// The method is called within DestroyWinFsm method if no FSM for a console session remains available.
        /// </summary>
        public void ResetConsoleSessionReadyEvent()
        {
            // From this point WaitForConsoleSessionReadyEvent blocks again until the next console
            // FSM is created.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            _consoleSessionReadyEvent.Reset();

            functionTrace.Exit();
        }
        
        /// <summary>
        /// Signaled when portica is ready for WTS session events.
        /// </summary>
        public void SetPorticaReadyEvent()
        {
            // Releases OnSessionChange callers that are blocked, and lets later ones through until
            // ResetPorticaReadyEvent is called.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            _porticaReadyEvent.Set();

            functionTrace.Exit();
        }

        /// <summary>
        /// Reset event signaled when portica is ready for WTS session events.
        /// </summary>
        public void ResetPorticaReadyEvent()
        {
            // After a reset, service session notifications block inside OnSessionChange, holding
            // the caller's thread until the next SetPorticaReadyEvent.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            _porticaReadyEvent.Reset();

            functionTrace.Exit();
        }

        /// <summary>
        /// Wait for console session ready event which is signaled.
        /// </summary>
        public void WaitForConsoleSessionReadyEvent()
        {
            // Waits with no timeout. It returns at once if a console FSM has been created and
            // DestroyWinFsm has not since reset the gate.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            functionTrace.Log(FunctionTraceLevel.Information, "Begin to wait for console session to be ready for remote console connection...");
            _consoleSessionReadyEvent.WaitOne(-1);
            functionTrace.Log(FunctionTraceLevel.Information, "...Finished to wait for console session to be ready for remote console connection.");

            functionTrace.Exit();
        }

        /// <summary>
        /// Replaces the reference under _displayManagerLock. Null is accepted and makes
        /// SessionManagerHandler skip the display switch.
        /// </summary>
        public void SetDisplayManager(DisplayManager displayManager)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            lock (_displayManagerLock)
            {
                _displayManager = displayManager;
            }

            functionTrace.Exit();
        }

        /// <summary>
        /// Returns the reference current at call time, and the caller then uses it outside the
        /// lock.
        /// </summary>
        public DisplayManager GetDisplayManager()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            DisplayManager displayManager = null;
            lock (_displayManagerLock)
            {
                displayManager = _displayManager;
            }

            functionTrace.Exit();

            return displayManager;
        }

        /// <summary>
        /// Handler that Shutdown removes from ExitHandlers. When it runs, it switches the display
        /// back to local if a display manager has been set, and otherwise does nothing.
        /// </summary>
        private void SessionManagerHandler(Exception exception)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            DisplayManager displayManager = GetDisplayManager();
            if (displayManager != null)
            {
                functionTrace.Log("Calling SwitchDisplayToLocal");
                displayManager.SwitchDisplayToLocal();
            }

            functionTrace.Exit();
        }

        /// <summary>
        /// Make a copy of WinBaseFsm objects hashtable with lock.
        /// </summary>
        /// <returns>Copy of WinBaseFsm objects hashtable</returns>
        private Dictionary<int, WinBaseFsm> MakeSessionId2FsmsShallowCopy()
        {
            // Only the dictionary is new: the keys and FSM objects are the same ones the map
            // holds, so events posted through the copy reach the live FSMs. An FSM removed after
            // the copy was taken can still be visited.
            Dictionary<int, WinBaseFsm> sessionId2FsmsShallowCopy = new Dictionary<int, WinBaseFsm>(_sessionId2Fsms.Count);
            lock (_sessionId2FsmsLock)
            {
                foreach (KeyValuePair<int, WinBaseFsm> pair in _sessionId2Fsms)
                {
                    sessionId2FsmsShallowCopy.Add(pair.Key, pair.Value);
                }
            }

            return sessionId2FsmsShallowCopy;
        }

        /// <summary>
        /// Background thread that turns each signal of the named system-wide SAS event into a
        /// SessionManager.NotifyAllConsoleSAS call until its stop event is set. It is single use:
        /// Start may run once, Stop requires a prior Start and joins the thread, and Dispose should
        /// follow Stop because it closes the handles the thread waits on.
        /// </summary>
        private class SasMonitor : IDisposable
        {
            /// <summary>
            /// These values must match the positions in the handle array built in ThreadProc: SAS
            /// at 0 and stop at 1.
            /// </summary>
            private enum EventIndexes
            {
                SasEventIndex,
                StopEventIndex
            }

            private Thread _thread;
            private SessionManager _sessionManager;
            /// <summary>
            /// An auto-reset named event, opened or created in Start. Each signal releases one wait
            /// and clears itself, so one SAS signal produces one broadcast.
            /// </summary>
            private EventWaitHandle _sasEvent;
            /// <summary>
            /// Manual reset, so once Stop sets it the thread sees it on every later wait.
            /// </summary>
            private ManualResetEvent _stopEvent = new ManualResetEvent(false);
            /// <summary>
            /// Never cleared, so Start cannot succeed a second time, even after Stop.
            /// </summary>
            private bool _alreadyStarted;
            private bool _alreadyDisposed;
            
            public SasMonitor(SessionManager sessionManager)
            {
                _sessionManager = sessionManager;
                _thread = new Thread(ThreadProc);
            }
            
            /// <summary>
            /// The finalizer path only marks the object as disposed and leaves the wait handles to
            /// their own finalization.
            /// </summary>
            ~SasMonitor()
            {
                Dispose(false);
            }
            
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Handles are closed only on the explicit Dispose path. A second call does nothing
            /// because _alreadyDisposed is already true.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!_alreadyDisposed)
                {
                    if (disposing)
                    {
                        _stopEvent.Close();
                        if (_sasEvent != null)
                        {
                            _sasEvent.Close();
                        }
                    }
                    _alreadyDisposed = true;
                }
            }

            public bool AlreadyStarted
            {
                get { return _alreadyStarted; }
            }

            /// <summary>
            /// Throws InvalidOperationException on a second call. A Thread object cannot be started
            /// twice anyway.
            /// </summary>
            public void Start()
            {
                if (AlreadyStarted)
                {
                    throw new InvalidOperationException("AlreadyStarted");
                }
                _alreadyStarted = true;

                _stopEvent.Reset();

                // The Global\ prefix puts the event in the global kernel namespace, so processes
                // in other sessions can signal it. If an event with this name already exists, it
                // is opened instead of created.
                _sasEvent = new EventWaitHandle(false, EventResetMode.AutoReset, @"Global\PicaSASEvent");

                _thread.Start();
            }

            /// <summary>
            /// Join(-1) blocks until the thread leaves its loop, which can be after one more SAS
            /// broadcast if the SAS event was signaled alongside stop.
            /// </summary>
            public void Stop()
            {
                if (!AlreadyStarted)
                {
                    throw new InvalidOperationException("!AlreadyStarted");
                }

                _stopEvent.Set();
                _thread.Join(-1);
            }

            private void ThreadProc()
            {
                FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

                // The order of the handles fixes the indexes that WaitAny returns and that
                // EventIndexes names.
                EventWaitHandle[] eventWaitHandles = new EventWaitHandle[] { _sasEvent, _stopEvent };

                bool done = false;
                while (!done)
                {
                    // WaitAny returns the lowest index among the signaled handles. If SAS and stop
                    // are both set, the SAS broadcast runs first, and the still-set stop event
                    // ends the loop on the next pass.
                    int signaledIndex = EventWaitHandle.WaitAny(eventWaitHandles, -1);
                    switch ((EventIndexes)signaledIndex)
                    {
                        case EventIndexes.SasEventIndex:
                            functionTrace.Log("EventWaitHandle.WaitAny: SAS event signaled => calling SessionManager.NotifyAllConsoleSAS");
                            _sessionManager.NotifyAllConsoleSAS();
                            break;

                        case EventIndexes.StopEventIndex:
                            functionTrace.Log("EventWaitHandle.WaitAny: stop event signaled => exit ThreadProc");
                            done = true;
                            break;

                        default:
                            functionTrace.Log(FunctionTraceLevel.Alert, "EventWaitHandle.WaitAny: unexpected event index: {0}", signaledIndex);
                            // Sleeping one second before waiting again keeps an unexpected result
                            // from spinning the loop.
                            Thread.Sleep(1000);
                            break;
                    }
                }

                functionTrace.Exit();
            }
        }
    }
}
