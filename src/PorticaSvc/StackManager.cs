/*
 * Runs the listeners and the single session of a remoting stack through a finite state machine
 * that processes queued events on its own thread. Each public request builds a waitable event,
 * posts it to the machine's queue and, when asked to wait, blocks on the event's ProcessIndicator
 * before reading its Result, so every transition is serialized on the machine thread whatever
 * thread the caller uses. Listener callbacks accept connections, open client stacks and report
 * them to both the machine and the session manager; timer callbacks report timeouts the same way,
 * by posting events. The machine's entry handler folds its nine internal states into four public
 * states, sets the matching wait handle and informs the print, cache, state and WMI consumers.
 * Startup must come first: it records the machine thread's id, and the methods that destroy
 * listeners or the session refuse to run on any other thread.
 */
using System;
using System.Globalization;
using System.Net;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using Obrotro.ICA;
using Obrotro.Portica.Base;
using Obrotro.Portica.ICA;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;
using Obrotro.Diagnostics.Wmi;

namespace Obrotro.Portica
{
    /// <summary>
    /// Owns the listener list, the shared session slot and the nested Fsm; SafeDisposeObj below
    /// releases the machine and the seven wait handles it creates.
    /// </summary>
    internal class StackManager : SafeDispose
    {

        // Stack states
        public enum StackState
        {
            /// <summary>
            /// Coarse public state; GenericStateEntryHandler maps three Connected variants to
            /// Connected and four Listening variants to Listening, so callers of State cannot tell
            /// the variants apart.
            /// </summary>
            Connected,
            Idle,
            Listening,
            Shutdown,
        }

        /// <summary>
        /// Values 1 to 9 follow StateIdsEnum one for one, because UpdateExtendedState casts the
        /// machine's EnumIndex straight into this type; reordering either enum breaks the mapping,
        /// e.g. Listening_AcrTransientListening must stay 6 in both.
        /// </summary>
        public enum ExtendedStackState
        {
            Connected = 1,
            Connected_AcrPermanentListening = 2,
            Connected_AcrIncomingConnection = 3,
            Listening = 4,
            Listening_IncomingConnection = 5,
            Listening_AcrTransientListening = 6,
            Listening_AcrIncomingConnection = 7,
            Idle = 8,
            Shutdown = 9,
        }

        // Stack listen substate
        public enum ListenSubstate
        {
            /// <summary>
            /// UpdateState forces Undefined for every non-listening state; Normal comes from
            /// Listening and Listening_IncomingConnection, Acr from the two ACR listening states.
            /// </summary>
            Undefined,
            Normal,
            Acr,
        }

        // State events
        public delegate void StackEvent();
        /// <summary>
        /// Raised by ListenTimerCallback on a timer thread right after the timeout event is queued,
        /// so a handler may run before the machine has processed that timeout.
        /// </summary>
        public event StackEvent ListenTimeout;

        // FSM events
        public delegate void DisconnectEvent(BrokenCnxnArgs args);
        /// <summary>
        /// Raised from Session_ConnectionBroke on the session's thread, and directly from the
        /// permanent-listening ACR handler on the machine thread to tear down the old session
        /// before a reconnection.
        /// </summary>
        public event DisconnectEvent IcaDisconnect;

        // Constants
        protected const uint DefaultShutdownTimeout = 2000;
        protected uint ShutdownTimeout = DefaultShutdownTimeout;
        /// <summary>
        /// 60000 ms is sixty seconds; the StartListeners(bool) overload passes this constant as the
        /// listen timeout.
        /// </summary>
        protected const uint DefaultListenWaitTimeout = 60000;
        protected uint ListenWaitTimeout = DefaultListenWaitTimeout;
        /// <summary>
        /// 300000 ms is five minutes.
        /// </summary>
        protected const uint DefaultAcrListenWaitTimeout = 300000;
        protected uint AcrListenWaitTimeout = DefaultAcrListenWaitTimeout;

        // Variables
        protected readonly object _lock = new object();
        /// <summary>
        /// Serializes ProcessAcceptConnection across listener threads, so two connections arriving
        /// together cannot both find an empty session slot and both try to create a session.
        /// </summary>
        protected readonly object _connectionAttemptsLock = new object();
        /// <summary>
        /// Manual reset and created unset; CreateIcaSession resets it before building a session and
        /// sets it in a finally block, and Session_ConnectionBroke waits on it, so a disconnect
        /// raised during Initialize is held until initialization has ended either way.
        /// </summary>
        protected EventWaitHandle _sessionInitEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        /// <summary>
        /// Created signalled and passed to every CreateListener call in this class; nothing here
        /// resets it.
        /// </summary>
        protected EventWaitHandle _icaListenersStartEvent = new EventWaitHandle(true, EventResetMode.ManualReset);
        /// <summary>
        /// Both start at Shutdown, the machine's initial state, so State and ExtendedState agree
        /// with the machine before its first transition.
        /// </summary>
        protected StackState _state = StackState.Shutdown;
        protected ExtendedStackState _extendedState = ExtendedStackState.Shutdown;
        /// <summary>
        /// The four state handles start unset; UpdateStateEvents leaves exactly one of them set
        /// each time State changes, so a thread can WaitOne on a state without polling.
        /// </summary>
        protected ManualResetEvent _stateIsConnected = new ManualResetEvent(false);
        protected ManualResetEvent _stateIsIdle = new ManualResetEvent(false);
        protected ManualResetEvent _stateIsListening = new ManualResetEvent(false);
        protected ManualResetEvent _stateIsShutdown = new ManualResetEvent(false);
        /// <summary>
        /// Consulted in ProcessAcceptConnection (Acr.Enabled) and by the permanent-listening
        /// handler to validate a reconnection cookie.
        /// </summary>
        protected Acr _acr = new Acr();

        /// <summary>
        /// Released and cleared by DestroyIcaListeners together with the listener list.
        /// </summary>
        protected IcaConnection _listenerConnection = null;
        protected IcaListenerStack _listenerStack = null;
        /// <summary>
        /// Null until the first CreateIcaListeners and null again after DestroyIcaListeners; an
        /// empty list is never kept. IcaListeningIpAddress reads element 0, which is the main ICA
        /// listener whenever that one was created, since it is added first.
        /// </summary>
        protected System.Collections.Generic.List<IcaListener> _icaListeners = null;
        protected ListenSubstate _listenSubstate = ListenSubstate.Undefined;
        /// <summary>
        /// Written from any thread by Enable/DisableAutoListen and read on the machine thread by
        /// the Idle entry and leave handlers, so a change takes effect at the next entry into or
        /// exit from Idle.
        /// </summary>
        protected bool _autoListen = false;

        /// <summary>
        /// Created in the constructor but idle until Startup calls Start.
        /// </summary>
        protected Fsm _fsm = null;

        /// <summary>
        /// Allowed driver names, compared case-insensitively and without file extensions: a
        /// configured "wdica" passes, "WDICA.DLL" does not.
        /// </summary>
        protected static readonly string[] _driverNamesWl = { "WDICA", "ICAREDUC", "PDRFRAME", "PDCRYPT1", "PDCRYPT2", "TDICA" };
        /// <summary>
        /// Keyed by the hash of each upper-cased name; CreateConfig checks both the key and the
        /// stored string, so a different name whose hash collides with a whitelisted one is still
        /// rejected. The table is built and queried inside one process, so per-process string hash
        /// randomization does not affect it.
        /// </summary>
        protected System.Collections.Generic.Dictionary<Int32, string> _driverNamesWlHashtable = new System.Collections.Generic.Dictionary<Int32, string>();
        protected OperatingSystem _os = Environment.OSVersion;
        /// <summary>
        /// Set by Shutdown_OnRequestStartup to the machine thread's managed id and reset to
        /// InvalidThreadId by Shutdown; DestroyIcaListeners and DestroyIcaSession compare against
        /// it and do nothing unless the caller is that thread.
        /// </summary>
        protected Int32 _fsmThreadId = -1;
        protected const Int32 InvalidThreadId = -1;

        // Operations

        public StackManager()
        {
            // Each operation in this class opens a FunctionTrace on entry and closes it with Exit,
            // usually passing the result, so traces pair every call with its outcome.
            FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            // Policies are read machine-first with no cache, so each StackManager picks up the
            // values current at construction.
            Obrotro.ICA.PicaSessionParametersAccessors picaSessionParameters = new Obrotro.ICA.PicaSessionParametersAccessors(GroupPolicy.Accessors.LockSetting.MachineFirst, GroupPolicy.Accessors.CacheSetting.None);

            // The policy value is cast to uint; a policy of -1 wraps to uint.MaxValue, which
            // TimeoutToInt later turns back into Timeout.Infinite.
            ShutdownTimeout = (uint)picaSessionParameters.ThreadShutdownTimeout;
            ftrc.Log("ShutdownTimeout: {0}", ShutdownTimeout);

            // No session at this point... useful to ensure GetSession() assert that session object has happened properly
            // after initial connection
            Singleton<LockedContainer<IcaSession>>.Instance.SetItem(null);

            // Build hashtable for driver whitelist for faster lookups later
            foreach (string driverName in _driverNamesWl)
            {
                // Invariant culture keeps upper-casing independent of the system locale, matching
                // the invariant upper-casing CreateConfig applies to configured names.
                string driverNameUpper = driverName.ToUpper(CultureInfo.InvariantCulture);
                try
                {
                    // Dictionary.Add throws on a duplicate key; the catch logs it and the loop
                    // continues, so one colliding name cannot stop the rest of the whitelist from
                    // loading.
                    _driverNamesWlHashtable.Add(driverNameUpper.GetHashCode(), driverNameUpper);
                }
                catch (Exception ex)
                {
                    ftrc.Log(FunctionTraceLevel.Error, "Key: 0x{0:X8} DriverName: '{1}' => Key/Value add failed with exception: '{2}'", driverNameUpper.GetHashCode(), driverNameUpper, ex.Message);
                }
            }

            // The machine keeps a back reference to this manager for its handlers and timers; it
            // does not run until Startup.
            _fsm = new Fsm(this);

            ftrc.Exit();
        }

        /// <summary>
        /// Clears the session slot again so a restart after Shutdown begins without a stale
        /// session, starts the machine thread and blocks until RequestStartup is processed. Only
        /// the Shutdown state has a RequestStartup transition; in any other state the event has no
        /// handler that sets Result, so the method returns false.
        /// </summary>
        public bool Startup()
        {
            FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            // No session at this point... useful to ensure GetSession() assert that session object has happened properly
            // after initial connection
            Singleton<LockedContainer<IcaSession>>.Instance.SetItem(null);

            // Start FSM
            _fsm.Start();

            FsmEventRequestStartup evt = new FsmEventRequestStartup();
            _fsm.PostQueuedEvent(evt);
            // Waits without limit; this call must not be made on the machine thread, which would
            // be waiting on its own queue.
            evt.ProcessIndicator.WaitOne(Timeout.Infinite);
            bool bResult = evt.Result;

            ftrc.Exit("Result: {0}", bResult);

            return bResult;
        }

        /// <summary>
        /// Listeners are cancelled from the calling thread before the request is queued, so an
        /// accept blocked inside a listener is released before the machine thread disposes it.
        /// Returns false when the machine does not process the request within ShutdownTimeout, and
        /// stops the machine in either case.
        /// </summary>
        public bool Shutdown()
        {
            FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            // Cancel listener(s) just before shutdown to desynchronize the actions
            CancelListeners();

            FsmEventRequestShutdown evt = new FsmEventRequestShutdown();
            _fsm.PostQueuedEvent(evt);
            // With the default timeout TimeoutToInt(2000) gives a 2000 ms wait; the same value
            // bounds the Stop call below, so the worst case is about twice the timeout.
            bool bRet = evt.ProcessIndicator.WaitOne(TimeoutToInt(ShutdownTimeout));
            // Cleared before stopping the machine, so from here until the next Startup neither
            // destroy method will run on any thread.
            _fsmThreadId = InvalidThreadId;

            _fsm.Stop(TimeoutToInt(ShutdownTimeout));

            ftrc.Exit("Result: {0}", bRet);

            return bRet;
        }

        /// <summary>
        /// Startup runs only when Shutdown's request completed in time; on a shutdown timeout Reset
        /// returns false and leaves the machine stopped.
        /// </summary>
        public bool Reset()
        {
            FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            bool bRet = Shutdown();
            if (bRet)
            {
                bRet = Startup();
            }

            ftrc.Exit("Result: {0}", bRet);

            return bRet;
        }

        /// <summary>
        /// Handled only in the listening and connected states, where listeners are destroyed and
        /// then the session, ending in Idle; Idle and Shutdown have no RequestStop transition, so a
        /// waiting caller gets false there.
        /// </summary>
        public bool Stop(bool bWait)
        {
            FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            FsmEventRequestStop evt = new FsmEventRequestStop();
            _fsm.PostQueuedEvent(evt);
            bool bRet = false;
            // Without waiting the method reports true as soon as the event is queued, whatever the
            // machine later does with it; every request wrapper below follows this pattern.
            if (bWait)
            {
                evt.ProcessIndicator.WaitOne(Timeout.Infinite);
                bRet = evt.Result;
            }
            else
            {
                bRet = true;
            }

            ftrc.Exit("Result: {0}", bRet);

            return bRet;
        }

        /// <summary>
        /// Only the disposing path releases anything. The machine is disposed first, which disarms
        /// and disposes its three timers, and the wait handles are closed afterwards; each null
        /// check lets this run on a partly constructed object.
        /// </summary>
        protected override void SafeDisposeObj(bool disposing)
        {
            if (disposing)
            {
                if (_fsm != null)
                {
                    _fsm.Dispose();
                }
                if (_sessionInitEvent != null)
                {
                    _sessionInitEvent.Close();
                }
                if (_icaListenersStartEvent != null)
                {
                    _icaListenersStartEvent.Close();
                }
                if (_stateIsConnected != null)
                {
                    _stateIsConnected.Close();
                }
                if (_stateIsIdle != null)
                {
                    _stateIsIdle.Close();
                }
                if (_stateIsListening != null)
                {
                    _stateIsListening.Close();
                }
                if (_stateIsShutdown != null)
                {
                    _stateIsShutdown.Close();
                }
            }
        }

        // Properties

        public StackState State
        {
            // Read under _lock so a reader on another thread sees the value written by the machine
            // thread.
            get
            {
                lock (_lock)
                {
                    return _state;
                }
            }
            // Protected: only UpdateState assigns it, while already holding _lock; the trace is
            // written after the lock is released.
            protected set
            {
                lock (_lock)
                {
                    _state = value;
                }
                FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug, "State: {0}", _state);
            }
        }

        /// <summary>
        /// Mirrors the machine's exact state; UpdateExtendedState is its only writer.
        /// </summary>
        public ExtendedStackState ExtendedState
        {
            get
            {
                lock (_lock)
                {
                    return _extendedState;
                }
            }
            protected set
            {
                lock (_lock)
                {
                    _extendedState = value;
                }
                FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug, "ExtendedState: {0}", _extendedState);
            }
        }

        /// <summary>
        /// The handle itself is exposed so callers can WaitOne on it; it is closed when this
        /// manager is disposed, after which waiting on it throws.
        /// </summary>
        public ManualResetEvent StateIsConnected
        {
            get { return _stateIsConnected; }
        }

        public ManualResetEvent StateIsIdle
        {
            get { return _stateIsIdle; }
        }

        public ManualResetEvent StateIsListening
        {
            get { return _stateIsListening; }
        }

        public ManualResetEvent StateIsShutdown
        {
            get { return _stateIsShutdown; }
        }
        /// <summary>
        /// Meaningful only while State is Listening; otherwise Undefined.
        /// </summary>
        public ListenSubstate ListenType
        {
            get
            {
                lock (_lock)
                {
                    return _listenSubstate;
                }
            }
        }

        /// <summary>
        /// The same instance the handlers use to validate reconnection cookies.
        /// </summary>
        public Acr Acr
        {
            get { return _acr; }
        }

        public IPAddress IcaListeningIpAddress
        {
            get
            {
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                lock (_lock)
                {
                    IPAddress ipad = new IPAddress(0); //  Starting in XA6:IPv4 is default 
                    if (_icaListeners != null && _icaListeners.Count > 0)
                    {
                        try
                        {
                            // The byte at index 0 is compared with the AddressFamily value, so
                            // only these two families produce a real address.
                            if (_icaListeners[0].StackAddress.Address[0] == (int)System.Net.Sockets.AddressFamily.InterNetwork)
                            {
                                byte[] temp = new byte[4];
                                // Array.Copy throws if the address array is shorter than offset
                                // plus length; the catch below turns that into 0.0.0.0.
                                Array.Copy(_icaListeners[0].StackAddress.Address, 4, temp, 0, 4);
                                ipad = new IPAddress(temp);
                            }
                            else if (_icaListeners[0].StackAddress.Address[0] == (int)System.Net.Sockets.AddressFamily.InterNetworkV6)
                            {
                                byte[] temp = new byte[16];
                                Array.Copy(_icaListeners[0].StackAddress.Address, 4, temp, 0, 16);
                                ipad = new IPAddress(temp);
                            }
                            else
                            {
                                ftrc.Log("Address Family is not InterNetwork or InterNetwork6 => return 0.0.0.0 IPv4 address");
                                ipad = new IPAddress(0); //  Starting in XA6:IPv4 is default 
                            }
                        }
                        catch (Exception ex)
                        {
                            ftrc.Except(ex);
                            ipad = new IPAddress(0); //  Starting in XA6:IPv4 is default 
                        }
                    }
                    else
                    {
                        ftrc.Log("No IcaListerner in IcaListeners list => return 0.0.0.0 IPv4 address");
                        ipad = new IPAddress(0); //  Starting in XA6:IPv4 is default 
                        // No IcaListerner exists
                    }
                    ftrc.Log("IcaIPAddress: {0}", ipad);
                    ftrc.Exit();
                    return ipad;
                }
            }
        }

        /// <summary>
        /// Read from policy on every access, not from the running listener.
        /// </summary>
        public uint IcaListeningPort
        {
            get
            {
                ICAPoliciesAccessors icaPolicies = new ICAPoliciesAccessors(GroupPolicy.Accessors.LockSetting.MachineFirst, GroupPolicy.Accessors.CacheSetting.None);

                uint port = (uint)icaPolicies.IcaListenerPortNumber;
                return port;
            }
        }

        /// <summary>
        /// Returns 0 when session reliability connections are disabled; CreateIcaListeners reads
        /// the same two policies and skips the reliability listener when the port is 0.
        /// </summary>
        public uint CgpListeningPort
        {
            get
            {
                ICAPoliciesAccessors icaPolicies = new ICAPoliciesAccessors(GroupPolicy.Accessors.LockSetting.MachineFirst, GroupPolicy.Accessors.CacheSetting.None);

                // The port is reported only while the accept policy is on, so 0 always means no
                // reliability listener is expected.
                if (icaPolicies.AcceptSessionReliabilityConnections)
                {
                    return (uint)icaPolicies.SessionReliabilityPort;
                }

                return 0;
            }
        }

        /// <summary>
        /// Reads the registry on every access. Returns 0 when the key is missing (OpenSubKey
        /// returns null and the resulting exception is caught), when SSLEnabled is absent, not a
        /// DWORD or not positive; otherwise the SSLPort DWORD, or 443 if SSLPort is absent or of
        /// another kind.
        /// </summary>
        public uint SslListeningPort
        {
            get
            {
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                Int32 port = 0;
                try
                {
                    using (RegistryKey regKeyServiceParameters = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Control\Terminal Server\Wds\icawd"))
                    {
                        // check value exists and keytype is integer
                        object enabled = regKeyServiceParameters.GetValue("SSLEnabled");
                        // GetValueKind guards the int cast below; a string value would make the
                        // cast throw.
                        if (enabled != null && regKeyServiceParameters.GetValueKind("SSLEnabled") == RegistryValueKind.DWord)
                        {
                            if ((int)enabled > 0)
                            {
                                // check value exists and keytype is integer
                                object value = regKeyServiceParameters.GetValue("SSLPort");
                                if (value != null && regKeyServiceParameters.GetValueKind("SSLPort") == RegistryValueKind.DWord)
                                {
                                    // A DWORD comes back boxed as int; the final uint cast keeps
                                    // its bits.
                                    port = (Int32)value;
                                }
                                else
                                {
                                    // Fallback only when SSL is enabled but no usable SSLPort is
                                    // stored.
                                    port = 443;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ftrc.Except(ex);
                }

                // Exceptions leave port at 0, which CreateIcaListeners treats as no SSL listener.
                return (uint)port;
            }
        }

        /// <summary>
        /// Like CgpListeningPort: 0 whenever WebSockets connections are not accepted.
        /// </summary>
        public uint WebSocketsListeningPort
        {
            get
            {
                ICAPoliciesAccessors icaPolicies = new ICAPoliciesAccessors(GroupPolicy.Accessors.LockSetting.MachineFirst, GroupPolicy.Accessors.CacheSetting.None);

                if (icaPolicies.AcceptWebSocketsConnections)
                {
                    return (uint)icaPolicies.WebSocketsPort;
                }

                return 0;
            }
        }

        // Control

        public void EnableAutoListen()
        {
            // Only sets the flag; if the stack is already Idle nothing happens until Idle is left
            // and entered again.
            FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            _autoListen = true;

            ftrc.Exit();
        }

        /// <summary>
        /// Clearing the flag also stops Idle_LeaveHandler from disarming the auto-listen timer.
        /// </summary>
        public void DisableAutoListen()
        {
            FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            _autoListen = false;

            ftrc.Exit();
        }

        /// <summary>
        /// Uses the 60000 ms default listen timeout.
        /// </summary>
        public bool StartListeners(bool bWait)
        {
            return StartListeners(DefaultListenWaitTimeout, bWait);
        }

        public bool StartListeners(uint timeout, bool bWait)
        {
            return StartListeners(timeout, bWait, false, false);
        }

        /// <summary>
        /// uint.MaxValue is rejected because TimeoutToInt maps it to Timeout.Infinite; transient
        /// ACR listening must end on its own timer.
        /// </summary>
        public bool StartListenersForAcrTransientListening(uint timeout, bool bWait)
        {
            // Only the exact value uint.MaxValue is refused; other large values become
            // Int32.MaxValue, about 24.8 days, through TimeoutToInt.
            if (timeout == uint.MaxValue)
            {
                throw new ArgumentException("timeout == Timeout.Infinite");
            }
            return StartListeners(timeout, bWait, true, false);
        }

        /// <summary>
        /// Permanent listening passes uint.MaxValue, i.e. no listen timeout, which the argument
        /// checks in the general overload require.
        /// </summary>
        public bool StartListenersForAcrPermanentListening(bool bWait)
        {
            return StartListeners(uint.MaxValue, bWait, false, true);
        }

        /// <summary>
        /// Dispatches to one of three request events. A plain start is handled in Idle (create),
        /// Listening and transient ACR listening (recreate) and refused in the incoming-connection
        /// states; transient ACR is handled in Idle (create) and Listening (timer re-arm only);
        /// permanent ACR is handled only in Connected.
        /// </summary>
        public bool StartListeners(uint timeout, bool bWait, bool bAcrTransientListening, bool bAcrPermanentListening)
        {
            FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            // The two ACR modes exclude each other; asking for both throws before anything is
            // queued.
            if (bAcrTransientListening)
            {
                if (bAcrPermanentListening)
                {
                    throw new ArgumentException("bAcrTransientListening && bAcrPermanentListening");
                }
            }

            // Permanent listening must have no timeout; any other value throws.
            if (bAcrPermanentListening && timeout != uint.MaxValue)
            {
                throw new ArgumentException("bAcrPermanentListening && (timeout != Timeout.Infinite)");
            }

            ftrc.Log(FunctionTraceLevel.Detailed, "State: {0} ListenSubstate: {1} Timeout: {2} bWait: {3} bAcrTransientListening: {4} bAcrPermanentListening: {5}", State, ListenType, timeout, bWait, bAcrTransientListening, bAcrPermanentListening);

            bool bRet = false;
            // The timeout travels with the event and is applied to the listen timer by the machine
            // handler.
            if (bAcrTransientListening)
            {
                FsmEventRequestStartAcrTransientListening evt = new FsmEventRequestStartAcrTransientListening(timeout);
                _fsm.PostQueuedEvent(evt);
                if (bWait)
                {
                    evt.ProcessIndicator.WaitOne(Timeout.Infinite);
                    bRet = evt.Result;
                }
                else
                {
                    bRet = true;
                }
            }
            else if (bAcrPermanentListening)
            {
                // This event carries no timeout; permanent listening never arms the listen timer.
                FsmEventRequestStartAcrPermanentListening evt = new FsmEventRequestStartAcrPermanentListening();
                _fsm.PostQueuedEvent(evt);
                if (bWait)
                {
                    evt.ProcessIndicator.WaitOne(Timeout.Infinite);
                    bRet = evt.Result;
                }
                else
                {
                    bRet = true;
                }
            }
            else
            {
                // Every plain start, including the two shorter overloads, ends here.
                FsmEventRequestStartListeners evt = new FsmEventRequestStartListeners(timeout);
                _fsm.PostQueuedEvent(evt);
                if (bWait)
                {
                    evt.ProcessIndicator.WaitOne(Timeout.Infinite);
                    bRet = evt.Result;
                }
                else
                {
                    bRet = true;
                }
            }

            ftrc.Exit("Result: {0}", bRet);

            return bRet;
        }

        /// <summary>
        /// Re-arms the listen timer from now with the new timeout; handled in the four listening
        /// states only. Result is the value Timer.Change returns.
        /// </summary>
        public bool AdjustListenersTimeout(uint timeout, bool bWait)
        {
            FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            ftrc.Log(FunctionTraceLevel.Detailed, "Timeout: {0}", timeout);

            // Example: 30000 makes the listeners time out thirty seconds after the machine
            // processes the request, not after the original start.
            FsmEventRequestAdjustListenersTimeout evt = new FsmEventRequestAdjustListenersTimeout(timeout);
            _fsm.PostQueuedEvent(evt);
            bool bRet = false;
            if (bWait)
            {
                evt.ProcessIndicator.WaitOne(Timeout.Infinite);
                bRet = evt.Result;
            }
            else
            {
                bRet = true;
            }

            ftrc.Exit("Result: {0}", bRet);

            return bRet;
        }

        /// <summary>
        /// In Listening and transient ACR listening the listeners are destroyed and the stack goes
        /// Idle; in Connected and permanent listening the stack stays Connected; in the
        /// incoming-connection states the session is destroyed as well.
        /// </summary>
        public bool StopListeners(bool bWait)
        {
            FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            // Call _listenStack.CancelWaitConnect() just before shutting down listener to desynchronize the actions
            // This is in case the stack is waiting for a incoming connection that would conflict with our shutdown request
            // Note that the listening-response message will not be sent...
            CancelListeners();

            // Queued after the cancel above, so by the time the machine disposes the listeners
            // none is still blocked waiting for a connection.
            FsmEventRequestStopListeners evt = new FsmEventRequestStopListeners();
            _fsm.PostQueuedEvent(evt);
            bool bRet = false;
            if (bWait)
            {
                evt.ProcessIndicator.WaitOne(Timeout.Infinite);
                bRet = evt.Result;
            }
            else
            {
                bRet = true;
            }

            ftrc.Exit("Result: {0}", bRet);

            return bRet;
        }

        /// <summary>
        /// Arms a one-shot timer; when it fires, its callback cancels the listeners and queues the
        /// event that destroys them. A delay of uint.MaxValue becomes Timeout.Infinite, so the
        /// timer never fires.
        /// </summary>
        public bool StopListenersWithDelay(uint delay, bool bWait)
        {
            FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            FsmEventRequestStopListenersWithDelay evt = new FsmEventRequestStopListenersWithDelay(delay);
            _fsm.PostQueuedEvent(evt);
            bool bRet = false;
            if (bWait)
            {
                evt.ProcessIndicator.WaitOne(Timeout.Infinite);
                bRet = evt.Result;
            }
            else
            {
                bRet = true;
            }

            ftrc.Exit("Result: {0}", bRet);

            return bRet;
        }

        /// <summary>
        /// When the flag is set, the timer callback queues a permanent ACR listening request right
        /// after the timer event, so the listeners are destroyed and then recreated in order.
        /// </summary>
        public bool StopListenersWithDelay(uint delay, bool bWait, bool bStartAcrPermanentListening)
        {
            FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            // The flag is stored on the machine when this event is processed; a later request made
            // with the two-argument overload leaves it false and so replaces an earlier true.
            FsmEventRequestStopListenersWithDelay evt = new FsmEventRequestStopListenersWithDelay(delay, bStartAcrPermanentListening);
            _fsm.PostQueuedEvent(evt);
            bool bRet = false;
            if (bWait)
            {
                evt.ProcessIndicator.WaitOne(Timeout.Infinite);
                bRet = evt.Result;
            }
            else
            {
                bRet = true;
            }

            ftrc.Exit("Result: {0}", bRet);

            return bRet;
        }

        /// <summary>
        /// Creates the session, publishes it in the shared slot and initializes it; on any failure
        /// it clears the slot and queues a listener stop, waiting for it. Returns Initialize's
        /// result, or false when a PorticaException is thrown.
        /// </summary>
        public bool CreateIcaSession(DisplayManager display, IcaConnection connection, IcaClientStack stack, IPAddress remoteIPAddr, int sessionId, bool connectionAlreadyAccepted)
        {
            FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            bool bRet = false;
            IcaSession session = null;

            // Create the session, then initialize it
            _sessionInitEvent.Reset();
            try
            {
                // The handler is attached before Initialize, so a broken connection during
                // initialization reaches Session_ConnectionBroke and waits there on
                // _sessionInitEvent.
                session = new IcaSession(connection, stack, remoteIPAddr);
                session.ConnectionBroke += new IcaSession.BrokenConnection(Session_ConnectionBroke);
                ftrc.Log(FunctionTraceLevel.Verbose, "Session Checkpoint: initializing session");
                try
                {
                    // Published before Initialize so code that looks up the current session during
                    // initialization finds this one.
                    Singleton<LockedContainer<IcaSession>>.Instance.SetItem(session);
                    bRet = session.Initialize(display, sessionId, connectionAlreadyAccepted);
                    // A false result disposes the session here; the slot is cleared after the
                    // finally block.
                    if (bRet)
                    {
                        ftrc.Log(FunctionTraceLevel.Verbose, "Session Checkpoint: session.Initialize succeeded");
                    }
                    else
                    {
                        session.Dispose();
                        session = null;
                    }
                }
                catch (PorticaException ex)
                {
                    ftrc.Except(ex);
                    ftrc.Log(FunctionTraceLevel.Error, "Session Checkpoint: failed to create session object: could not open one of the global events");
                    bRet = false;
                    session = null;
                }
            }
            finally
            {
                // Set on every path, including exceptions not caught above, so disconnect handlers
                // blocked in Session_ConnectionBroke are never left waiting.
                _sessionInitEvent.Set();
            }
            // Overwrites the earlier publish: the session on success, null on either failure path.
            Singleton<LockedContainer<IcaSession>>.Instance.SetItem(session);

            if (!bRet)
            {
                ftrc.Log(FunctionTraceLevel.Error, "Session Checkpoint: error creating session");
                // Waits for the machine, so this method must not be called on the machine thread.
                StopListeners(true);
            }

            ftrc.Exit("Result: {0}", bRet);

            return bRet;
        }

        /// <summary>
        /// In Listening and transient ACR listening the session is destroyed and the state kept; in
        /// the three connected states the session is destroyed and the stack goes Idle.
        /// </summary>
        public bool StopIcaSession(bool bWait)
        {
            FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            FsmEventRequestStopIcaSession evt = new FsmEventRequestStopIcaSession();
            _fsm.PostQueuedEvent(evt);
            bool bRet = false;
            if (bWait)
            {
                evt.ProcessIndicator.WaitOne(Timeout.Infinite);
                bRet = evt.Result;
            }
            else
            {
                bRet = true;
            }

            ftrc.Exit("Result: {0}", bRet);

            return bRet;
        }

        /// <summary>
        /// Accepted only in the three incoming-connection states, each moving to Connected;
        /// elsewhere a waiting caller gets false.
        /// </summary>
        public bool SignalConnected(bool bWait)
        {
            FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            FsmEventSignalConnected evt = new FsmEventSignalConnected();
            _fsm.PostQueuedEvent(evt);
            bool bRet = false;
            if (bWait)
            {
                evt.ProcessIndicator.WaitOne(Timeout.Infinite);
                bRet = evt.Result;
            }
            else
            {
                bRet = true;
            }

            ftrc.Exit("Result: {0}", bRet);

            return bRet;
        }

        /// <summary>
        /// Accepted in the same three states as SignalConnected, but leads to
        /// Connected_AcrPermanentListening instead of Connected.
        /// </summary>
        public bool SignalConnectedWithAcrEnabled(bool bWait)
        {
            FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            FsmEventSignalConnectedWithAcrEnabled evt = new FsmEventSignalConnectedWithAcrEnabled();
            _fsm.PostQueuedEvent(evt);
            bool bRet = false;
            if (bWait)
            {
                evt.ProcessIndicator.WaitOne(Timeout.Infinite);
                bRet = evt.Result;
            }
            else
            {
                bRet = true;
            }

            ftrc.Exit("Result: {0}", bRet);

            return bRet;
        }

        /// <summary>
        /// Every state except Shutdown accepts it without changing state and sets Result to true.
        /// </summary>
        public bool SignalDisconnected(bool bWait)
        {
            FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            FsmEventSignalDisconnected evt = new FsmEventSignalDisconnected();
            _fsm.PostQueuedEvent(evt);
            bool bRet = false;
            if (bWait)
            {
                evt.ProcessIndicator.WaitOne(Timeout.Infinite);
                bRet = evt.Result;
            }
            else
            {
                bRet = true;
            }

            ftrc.Exit("Result: {0}", bRet);

            return bRet;
        }

        // Private operations

        protected bool CreateIcaListeners()
        {
            // Builds one config and creates listeners from it for: the main port (unless
            // localhost-only), session reliability, WebSockets, multi-stream ports and SSL. Runs
            // only on the machine thread, from start handlers. Listeners that fail are logged and
            // left out of the list; the other creations still go ahead.
            FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            bool bRet = false;

            // Only the main listener sets bIcaListeningCreated; the reliability and SSL listeners
            // set bCgpListeningCreated, and WebSockets and multi-stream listeners set neither.
            bool bCgpListeningCreated = false;
            bool bIcaListeningCreated = false;
            bool bClientLocalhostOnlyAccess = false;

            // Obtain a lock on Stack members
            lock (_lock)
            {
                // Exit if listener(s) already exist(s) => destroy existing first
                if (_icaListeners != null && _icaListeners.Count != 0)
                {
                    ftrc.Log("{0} already existing Icalistener(s) need to be destroyed first", _icaListeners.Count);
                    // Every caller in this class runs on the machine thread, where
                    // DestroyIcaListeners is allowed; on the restart path the list has already
                    // been destroyed, so this normally finds nothing.
                    DestroyIcaListeners();
                }

                // A port left at 0 means its listener is skipped below.
                bool bAcceptSessionReliabilityConnections = false;
                int sessionReliabilityPort = 0;
                bool bAcceptWebSocketsConnections = false;
                int webSocketsPort = 0;

                // A fresh read of the policies, so listeners always use values current at the
                // start request.
                ICAPoliciesAccessors icaPolicies = new ICAPoliciesAccessors(GroupPolicy.Accessors.LockSetting.MachineFirst, GroupPolicy.Accessors.CacheSetting.None);

                bAcceptSessionReliabilityConnections = icaPolicies.AcceptSessionReliabilityConnections;
                if (bAcceptSessionReliabilityConnections)
                {
                    sessionReliabilityPort = icaPolicies.SessionReliabilityPort;
                    ftrc.Log("AcceptSessionReliabilityConnections is enabled on Port {0}", sessionReliabilityPort);
                }

                bAcceptWebSocketsConnections = icaPolicies.AcceptWebSocketsConnections;
                if (bAcceptWebSocketsConnections)
                {
                    webSocketsPort = icaPolicies.WebSocketsPort;
                    ftrc.Log("AcceptWebSocketsConnections is enabled on Port {0}", webSocketsPort);
                }

                // Process MultiPort policy
                System.Collections.Generic.List<int> multiPortList = new System.Collections.Generic.List<int>();
                // Multi-port entries are parsed only when reliability connections are accepted,
                // and used only if the reliability or SSL listener was created.
                if (bAcceptSessionReliabilityConnections)
                {
                    string multiPortPolicy = icaPolicies.MultiPortPolicy;
                    ParseMultiPortIcaPolicy(multiPortPolicy, out multiPortList);
                }

                // Listeners are appended in creation order, which is why the main listener, when
                // present, sits at index 0.
                _icaListeners = new System.Collections.Generic.List<IcaListener>();

                // Create Config object from policies
                WSCONFIGW config = CreateConfig();

                // Reused for each creation; the list, not this variable, holds every successful
                // listener.
                IcaListener icaListener = null;

                // Fixed at false here, so the condition below reduces to creating the main
                // listener only when localhost-only access is off.
                bool bRunningOnXenClient = false;
                WinstationAccessors winstationParameters = new WinstationAccessors(GroupPolicy.Accessors.LockSetting.MachineFirst, GroupPolicy.Accessors.CacheSetting.None);

                bClientLocalhostOnlyAccess = winstationParameters.LocalhostOnlyAccess;

                ftrc.Log(FunctionTraceLevel.Detailed, "LocalhostOnlyAccess: {0} RunningOnXenClient: {1}", bClientLocalhostOnlyAccess, bRunningOnXenClient);

                // With localhost-only access on, the main listener is skipped and success then
                // depends on a reliability or SSL listener.
                if (!bClientLocalhostOnlyAccess || bRunningOnXenClient)
                {
                    // Create the main ICA listener
                    icaListener = new IcaListener();
                    // Set the transport driver name
                    config.Pd[(int)Ioctl.STACK_TD_PD.STACK_TD_PD_ICA].Create.PdName = "TdIca";
                    // The main listener keeps the port CreateConfig stored, the ICA listener port
                    // policy; each later block overwrites the port on the same config before its
                    // own CreateListener call, so the order of these blocks decides each
                    // listener's port.
                    config.Pd[(int)Ioctl.STACK_TD_PD.STACK_TD_PD_ICA].Create.PdDll = "TdIca";
        
                    // Create
                    bRet = icaListener.CreateListener(config, ProcessAcceptMainConnection, _icaListenersStartEvent, false, WaitConnnectionAborted);
                    if (bRet)
                    {
                        ftrc.Log("Succeeded to create ICA listener");
                        _icaListeners.Add(icaListener);
                        bIcaListeningCreated = true;
                    }
                    else
                    {
                        ftrc.Log(FunctionTraceLevel.Error, "Failed to create ICA listener");
                    }
                }

                // Requires both the accept policy and a non-zero port.
                if (bAcceptSessionReliabilityConnections && sessionReliabilityPort != 0)
                {
                    // Create the cgp listener
                    icaListener = new IcaListener();
                    // Set the transport driver name
                    config.Pd[(int)Ioctl.STACK_TD_PD.STACK_TD_PD_ICA].Create.PortNumber = (uint)sessionReliabilityPort;
                    config.Pd[(int)Ioctl.STACK_TD_PD.STACK_TD_PD_ICA].Create.PdName = "TdIca";
                    config.Pd[(int)Ioctl.STACK_TD_PD.STACK_TD_PD_ICA].Create.PdDll = "TdIca";

                    // Create
                    // WaitConnection NULL callback to avoid blocking listener thread if application freeze
                    bRet = icaListener.CreateListener(config, ProcessAcceptMainConnection, _icaListenersStartEvent, false);
                    // All of these listeners route accepted connections to
                    // ProcessAcceptMainConnection, so a reliability connection is handled like a
                    // main one.
                    if (bRet)
                    {
                        ftrc.Log("Succeeded to create CGP Listener with port: {0}", sessionReliabilityPort);
                        _icaListeners.Add(icaListener);
                        // Gates the multi-stream listeners below and satisfies the success rule in
                        // localhost-only mode.
                        bCgpListeningCreated = true;
                    }
                    else
                    {
                        ftrc.Log(FunctionTraceLevel.Error, "Failed to create CGP Listener with port: {0}", sessionReliabilityPort);
                    }
                }

                // A WebSockets listener alone never satisfies the success rule below, since it
                // sets no flag.
                if (bAcceptWebSocketsConnections && webSocketsPort != 0)
                {
                    // Create the WebSockets listener
                    icaListener = new IcaListener();
                    // Set the transport driver name
                    config.Pd[(int)Ioctl.STACK_TD_PD.STACK_TD_PD_ICA].Create.PortNumber = (uint)webSocketsPort;
                    config.Pd[(int)Ioctl.STACK_TD_PD.STACK_TD_PD_ICA].Create.PdName = "TdIca";
                    config.Pd[(int)Ioctl.STACK_TD_PD.STACK_TD_PD_ICA].Create.PdDll = "TdIca";

                    // Create
                    // WaitConnection NULL callback to avoid blocking listener thread if application freeze
                    bRet = icaListener.CreateListener(config, ProcessAcceptMainConnection, _icaListenersStartEvent, false);
                    if (bRet)
                    {
                        ftrc.Log("Succeeded to create WebSockets Listener with port: {0}", webSocketsPort);
                        _icaListeners.Add(icaListener);
                    }
                    else
                    {
                        ftrc.Log(FunctionTraceLevel.Error, "Failed to create WebSockets Listener with port: {0}", webSocketsPort);
                    }
                }

                // Example with ICA port 4000 and reliability port 4001: a policy of
                // "4100,x;4101,y" creates listeners on 4100 and 4101; a list containing 4000 or
                // 4001 creates none and writes the duplicate-port event instead.
                if (multiPortList.Count > 0)
                {
                    // Tested before the SSL block, so an SSL listener cannot enable multi-stream
                    // listeners.
                    if (bCgpListeningCreated)
                    {
                        // Any overlap with either reserved port skips the whole list, not just the
                        // overlapping entry.
                        if (!(multiPortList.Contains(icaPolicies.IcaListenerPortNumber) || multiPortList.Contains(sessionReliabilityPort)))
                        {
                            foreach (int port in multiPortList)
                            {
                                // Create the listener
                                icaListener = new IcaListener();
                                // Set the transport driver name
                                config.Pd[(int)Ioctl.STACK_TD_PD.STACK_TD_PD_ICA].Create.PortNumber = (uint)port;
                                config.Pd[(int)Ioctl.STACK_TD_PD.STACK_TD_PD_ICA].Create.PdName = "TdIca";
                                config.Pd[(int)Ioctl.STACK_TD_PD.STACK_TD_PD_ICA].Create.PdDll = "TdIca";

                                // Create
                                bRet = icaListener.CreateListener(config, ProcessAcceptMsiConnnection, _icaListenersStartEvent, true);
                                if (bRet)
                                {
                                    ftrc.Log("Succeeded to create MultiStream ICA Listener with port: {0}", port);
                                    _icaListeners.Add(icaListener);
                                }
                                else
                                {
                                    ftrc.Log(FunctionTraceLevel.Error, "Failed to create MultiStream ICA Listener with port: {0}", port);
                                }
                            }
                        }
                        else
                        {
                            // Log an event that MSI policy has duplicate ports
                            EventLog.ObrotroProvider.EventWriteErrorMsiPortPolicyContainsDuplicatePorts("");
                        }
                    }
                }

                // Read through the registry property, so 0 means SSL is off or unreadable and no
                // listener is created.
                uint sslListeningPort = SslListeningPort;
                if (sslListeningPort != 0)
                {
                    // Create the SSL listener
                    icaListener = new IcaListener();
                    // Set the transport driver name
                    config.Pd[(int)Ioctl.STACK_TD_PD.STACK_TD_PD_ICA].Create.PortNumber = sslListeningPort;
                    config.Pd[(int)Ioctl.STACK_TD_PD.STACK_TD_PD_ICA].Create.PdName = "TdIca";
                    config.Pd[(int)Ioctl.STACK_TD_PD.STACK_TD_PD_ICA].Create.PdDll = "TdIca";

                    // Create
                    // WaitConnection NULL callback to avoid blocking listener thread if busy executing a protocol command
                    bRet = icaListener.CreateListener(config, ProcessAcceptMainConnection, _icaListenersStartEvent, false);
                    if (bRet)
                    {
                        ftrc.Log("Succeeded to create SSL Listener with port: {0}", sslListeningPort);
                        _icaListeners.Add(icaListener);
                        // Lets a lone SSL listener meet the success rule in localhost-only mode,
                        // the same as a reliability listener.
                        bCgpListeningCreated = true;
                    }
                    else
                    {
                        ftrc.Log(FunctionTraceLevel.Error, "Failed to create SSL Listener with port: {0}", sslListeningPort);
                    }
                }
            }

            // With localhostOnlyAccess enabled, a CGP or SSL listener is enough; otherwise the main ICA listener is required
            if ((bClientLocalhostOnlyAccess && bCgpListeningCreated) || bIcaListeningCreated)
            {
                bRet = true;
            }

            ftrc.Exit("Result: {0}", bRet);

            return bRet;
        }

        /// <summary>
        /// Can be called from any thread, including timer callbacks and public methods; _lock keeps
        /// the list from being replaced while it is walked. A null list is a no-op.
        /// </summary>
        protected void CancelListeners()
        {
            FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            // Obtain a lock on Stack members
            lock (_lock)
            {
                // Cancelling leaves the listeners in the list; only DestroyIcaListeners disposes
                // them.
                if (_icaListeners != null)
                {
                    foreach (IcaListener icaListener in _icaListeners)
                    {
                        icaListener.CancelListen();
                    }
                }
            }

            ftrc.Exit();
        }

        // Destroy Ica Listeners (and close listener stack object & IcaConnection)

        protected bool DestroyIcaListeners()
        {
            // Refused, with false returned, unless running on the machine thread. Each object is
            // disposed and then nulled, so a second call finds nothing and still returns true.
            FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            bool bRet = false;

            // When _fsmThreadId is -1, i.e. before Startup or after Shutdown, no thread id
            // matches, so nothing is destroyed.
            if (_fsmThreadId == Thread.CurrentThread.ManagedThreadId)
            {
                if (_icaListeners != null)
                {
                    foreach (IcaListener icaListener in _icaListeners)
                    {
                        icaListener.Dispose();
                    }
                    // Nulled rather than cleared, so the list checks elsewhere treat the stack as
                    // having no listeners.
                    _icaListeners = null;
                }

                if (_listenerStack != null)
                {
                    _listenerStack.Dispose();
                    _listenerStack = null;
                }

                if (_listenerConnection != null)
                {
                    _listenerConnection.Dispose();
                    _listenerConnection = null;
                }

                // True means the call ran on the right thread, not that any listener existed.
                bRet = true;
            }
            else
            {
                ftrc.Log(FunctionTraceLevel.Error, "Invalid calling thread: current thread ID: {0} expected FSM thread ID: {1}", Thread.CurrentThread.ManagedThreadId, _fsmThreadId);
            }

            ftrc.Exit("Result: {0}", bRet);

            return bRet;
        }

        /// <summary>
        /// Builds the listener configuration from four policy groups, then checks three driver
        /// names against the whitelist and blanks any that fail. The transport name and DLL set
        /// here are overwritten with TdIca for every listener by CreateIcaListeners, and TDICA is
        /// on the whitelist.
        /// </summary>
        private WSCONFIGW CreateConfig()
        {
            FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            ftrc.Log("Attempting to obtain AD policy settings");

            // Contruct the initial from the registry
            WDSettingsAccessors wdSettingsParameters = new WDSettingsAccessors(GroupPolicy.Accessors.LockSetting.MachineFirst, GroupPolicy.Accessors.CacheSetting.None);
            WinstationAccessors winstationParameters = new WinstationAccessors(GroupPolicy.Accessors.LockSetting.MachineFirst, GroupPolicy.Accessors.CacheSetting.None);
            PicaSessionParametersAccessors picaSessionParameters = new PicaSessionParametersAccessors(GroupPolicy.Accessors.LockSetting.MachineFirst, GroupPolicy.Accessors.CacheSetting.None);
            ICAPoliciesAccessors icaPolicies = new ICAPoliciesAccessors(GroupPolicy.Accessors.LockSetting.MachineFirst, GroupPolicy.Accessors.CacheSetting.None);

            // Fresh value each call, so nothing carries over between listener creations.
            WSCONFIGW config = new WSCONFIGW();
            // The protocol driver array holds ten entries; only the ICA transport entry is filled
            // in below.
            config.Pd = new PDCONFIGW[10];
            config.Config.OEMId.id = new char[4];

            uint transportProtocol = 0;

            // Ensure the winstation starts in the "Ready" state
            config.Create.fEnableWinStation = winstationParameters.WsConfigEnable ? (UInt32)1 : (UInt32)0; // (config.Create.fEnableWinStation :: WE_UINT32)

            // [WDSETTINGS]
            config.Create.MaxInstanceCount = (UInt32)winstationParameters.WsConfigCount;     // [MaxInstanceCount (REG_DWORD)] 
            // Names and flags are copied from policy as read; only the DLL names are checked
            // further down.
            config.Wd.WdName = wdSettingsParameters.WDName;                          // [WdName (REG_SZ)]
            config.Wd.WdDLL = wdSettingsParameters.WdDLL;                            // [WdDLL (REG_SZ)]
            config.Wd.WdFlag = (uint)wdSettingsParameters.WdFlag;                  // [WdFlag (REG_DWORD)]
            config.Wd.WdInputBufferLength = (UInt32)picaSessionParameters.WdInputBufferLength;      // [WdInputBufferLength (REG_DWORD)]
            config.Wd.WdPrefix = wdSettingsParameters.WdPrefix;                      // [WdPrefix (REG_SZ)]
            config.Wd.FarmName = picaSessionParameters.FarmName;                     // [FarmName (REG_MULTI_SZ)]

            ftrc.Log("config.Create.fEnableWinStation = {0}", config.Create.fEnableWinStation);
            ftrc.Log("config.Create.MaxInstanceCount = {0}", config.Create.MaxInstanceCount);
            ftrc.Log("config.Wd.WdName = {0}", config.Wd.WdName);
            ftrc.Log("config.Wd.WdDLL = {0}", config.Wd.WdDLL);
            ftrc.Log("config.Wd.WdFlag = {0}", config.Wd.WdFlag);
            ftrc.Log("config.Wd.WdInputBufferLength = {0}", config.Wd.WdInputBufferLength);
            ftrc.Log("config.Wd.WdPrefix = {0}", config.Wd.WdPrefix);
            ftrc.Log("config.Wd.FarmName = {0}", config.Wd.FarmName);

            // Upper-casing both sides makes the comparison case-insensitive: "wdica" becomes
            // "WDICA" and matches.
            String wdDLLUpper = config.Wd.WdDLL.ToUpper(CultureInfo.InvariantCulture);
            // Key and value must both match; a name outside the whitelist, e.g. "OTHER", is logged
            // as an error and replaced by an empty string.
            if (_driverNamesWlHashtable.ContainsKey(wdDLLUpper.GetHashCode()) && _driverNamesWlHashtable[wdDLLUpper.GetHashCode()] == wdDLLUpper)
            {
                ftrc.Log("WdDLL '{0}': found in driver whitelist", wdDLLUpper);
            }
            else
            {
                ftrc.Log(FunctionTraceLevel.Error, "WdDLL '{0}': not found in driver whitelist", wdDLLUpper);
                config.Wd.WdDLL = "";
            }

            // The two feature flags are set to 1 only when the policy is on; otherwise they keep
            // their initial values.
            bool imeFileRemap = wdSettingsParameters.IMEFileRemap;
            if (imeFileRemap)
            {
                config.Wd.IMEFileRemap = 1;
            }

            bool modifyUnicodeKeyboard = wdSettingsParameters.ModifyUnicodeKeyboard;
            if (modifyUnicodeKeyboard)
            {
                config.Wd.ModifyUnicodeKeyboard = 1;
            }

            // Cast straight from the policy value with no range check.
            config.Wd.UnicodeInjectionFlag = (uint)wdSettingsParameters.UnicodeInjectionFlags;

            config.Wd.ReducerDLL = wdSettingsParameters.ReducerDLL;
            config.Wd.CookieMaxSize = (uint)wdSettingsParameters.CookieMaxSize;

            ftrc.Log("imeFileRemap = {0}, config.Wd.IMEFileRemap = {1}", imeFileRemap, config.Wd.IMEFileRemap);
            ftrc.Log("modifyUnicode = {0}, config.Wd.ModifyUnicodeKeyboard = {1}", modifyUnicodeKeyboard, config.Wd.ModifyUnicodeKeyboard);
            ftrc.Log("config.Wd.UnicodeInjectionFlag = {0}", config.Wd.UnicodeInjectionFlag);
            ftrc.Log("config.Wd.ReducerDLL = {0}", config.Wd.ReducerDLL);
            ftrc.Log("config.Wd.CookieMaxSize = {0}", config.Wd.CookieMaxSize);

            // validate string to ensure compliance with our driver whitelist
            String reducerDLLUpper = config.Wd.ReducerDLL.ToUpper(CultureInfo.InvariantCulture);
            if (_driverNamesWlHashtable.ContainsKey(reducerDLLUpper.GetHashCode()) && _driverNamesWlHashtable[reducerDLLUpper.GetHashCode()] == reducerDLLUpper)
            {
                ftrc.Log("ReducerDLL '{0}': found in driver whitelist", reducerDLLUpper);
            }
            else
            {
                ftrc.Log(FunctionTraceLevel.Error, "ReducerDLL '{0}': not found driver whitelist", reducerDLLUpper);
                config.Wd.ReducerDLL = "";
            }

            config.Wd.CookieQueryTimeout = (uint)wdSettingsParameters.CookieQueryTimeout;
            config.Wd.MaxLargeLVBMemSize = (UInt32)wdSettingsParameters.MaxLargeLVBMemSize;      // [MaxLargeLVBMemSize (REG_DWORD)]
            config.Wd.MaxLargeLVBMemNum = (UInt32)wdSettingsParameters.MaxLargeLVBMemNum;       // [MaxLargeLVBMemNum (REG_DWORD)]
            // Always 0 here, whatever policy exists for it.
            config.Wd.MaxServerLVB = 0;
            // Cast to 32 bits here and to 16 bits when stored, so only the low 16 bits reach the
            // config.
            uint reducerOverrideMask = (uint)(UInt32)wdSettingsParameters.ReducerOverrideMask;   // [ReducerOverrideMask (REG_DWORD)]

            ftrc.Log("config.Wd.CookieQueryTimeout = {0}", config.Wd.CookieQueryTimeout);
            ftrc.Log("config.Wd.MaxLargeLVBMemSize = {0}", config.Wd.MaxLargeLVBMemSize);
            ftrc.Log("config.Wd.MaxLargeLVBMemNum = {0}", config.Wd.MaxLargeLVBMemNum);
            ftrc.Log("config.Wd.MaxServerLVB = {0}", config.Wd.MaxServerLVB);
            ftrc.Log("ReducerOverrideMask = {0}", reducerOverrideMask);

            // Example: a policy of 0x00012345 is stored as 0x2345.
            config.Wd.ReducerOverrideMask = (UInt16)reducerOverrideMask;

            // set default thinwire flags to 0 - we no longer use flags to configure behavior
            config.Wd.ThinWireFlags = 0;  // this is deprecated - everything is configured through variables now

            // [VCPolicies]
            string str = "";
            // Joins the policy's strings into one NUL-separated block, e.g. "A" and "B" give
            // "A\0B\0". Trim removes only white space, and the NUL is not white space, so the
            // trailing separator stays.
            foreach (string s in wdSettingsParameters.VirtualChannelPriority)
            {
                str += s + '\0';
            }
            // An empty policy list leaves an empty string.
            config.Wd.Priority = str.Trim();                                                    // [ChannelData (REG_MULTI_SZ)]

            str = "";
            foreach (string s in wdSettingsParameters.VirtualChannelBuffering)
            {
                str += s + '\0';
            }
            config.Wd.Buffering = str.Trim();                                                   // [Buffering (REG_MULTI_SZ)]

            config.Wd.TWFlowCtrlTimeout = (UInt32)wdSettingsParameters.TWFlowCtrlTimeout;       // [TDWSFlowControlTimeout] (REG_DWORD)]
            config.Wd.CDMFlowCtrlTimeout = (UInt32)wdSettingsParameters.CDMFlowCtrlTimeout;     // [CDM_FCTimeout]
            ftrc.Log("config.Wd.ThinWireFlags (deprecated) = {0}", config.Wd.ThinWireFlags);
            ftrc.Log("config.Wd.Priority = {0}", config.Wd.Priority);
            ftrc.Log("config.Wd.Buffering = {0}", config.Wd.Buffering);
            ftrc.Log("config.Wd.TWFlowCtrlTimeout = {0}", config.Wd.TWFlowCtrlTimeout);
            ftrc.Log("config.Wd.CDMFlowCtrlTimeout = {0}", config.Wd.CDMFlowCtrlTimeout);

            // [GraphicsPolicies]
            config.Wd.CPMFlowCtrlTimeout = (UInt32)wdSettingsParameters.CPMFlowCtrlTimeout;     // [GFX_FlowCtrlTimeout (REG_DWORD)]

            str = "";
            foreach (string s in wdSettingsParameters.VirtualChannelBandwidthCap)
            {
                str += s + '\0';
            }
            config.Wd.Bandwidth = str.Trim();                                                // [Bandwidth (REG_MULTI_SZ)]
            config.Wd.SessionBandwidthCap = (UInt32)wdSettingsParameters.SessionBandwidthCap;   // [SessionBandwidthCap (REG_DWORD)]
            config.Wd.LineLoadingPercent = (UInt32)wdSettingsParameters.LineLoadingPercent;    // [LineLoadingPercent (REG_DWORD)]
            config.Wd.MaxICAPacketLength = (UInt32)wdSettingsParameters.MaxICAPacketLength;    // [MaxPacketSize (REG_DWORD)]

            ftrc.Log("config.Wd.CPMFlowCtrlTimeout = {0}", config.Wd.CPMFlowCtrlTimeout);
            ftrc.Log("config.Wd.Bandwidth = {0}", config.Wd.Bandwidth);
            ftrc.Log("config.Wd.SessionBandwidthCap = {0}", config.Wd.SessionBandwidthCap);
            ftrc.Log("config.Wd.LineLoadingPercent = {0}", config.Wd.LineLoadingPercent);
            ftrc.Log("config.Wd.MaxICAPacketLength = {0}", config.Wd.MaxICAPacketLength);

            bool congestionMonitoring = wdSettingsParameters.CongestionMonitoring;
            if (congestionMonitoring) {
                config.Wd.CongestionMonitoring = 1;
            }

            config.Wd.V3MediumThresholdKbitsPerSec = (UInt32)wdSettingsParameters.V3MediumThresholdKbitsPerSec;   // [V3MediumThresholdKbitsPerSec (REG_DWORD)]
            config.Wd.V3HeavyThresholdKbitsPerSec = (UInt32)wdSettingsParameters.V3HeavyThresholdKbitsPerSec;     // [V3HeavyThresholdKbitsPerSec (REG_DWORD)]
            config.Wd.ActiveLatencyPeriodInSeconds = (UInt32)wdSettingsParameters.ActiveLatencyPeriodInSeconds;   // [ActiveLatencyPeriodInSeconds (REG_DWORD)]
            config.Wd.DriveOptimizeDisable = (UInt32)wdSettingsParameters.DriveOptimizeDisable;   // [DriveOptimizeDisable (REG_DWORD)]

            ftrc.Log("congestionMonitoring = {0}, config.Wd.CongestionMonitoring = {1}", congestionMonitoring, config.Wd.CongestionMonitoring);
            ftrc.Log("config.Wd.V3MediumThresholdKbitsPerSec = {0}", config.Wd.V3MediumThresholdKbitsPerSec);
            ftrc.Log("config.Wd.V3HeavyThresholdKbitsPerSec = {0}", config.Wd.V3HeavyThresholdKbitsPerSec);
            ftrc.Log("config.Wd.ActiveLatencyPeriodInSeconds = {0}", config.Wd.ActiveLatencyPeriodInSeconds);
            ftrc.Log("config.Wd.DriveOptimizeDisable = {0}", config.Wd.DriveOptimizeDisable);

            // [Directory caching]
            config.Wd.DirectoryCachingTimeoutInMs = (UInt32)wdSettingsParameters.DirectoryCachingTimeoutInMs;

            // [Mouse feedback]
            config.Wd.StartThreshold = (UInt32)wdSettingsParameters.MouseClickStartThreshold;
            config.Wd.StopThreshold = (UInt32)wdSettingsParameters.MouseClickStopThreshold;
            config.Wd.EnableMouseFeedback = (UInt32)wdSettingsParameters.EnableMouseFeedback;

            // [Password Manager queries]
            config.Wd.CredentialsQueryTimeout = (uint)wdSettingsParameters.CredentialsQueryTimeout;

            ftrc.Log("config.Wd.DirectoryCachingTimeoutInMs = {0}", config.Wd.DirectoryCachingTimeoutInMs);
            ftrc.Log("config.Wd.StartThreshold = {0}", config.Wd.StartThreshold);
            ftrc.Log("config.Wd.StopThreshold  = {0}", config.Wd.StopThreshold);
            ftrc.Log("config.Wd.EnableMouseFeedback = {0}", config.Wd.EnableMouseFeedback);
            ftrc.Log("config.Wd.CredentialsQueryTimeout = {0}", config.Wd.CredentialsQueryTimeout);

            // [TDPolicies]

            transportProtocol = (uint)wdSettingsParameters.PicaTdTcpPdClass;     // [TCPProtocol (REG_DWORD)]
            // The transport class is cast from the policy's number into SDCLASS without
            // validation.
            config.Pd[(int)Ioctl.STACK_TD_PD.STACK_TD_PD_ICA].Create.SdClass = (SDCLASS)transportProtocol;
            config.Pd[(int)Ioctl.STACK_TD_PD.STACK_TD_PD_ICA].Create.PdName = wdSettingsParameters.PicaTdTcpPdName;  // [PicaTdTcpPdName (REG_SZ)]
            config.Pd[(int)Ioctl.STACK_TD_PD.STACK_TD_PD_ICA].Create.PdDll = wdSettingsParameters.PicaTdTcpPdDLL;    // [PicaTdTcpPdDLL (REG_SZ)]
            config.Pd[(int)Ioctl.STACK_TD_PD.STACK_TD_PD_ICA].Create.PdFlag = (uint)wdSettingsParameters.PicaTdTcpPdFlag;  // [PicaTdTcpPdFlag (REG_DWORD)]

            ftrc.Log("config.Pd[0].Create.SdClass = {0}", config.Pd[(int)Ioctl.STACK_TD_PD.STACK_TD_PD_ICA].Create.SdClass);
            ftrc.Log("config.Pd[0].Create.PdName = {0}", config.Pd[(int)Ioctl.STACK_TD_PD.STACK_TD_PD_ICA].Create.PdName);
            ftrc.Log("config.Pd[0].Create.PdDll = {0}", config.Pd[(int)Ioctl.STACK_TD_PD.STACK_TD_PD_ICA].Create.PdDll);
            ftrc.Log("config.Pd[0].Create.PdFlag = {0}", config.Pd[(int)Ioctl.STACK_TD_PD.STACK_TD_PD_ICA].Create.PdFlag);

            // [WDSettings]
            config.Pd[(int)Ioctl.STACK_TD_PD.STACK_TD_PD_ICA].Create.OutBufLength = (uint)winstationParameters.WsConfigOutputBufferLength;
            config.Pd[(int)Ioctl.STACK_TD_PD.STACK_TD_PD_ICA].Create.OutBufCount = (uint)winstationParameters.WsConfigOutputBufferCount;
            config.Pd[(int)Ioctl.STACK_TD_PD.STACK_TD_PD_ICA].Create.OutBufDelay = (uint)winstationParameters.WsConfigOutputBufferDelay;         // [WSConfigOutputBufferDelay (REG_DWORD)] "[O]" 
            config.Pd[(int)Ioctl.STACK_TD_PD.STACK_TD_PD_ICA].Create.InteractiveDelay = (uint)winstationParameters.WsConfigInteractiveDelay;    // [WSConfigInteractiveDelay (REG_DWORD)] "[I]" 
            // The default port, used as is only by the main listener.
            config.Pd[(int)Ioctl.STACK_TD_PD.STACK_TD_PD_ICA].Create.PortNumber = (UInt32)icaPolicies.IcaListenerPortNumber;

            ftrc.Log("config.Pd[0].Create.OutBufLength = {0}", config.Pd[(int)Ioctl.STACK_TD_PD.STACK_TD_PD_ICA].Create.OutBufLength);
            ftrc.Log("config.Pd[0].Create.OutBufCount = {0}", config.Pd[(int)Ioctl.STACK_TD_PD.STACK_TD_PD_ICA].Create.OutBufCount);
            ftrc.Log("config.Pd[0].Create.OutBufDelay = {0}", config.Pd[(int)Ioctl.STACK_TD_PD.STACK_TD_PD_ICA].Create.OutBufDelay);
            ftrc.Log("config.Pd[0].Create.InteractiveDelay = {0}", config.Pd[(int)Ioctl.STACK_TD_PD.STACK_TD_PD_ICA].Create.InteractiveDelay);
            ftrc.Log("config.Pd[0].Create.PortNumber = {0}", config.Pd[(int)Ioctl.STACK_TD_PD.STACK_TD_PD_ICA].Create.PortNumber);

            // validate string to ensure compliance with our driver whitelist
            String pdDLLUpper = config.Pd[(int)Ioctl.STACK_TD_PD.STACK_TD_PD_ICA].Create.PdDll.ToUpper(CultureInfo.InvariantCulture);
            if (_driverNamesWlHashtable.ContainsKey(pdDLLUpper.GetHashCode()) && _driverNamesWlHashtable[pdDLLUpper.GetHashCode()] == pdDLLUpper)
            {
                ftrc.Log("PdDll {0}: found in driver whitelist", pdDLLUpper);
            }
            else
            {
                ftrc.Log(FunctionTraceLevel.Error, "PdDll {0}: not found in driver whitelist", pdDLLUpper);
                // The blanked value is overwritten with TdIca by CreateIcaListeners for every
                // listener it builds.
                config.Pd[(int)Ioctl.STACK_TD_PD.STACK_TD_PD_ICA].Create.PdDll = "";
            }

            ftrc.Exit();

            return config;
        }

        /// <summary>
        /// Parses a policy of semicolon-separated entries and keeps the first comma field of each
        /// that parses as an integer. Example: "4100,a; 4101,b;" trims the trailing ';', splits
        /// into "4100,a" and " 4101,b", and yields 4100 and 4101. An entry such as "x,1" is logged
        /// and skipped. The out list is created first, so callers always get a list, possibly
        /// empty.
        /// </summary>
        protected void ParseMultiPortIcaPolicy(string multiPortPolicy, out System.Collections.Generic.List<int> multiPortList)
        {
            FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            multiPortList = new System.Collections.Generic.List<int>();

            ftrc.Log("MultiPort policy : '{0}'", multiPortPolicy);

            // An empty policy returns before any splitting, with an empty list.
            if (multiPortPolicy.Length == 0)
            {
                ftrc.Log("Empty multiPortPolicy string => return empty multiPortList");
                return;
            }

            try
            {
                string[] parts;
                // TrimEnd drops every trailing ';', so ";;" leaves an empty string that splits
                // into one empty part and is logged as an empty entry.
                parts = multiPortPolicy.TrimEnd(';').Split(';');
                if ((parts != null) && (parts.Length > 0))
                {
                    foreach (string part in parts)
                    {
                        string multiPortItem = part.Trim();
                        if (multiPortItem.Length > 0)
                        {
                            // Fields after the first comma are ignored.
                            string[] elements = multiPortItem.Split(',');
                            if ((elements != null) && (elements.Length > 0))
                            {
                                string multiPortString = elements[0].Trim();
                                int port = -1;
                                // TryParse leaves port at 0 when it fails; the value is then
                                // discarded, so only parsed ports reach the list.
                                if (Int32.TryParse(multiPortString, out port))
                                {
                                    ftrc.Log("MultiPort: successfully configured port number: '{0}'", multiPortString);
                                    multiPortList.Add(port);
                                }
                                else
                                {
                                    ftrc.Log(FunctionTraceLevel.Error, "MultiPort: invalid port number string: '{0}'", multiPortString);
                                }
                            }
                            else
                            {
                                ftrc.Log(FunctionTraceLevel.Error, "MultiPort: port string is null or empty");
                            }
                        }
                        else
                        {
                            ftrc.Log(FunctionTraceLevel.Error, "MultiPort: port config is empty");
                        }
                    }
                }
                else
                {
                    ftrc.Log(FunctionTraceLevel.Error, "MultiPort: policy is empty or policy parsing failed");
                }
            }
            catch (Exception ex)
            {
                ftrc.Log(FunctionTraceLevel.Error, "MultiPort: policy parsing failed due to exception: '{0}'", ex.ToString());
                ftrc.Except(ex);
            }

            ftrc.Exit();
        }

        /// <summary>
        /// Runs on the thread the session raises it from. With no IcaDisconnect subscriber it
        /// returns at once; otherwise it waits for session initialization to end before forwarding.
        /// </summary>
        protected void Session_ConnectionBroke(BrokenCnxnArgs args)
        {
            FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            // Forward to above layer
            if (IcaDisconnect != null)
            {
                // In no case should we need to break any connection while the session is not initialized yet
                _sessionInitEvent.WaitOne();

                // Forwarded with the session's own arguments, unchanged.
                IcaDisconnect(args);
            }

            ftrc.Exit();
        }

        /// <summary>
        /// Copies the caller's struct into an unmanaged buffer, so its size and initial values go
        /// to the driver, sends the capability IOCTL, and copies the reply back only on success; on
        /// failure capMsi is left as passed in.
        /// </summary>
        public static bool QueryMultiStreamCapabilities(IcaClientStack stack, ref CAP_MULTI_STREAM_ICA capMsi)
        {
            FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            bool bRet = false;
            // The using block frees the unmanaged buffer on every path, including a failed IOCTL.
            using (UnmanagedBuffer output = UnmanagedBuffer.AllocCopy(capMsi, System.Reflection.MethodBase.GetCurrentMethod()))
            {
                bRet = stack.DeviceIoControl(Ioctl.IOCTL.ICA_STACK_GET_MSI_CAPABILTY_FLAGS, null, output);

                if (bRet)
                {
                    // Reads from offset 0 into the same struct the caller passed by reference.
                    output.ToStructure(0u, ref capMsi);
                }
            }

            ftrc.Exit("Result: {0}", bRet);

            return bRet;
        }

        /// <summary>
        /// Listener callback for main, reliability, WebSockets and SSL connections. A failed accept
        /// posts IncomingConnectionAborted and waits for it, which returns
        /// Listening_IncomingConnection to Listening, destroys the session in the ACR incoming
        /// state, and destroys listeners and session in Connected_AcrIncomingConnection.
        /// </summary>
        protected void ProcessAcceptMainConnection(WSCONFIGW config, ICA_ENDPOINT endpoint, uint endpointLength)
        {
            FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            bool bResult = false;
            bool sessionCreationFailed;

            // true marks a main connection, which is what allows the ACR cookie check.
            bResult = ProcessAcceptConnection(config, endpoint, endpointLength, true, out sessionCreationFailed);
            if (bResult)
            {
                // Remote console connection successful
                // CDE-specific => forward a Start pulse to QTest automation module
                CDE.IcaStressEvent.IcaConnect(uint.MaxValue);
            }
            else
            {
                // Posted on every failure, including those before any incoming-connection event
                // was posted; in states with no aborted transition the event has nothing to act
                // on.
                FsmEventSignalIncomingConnectionAborted evt = new FsmEventSignalIncomingConnectionAborted();
                _fsm.PostQueuedEvent(evt);
                // Blocks this listener thread until the machine has handled the abort.
                evt.ProcessIndicator.WaitOne(Timeout.Infinite);
            }

            // Informational only: the session side has already started its own disconnect.
            if (sessionCreationFailed)
            {
                ftrc.Log(FunctionTraceLevel.Detailed, "Session Created but cancelled during processing of remote console connect event => disconnect (already triggered)");
            }

            ftrc.Exit("Result: {0}", bResult);
        }

        /// <summary>
        /// Listener callback for multi-stream ports; a failure is traced only and the machine gets
        /// no aborted event.
        /// </summary>
        protected void ProcessAcceptMsiConnnection(WSCONFIGW config, ICA_ENDPOINT endpoint, uint endpointLength)
        {
            FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            bool bResult = false;
            bool sessionCreationFailed;

            // false excludes these connections from the ACR cookie check.
            bResult = ProcessAcceptConnection(config, endpoint, endpointLength, false, out sessionCreationFailed);
            if (bResult)
            {
                // Remote console connection successful
                ftrc.Log(FunctionTraceLevel.Detailed, "MSI Session Created.");
            }

            ftrc.Exit("Result: {0}", bResult);
        }

        /// <summary>
        /// Accepts one connection: opens a connection and client stack, completes the accept, tells
        /// the machine, then asks the session manager to create or resume the session. With no
        /// session present any accepted connection goes ahead; with a session present only a main
        /// connection validated by the permanent-listening ACR check goes ahead, and every other
        /// one is disposed and refused. Returns the session manager's result.
        /// </summary>
        protected bool ProcessAcceptConnection(WSCONFIGW config, ICA_ENDPOINT endpoint, uint endpointLength, bool bMainConnection, out bool sessionCreationFailed)
        {
            FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            // Blocks until the console session is ready, before taking the connection lock.
            Singleton<SessionManager>.Instance.WaitForConsoleSessionReadyEvent();
            // Assigned first so every early return leaves the out value defined.
            sessionCreationFailed = false;

            bool bRet = false;
            bool bIsValidAcrPermanentListeningConnection = false;

            IcaConnection icaConnection = null;
            IcaClientStack icaClientStack = null;
            System.Net.IPAddress remoteIPAddr = null;

            // Held for the whole attempt, including the waits on the machine and the session
            // manager, so connection attempts run one after another.
            lock (_connectionAttemptsLock)
            {
                // Normally we should not encounter a second RemoteConsle connection event while the first connection attempt is successful and ongoing...
                // There are however cases where a first RemoteConsole connection event will occur twice and plus the connection already exists:
                // 1/ ICA 2nd connection scenario on XA6.5: first connection for data (in this case SR connection not used) and second for remoting (the second event happen after the first connection has completed...
                // 2/ Bad random connection assignation by the DTS server

                // Connection attempt while not closing
                using (LockedItem<IcaSession> lockedSession = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                {
                    // A session already in the slot marks this as a possible reconnection; the
                    // flag set below does not yet mean the connection is valid.
                    if (lockedSession != null && lockedSession.Item != null)
                    {
                        ftrc.Log(FunctionTraceLevel.Detailed, "Found already existing IcaSession object (expected)");
                        // From here the connection must pass the ACR check below or be refused.
                        bIsValidAcrPermanentListeningConnection = true;
                    }
                }

                // This call effectively creates our local ICA connection object
                icaConnection = IcaConnection.Create(false);
                // A null result means nothing was created, so there is nothing to dispose.
                if (icaConnection != null)
                {
                    // Open this connection's IcaClientStack object

                    icaClientStack = IcaClientStack.OpenStack(icaConnection);
                    // On failure only the connection exists and is disposed.
                    if (icaClientStack != null)
                    {
                        // Complete the connection accept
                        if (icaClientStack.ConnectionAccept(config, endpoint, 140))
                        {
                            bRet = true;
                        }
                        else
                        {
                            ftrc.Log(FunctionTraceLevel.Error, "Stack ConnectionAccept failed => discard incoming connection");
                            icaConnection.Dispose();
                            icaConnection = null;
                            icaClientStack.Dispose();
                            icaClientStack = null;
                        }
                    }
                    else
                    {
                        ftrc.Log(FunctionTraceLevel.Error, "Failed to open IcaClientStack => discard incoming connection");
                        icaConnection.Dispose();
                        icaConnection = null;
                    }
                }
                else
                {
                    ftrc.Log(FunctionTraceLevel.Error, "Failed to create IcaConnection => discard incoming connection");
                }

                // Any failure above has already disposed and nulled what it created, so this
                // return leaks nothing.
                if (icaConnection == null || icaClientStack == null || bRet == false)
                {
                    ftrc.Exit("Result: {0}", false);
                    return false;
                }

                // Written only by the machine handler's answer in the ACR path; stays false in
                // every other case.
                bool bValidAcrPermanentListeningConnection = false;

                // Secondary connections and main connections without ACR skip the machine entirely
                // and are refused below.
                if (bIsValidAcrPermanentListeningConnection)
                {
                    // Only Connected_AcrPermanentListening can answer true; Connected and
                    // transient listening answer false, and other states leave the default false.
                    if (bMainConnection && Acr.Enabled)
                    {
                        // Completed here, before the machine inspects the client data and reads
                        // the cookie.
                        if (!icaClientStack.ConnectionAcceptComplete())
                        {
                            ftrc.Log(FunctionTraceLevel.Verbose, "Stack ConnectionAcceptComplete failed (expected if secondary MSI connection) => discard incoming connection");
                            icaConnection.Dispose();
                            icaConnection = null;
                            icaClientStack.Dispose();
                            icaClientStack = null;
                            ftrc.Exit("Result: {0}", false);
                            return false;
                        }
                        // The machine thread may spend up to about sixty seconds in this handler
                        // waiting for the old session to clean up, and this thread waits for all
                        // of it.
                        FsmEventSignalIncomingConnection evt = new FsmEventSignalIncomingConnection(icaConnection, icaClientStack);
                        _fsm.PostQueuedEvent(evt);
                        evt.ProcessIndicator.WaitOne(Timeout.Infinite);
                        // True only after the machine has validated the cookie, disconnected and
                        // destroyed the old session.
                        bValidAcrPermanentListeningConnection = evt.ValidAcrPermanentListeningConnection;
                    }
                    else
                    {
                        ftrc.Log(FunctionTraceLevel.Detailed, "MainConnection: {0} ACR enabled: {1}", bMainConnection, Acr.Enabled);
                    }
                    // Not valid: both objects are disposed, the existing session is kept and the
                    // attempt ends with false.
                    if (bValidAcrPermanentListeningConnection)
                    {
                        // do nothing further for valid ACR connection on permanent listening
                    }
                    else
                    {
                        // clean-up and fail
                        if (icaClientStack != null)
                        {
                            icaClientStack.Dispose();
                            icaClientStack = null;
                        }
                        if (icaConnection != null)
                        {
                            icaConnection.Dispose();
                            icaConnection = null;
                        }
                        ftrc.Log(FunctionTraceLevel.Detailed, "Found existing session (connection already established) => closing second pending connection");
                        ftrc.Exit("Result: {0}", false);
                        return false;
                    }
                }
                else
                {
                    // New connection with no session: moves Listening to
                    // Listening_IncomingConnection or transient listening to its incoming state;
                    // the handler's answer is not read on this path.
                    FsmEventSignalIncomingConnection evt = new FsmEventSignalIncomingConnection(icaConnection, icaClientStack);
                    _fsm.PostQueuedEvent(evt);
                    evt.ProcessIndicator.WaitOne(Timeout.Infinite);
                }

                // We are now connected => create the session! (NOT in async mode, we really need to wait for the session to return its result back
                // (or the session would have just been created once the teardown would occur...)
                if (!bIsValidAcrPermanentListeningConnection)
                {
                    // When the address cannot be parsed remoteIPAddr stays null and is still
                    // passed on.
                    if (endpoint.ToIPAddress(out remoteIPAddr))
                    {
                        ftrc.Log(FunctionTraceLevel.Detailed, "Incoming session request from: {0}", remoteIPAddr.ToString());
                    }
                    else
                    {
                        ftrc.Log(FunctionTraceLevel.Error, "Unable to parse remote address from Transport Driver");
                    }
                    // Fills bRet and sessionCreationFailed; the false argument marks a new
                    // connection rather than an ACR reconnection.
                    Singleton<SessionManager>.Instance.NotifyAllRemoteConsoleConnect(icaConnection, icaClientStack, remoteIPAddr, false, out bRet, out sessionCreationFailed);
                }
                else // (bIsValidAcrPermanentListeningConnection)
                {
                    if (endpoint.ToIPAddress(out remoteIPAddr))
                    {
                        ftrc.Log(FunctionTraceLevel.Detailed, "Incoming (ACR permanent listening) session request from: {0}", remoteIPAddr.ToString());
                    }
                    else
                    {
                        ftrc.Log(FunctionTraceLevel.Error, "Unable to parse remote address from Transport Driver");
                    }
                    // true tells the session manager this connection resumes the existing session.
                    Singleton<SessionManager>.Instance.NotifyAllRemoteConsoleConnect(icaConnection, icaClientStack, remoteIPAddr, true, out bRet, out sessionCreationFailed);
                }
                // On failure this method disposes the stack and connection it created, so the
                // session manager must not dispose them too.
                if (!bRet)
                {
                    ftrc.Log(FunctionTraceLevel.Error, "Session creation failed (from session FSM processing RemoteConsoleConnect event)");
                    if (icaClientStack != null)
                    {
                        icaClientStack.Dispose();
                    }
                    if (icaConnection != null)
                    {
                        icaConnection.Dispose();
                    }
                    // We do NOT call Stop() here because we call Stop() within RemoteConsoleConnect() exception handling.
                    // Stop() while processing of RC_CONNECT event would lead FSM exception with reentrancy issues !
                    // Shutdown() is also NOT called as this would led deadlock on _fsmShutdownEvent event
                    ftrc.Exit("Result: {0}", false);
                    return false;
                }
            } // End of lock(_connectionAttemptsLock)

            ftrc.Exit("Result: {0}", bRet);

            return bRet;
        }

        /// <summary>
        /// Passed only to the main listener; it traces the abort and does nothing else.
        /// </summary>
        protected void WaitConnnectionAborted(WSCONFIGW config, ICA_ENDPOINT endpoint, uint endpointLength)
        {
            FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            ftrc.Exit();
        }

        /// <summary>
        /// Machine-thread only. Disposes the session in the slot while holding the slot's lock,
        /// then clears the slot; returns true even when no session existed.
        /// </summary>
        protected bool DestroyIcaSession()
        {
            FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            bool bRet = false;

            // As with listeners, -1 before Startup or after Shutdown makes this refuse on every
            // thread.
            if (_fsmThreadId == Thread.CurrentThread.ManagedThreadId)
            {
                // Still need to dispose of the session
                using (LockedItem<IcaSession> lockedSession = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                {
                    if (lockedSession != null && lockedSession.Item != null)
                    {
                        // The container lock is held during Dispose, so no other thread can fetch
                        // the session while it is being torn down.
                        lockedSession.Item.Dispose();
                    }
                    else
                    {
                        // This condition is expected with multiple pending RemoteConsole connection batching and then DisconnectAll has follwed => no more available session while trying to disconnect all
                        ftrc.Log(FunctionTraceLevel.Detailed, "Unable to retrieve IcaSession object while attempting to close listener (expected)");
                    }
                }
                // Cleared after the locked item is released, in both branches.
                Singleton<LockedContainer<IcaSession>>.Instance.SetItem(null);

                bRet = true;
            }
            else
            {
                ftrc.Log(FunctionTraceLevel.Error, "Invalid calling thread: current thread ID: {0} expected FSM thread ID: {1}", Thread.CurrentThread.ManagedThreadId, _fsmThreadId);
            }

            ftrc.Exit("Result: {0}", bRet);

            return bRet;
        }

        // State/events operations

        protected void UpdateState(StackState newState, ListenSubstate newListenSubstate)
        {
            // Sets the listen substate on every call, but updates State, the wait handles, WMI and
            // the external components only when State itself changes. Example: Listening to
            // Listening_AcrTransientListening changes the substate from Normal to Acr while State
            // stays Listening, so no notification is sent.
            FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose, "State: {0} ListenSubstate: {1}", newState, newListenSubstate);

            bool bSendStateNotification = false;
            bool lockTaken = false;
            try
            {
                // The lockTaken form lets the finally block release the lock only if it was
                // actually acquired.
                Monitor.Enter(_lock, ref lockTaken);

                if (newState == StackState.Listening)
                {
                    _listenSubstate = newListenSubstate;
                }
                else
                {
                    _listenSubstate = ListenSubstate.Undefined;
                }
                // Read through the property, which locks again; reentrant locking makes this fine
                // on the same thread.
                if (newState != State)
                {
                    ftrc.Log("Current: {0} New: {1}", State, newState);
                    State = newState;
                    bSendStateNotification = true;
                    // Runs under _lock, so State and the wait handles change together for any
                    // thread that checks State.
                    UpdateStateEvents();
                    UpdateWMI();
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(_lock);
                }
            }

            // The print manager, hot cache and state manager are called after _lock is released,
            // so they run without this manager's lock held.
            if (bSendStateNotification)
            {
                // Inform print manager about stack state
                Singleton<PrintManager>.Instance.SetStackState(newState);

                // Inform HotCache of current stack state
                Singleton<HotCache>.Instance.State = newState;

                // Inform state controller about stack state
                Singleton<Obrotro.Portica.StateManager>.Instance.SetStackState(newState, newListenSubstate);
            }

            ftrc.Exit();
        }

        protected void UpdateExtendedState(ExtendedStackState newExtendedState)
        {
            // Unlike UpdateState, it sends no notifications; the extended state is visible only
            // through the ExtendedState property and traces.
            FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose, "ExtendedState: {0}", newExtendedState);

            bool lockTaken = false;
            try
            {
                Monitor.Enter(_lock, ref lockTaken);

                // Compares before assigning so repeated entries into the same state leave no trace
                // noise.
                if (newExtendedState != ExtendedState)
                {
                    ftrc.Log("Current: {0} New: {1}", ExtendedState, newExtendedState);
                    ExtendedState = newExtendedState;
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(_lock);
                }
            }

            ftrc.Exit();
        }

        protected void UpdateStateEvents()
        {
            // Called with _lock held from UpdateState; after it returns exactly one of the four
            // handles is set.
            switch (State)
            {
                case StackState.Connected:
                    _stateIsConnected.Set();
                    _stateIsIdle.Reset();
                    _stateIsListening.Reset();
                    _stateIsShutdown.Reset();
                    break;
                case StackState.Idle:
                    _stateIsConnected.Reset();
                    _stateIsIdle.Set();
                    _stateIsListening.Reset();
                    _stateIsShutdown.Reset();
                    break;
                case StackState.Listening:
                    _stateIsConnected.Reset();
                    _stateIsIdle.Reset();
                    _stateIsListening.Set();
                    _stateIsShutdown.Reset();
                    break;
                case StackState.Shutdown:
                    _stateIsConnected.Reset();
                    _stateIsIdle.Reset();
                    _stateIsListening.Reset();
                    _stateIsShutdown.Set();
                    break;
            }
        }

        protected void UpdateWMI()
        {
            // Publishes the numeric State and the substate to the "StackManager" WMI metric; any
            // exception is traced and swallowed, so a WMI failure never interrupts a transition.
            FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            try
            {
                // Called from UpdateState while _lock is held, so the substate read here is the
                // one just written.
                Obrotro_ICAService wmiMetric = Singleton<WmiMetricRepository>.Instance.GetMetric<Obrotro_ICAService>("StackManager");
                wmiMetric.StackState = (int)State;
                wmiMetric.ListenSubState = (int)_listenSubstate;
                Singleton<WmiMetricRepository>.Instance.UpdateMetric<Obrotro_ICAService>(wmiMetric);
            }
            catch (Exception ex)
            {
                ftrc.Except(ex);
                ftrc.Log(FunctionTraceLevel.Error, "Failed with exception: '{0}'", ex.Message);
            }
            ftrc.Exit();
        }

        protected static int TimeoutToInt(uint timeout)
        {
            // Unchecked cast: values up to Int32.MaxValue keep their meaning, e.g. 5000 stays
            // 5000, and uint.MaxValue becomes -1, which is Timeout.Infinite.
            int intTimeout = (int)timeout;
            // Other wrapped values are clamped: 3000000000 wraps to -1294967296 and becomes
            // Int32.MaxValue, about 24.8 days, the largest value Timer.Change accepts.
            if (intTimeout < 0 && intTimeout != Timeout.Infinite)
            {
                intTimeout = Int32.MaxValue;
            }
            return intTimeout;
        }

        // Finite State Machine

        protected enum StateIdsEnum
        {
            /// <summary>
            /// Starts at 1 and follows ExtendedStackState's order, which UpdateExtendedState's
            /// direct cast relies on.
            /// </summary>
            Connected = 1,
            Connected_AcrPermanentListening,
            Connected_AcrIncomingConnection,
            Listening,
            Listening_IncomingConnection,
            Listening_AcrTransientListening,
            Listening_AcrIncomingConnection,
            Idle,
            Shutdown,
        }

        protected enum EventIdsEnum
        {
            /// <summary>
            /// DiscardInapplicableFsmEventsDuringAcrReconnection matches queued events against
            /// these values.
            /// </summary>
            RequestStartup = 0,
            RequestShutdown,
            RequestStartListeners,
            RequestStartAcrTransientListening,
            RequestStartAcrPermanentListening,
            RequestAdjustListenersTimeout,
            RequestStop,
            RequestStopListeners,
            RequestStopListenersWithDelay,
            RequestStopIcaSession,

            SignalIncomingConnection,
            SignalIncomingConnectionAborted,

            SignalConnected,
            SignalConnectedWithAcrEnabled,
            SignalDisconnected,

            SignalListenTimerFired,
            SignalStopListenersWithDelayTimerFired,
        }

        /// <summary>
        /// Pairs each numeric state with its enum type for the framework; GenericStateEntryHandler
        /// switches on the number.
        /// </summary>
        protected class StateIds
        {
            public StateIds()
            {
            }

            /// <summary>
            /// Shared static ids, so every machine instance uses the same values.
            /// </summary>
            public static readonly FsmStateId Connected = new FsmStateId((int)StateIdsEnum.Connected, typeof(StateIdsEnum)); // Internal just after attempting to create the session
            public static readonly FsmStateId Connected_AcrPermanentListening = new FsmStateId((int)StateIdsEnum.Connected_AcrPermanentListening, typeof(StateIdsEnum));
            public static readonly FsmStateId Connected_AcrIncomingConnection = new FsmStateId((int)StateIdsEnum.Connected_AcrIncomingConnection, typeof(StateIdsEnum));
            public static readonly FsmStateId Listening = new FsmStateId((int)StateIdsEnum.Listening, typeof(StateIdsEnum)); // Default but standard
            public static readonly FsmStateId Listening_IncomingConnection = new FsmStateId((int)StateIdsEnum.Listening_IncomingConnection, typeof(StateIdsEnum));
            public static readonly FsmStateId Listening_AcrTransientListening = new FsmStateId((int)StateIdsEnum.Listening_AcrTransientListening, typeof(StateIdsEnum));
            public static readonly FsmStateId Listening_AcrIncomingConnection = new FsmStateId((int)StateIdsEnum.Listening_AcrIncomingConnection, typeof(StateIdsEnum));
            public static readonly FsmStateId Idle = new FsmStateId((int)StateIdsEnum.Idle, typeof(StateIdsEnum)); // Nothing to do, but already initialized
            public static readonly FsmStateId Shutdown = new FsmStateId((int)StateIdsEnum.Shutdown, typeof(StateIdsEnum));
        }

        protected class EventIds
        {
            public EventIds()
            {
            }

            /// <summary>
            /// One id per event class below; a class carries the id of its request or signal.
            /// </summary>
            public static readonly FsmEventId RequestStartup = new FsmEventId((int)EventIdsEnum.RequestStartup, typeof(EventIdsEnum));
            public static readonly FsmEventId RequestShutdown = new FsmEventId((int)EventIdsEnum.RequestShutdown, typeof(EventIdsEnum));
            public static readonly FsmEventId RequestStartListeners = new FsmEventId((int)EventIdsEnum.RequestStartListeners, typeof(EventIdsEnum));
            public static readonly FsmEventId RequestStartAcrTransientListening = new FsmEventId((int)EventIdsEnum.RequestStartAcrTransientListening, typeof(EventIdsEnum));
            public static readonly FsmEventId RequestStartAcrPermanentListening = new FsmEventId((int)EventIdsEnum.RequestStartAcrPermanentListening, typeof(EventIdsEnum));
            public static readonly FsmEventId RequestAdjustListenersTimeout = new FsmEventId((int)EventIdsEnum.RequestAdjustListenersTimeout, typeof(EventIdsEnum));
            public static readonly FsmEventId RequestStop = new FsmEventId((int)EventIdsEnum.RequestStop, typeof(EventIdsEnum));
            public static readonly FsmEventId RequestStopListeners = new FsmEventId((int)EventIdsEnum.RequestStopListeners, typeof(EventIdsEnum));
            public static readonly FsmEventId RequestStopListenersWithDelay = new FsmEventId((int)EventIdsEnum.RequestStopListenersWithDelay, typeof(EventIdsEnum));
            public static readonly FsmEventId RequestStopIcaSession = new FsmEventId((int)EventIdsEnum.RequestStopIcaSession, typeof(EventIdsEnum));
            public static readonly FsmEventId SignalIncomingConnection = new FsmEventId((int)EventIdsEnum.SignalIncomingConnection, typeof(EventIdsEnum));
            public static readonly FsmEventId SignalIncomingConnectionAborted = new FsmEventId((int)EventIdsEnum.SignalIncomingConnectionAborted, typeof(EventIdsEnum));
            public static readonly FsmEventId SignalConnected = new FsmEventId((int)EventIdsEnum.SignalConnected, typeof(EventIdsEnum));
            public static readonly FsmEventId SignalConnectedWithAcrEnabled = new FsmEventId((int)EventIdsEnum.SignalConnectedWithAcrEnabled, typeof(EventIdsEnum));
            public static readonly FsmEventId SignalDisconnected = new FsmEventId((int)EventIdsEnum.SignalDisconnected, typeof(EventIdsEnum));
            public static readonly FsmEventId SignalListenTimerFired = new FsmEventId((int)EventIdsEnum.SignalListenTimerFired, typeof(EventIdsEnum));
            public static readonly FsmEventId SignalStopListenersWithDelayTimerFired = new FsmEventId((int)EventIdsEnum.SignalStopListenersWithDelayTimerFired, typeof(EventIdsEnum));
        }

        /// <summary>
        /// Result stays false unless a transition handler sets it; callers read it only after the
        /// event's ProcessIndicator is signalled.
        /// </summary>
        protected class FsmEventRequestStartup : FsmWaitableEvent
        {
            private bool _bResult;

            public FsmEventRequestStartup()
                : base(EventIds.RequestStartup)
            {
            }

            /// <summary>
            /// Set to true only by Shutdown_OnRequestStartup.
            /// </summary>
            public bool Result { get { return _bResult; } set { _bResult = value; } }
        }

        protected class FsmEventRequestShutdown : FsmWaitableEvent
        {
            private bool _bResult;

            public FsmEventRequestShutdown()
                : base(EventIds.RequestShutdown)
            {
            }

            public bool Result { get { return _bResult; } set { _bResult = value; } }
        }

        /// <summary>
        /// The timeout is carried as uint and converted with TimeoutToInt when the listen timer is
        /// armed.
        /// </summary>
        protected class FsmEventRequestStartListeners : FsmWaitableEvent
        {
            private uint _timeout;
            private bool _bResult;

            public FsmEventRequestStartListeners(uint timeout)
                : base(EventIds.RequestStartListeners)
            {
                _timeout = timeout;
            }

            /// <summary>
            /// Named Timeout, it hides System.Threading.Timeout inside this class, which is why
            /// code here writes System.Threading names only outside it.
            /// </summary>
            public uint Timeout { get { return _timeout; } }
            public bool Result { get { return _bResult; } set { _bResult = value; } }
        }

        protected class FsmEventRequestStartAcrTransientListening : FsmWaitableEvent
        {
            private uint _timeout;
            private bool _bResult;

            public FsmEventRequestStartAcrTransientListening(uint timeout)
                : base(EventIds.RequestStartAcrTransientListening)
            {
                _timeout = timeout;
            }

            public uint Timeout { get { return _timeout; } }
            public bool Result { get { return _bResult; } set { _bResult = value; } }
        }

        protected class FsmEventRequestStartAcrPermanentListening : FsmWaitableEvent
        {
            private bool _bResult;

            public FsmEventRequestStartAcrPermanentListening()
                : base(EventIds.RequestStartAcrPermanentListening)
            {
            }

            public bool Result { get { return _bResult; } set { _bResult = value; } }
        }

        protected class FsmEventRequestAdjustListenersTimeout : FsmWaitableEvent
        {
            private uint _timeout;
            private bool _bResult;

            public FsmEventRequestAdjustListenersTimeout(uint timeout)
                : base(EventIds.RequestAdjustListenersTimeout)
            {
                _timeout = timeout;
            }

            public uint Timeout { get { return _timeout; } }
            public bool Result { get { return _bResult; } set { _bResult = value; } }
        }

        protected class FsmEventRequestStop : FsmWaitableEvent
        {
            private bool _bResult;

            public FsmEventRequestStop()
                : base(EventIds.RequestStop)
            {
            }

            public bool Result { get { return _bResult; } set { _bResult = value; } }
        }

        protected class FsmEventRequestStopListeners : FsmWaitableEvent
        {
            private bool _bResult;

            public FsmEventRequestStopListeners()
                : base(EventIds.RequestStopListeners)
            {
            }

            public bool Result { get { return _bResult; } set { _bResult = value; } }
        }

        /// <summary>
        /// Carries the delay and whether permanent ACR listening should follow once the listeners
        /// are gone.
        /// </summary>
        protected class FsmEventRequestStopListenersWithDelay : FsmWaitableEvent
        {
            private uint _delay;
            private bool _bStartAcrPermanentListening;
            private bool _bResult;

            /// <summary>
            /// Leaves the flag false, so this form never queues a permanent listening request.
            /// </summary>
            public FsmEventRequestStopListenersWithDelay(uint delay)
                : base(EventIds.RequestStopListenersWithDelay)
            {
                _delay = delay;
            }

            public FsmEventRequestStopListenersWithDelay(uint delay, bool bStartAcrPermanentListening)
                : base(EventIds.RequestStopListenersWithDelay)
            {
                _delay = delay;
                _bStartAcrPermanentListening = bStartAcrPermanentListening;
            }

            public uint Delay { get { return _delay; } }
            public bool StartAcrPermanentListening { get { return _bStartAcrPermanentListening; } }
            public bool Result { get { return _bResult; } set { _bResult = value; } }
        }

        protected class FsmEventRequestStopIcaSession : FsmWaitableEvent
        {
            private bool _bResult;

            public FsmEventRequestStopIcaSession()
                : base(EventIds.RequestStopIcaSession)
            {
            }

            public bool Result { get { return _bResult; } set { _bResult = value; } }
        }

        /// <summary>
        /// Carries the accepted connection and client stack to the machine, which may inspect the
        /// client data and cookie.
        /// </summary>
        protected class FsmEventSignalIncomingConnection : FsmWaitableEvent
        {
            protected IcaConnection _connection;
            protected IcaClientStack _stack;
            /// <summary>
            /// Output field: written by the state handler, read by ProcessAcceptConnection after
            /// the wait.
            /// </summary>
            protected bool _bValidAcrPermanentListeningConnection;

            public FsmEventSignalIncomingConnection(IcaConnection connection, IcaClientStack stack)
                : base(EventIds.SignalIncomingConnection)
            {
                _connection = connection;
                _stack = stack;
            }

            public IcaConnection Connection { get { return _connection; } }
            public IcaClientStack Stack { get { return _stack; } }
            public bool ValidAcrPermanentListeningConnection { get { return _bValidAcrPermanentListeningConnection; } set { _bValidAcrPermanentListeningConnection = value; } }
        }

        protected class FsmEventSignalIncomingConnectionAborted : FsmWaitableEvent
        {
            private bool _bResult;

            public FsmEventSignalIncomingConnectionAborted()
                : base(EventIds.SignalIncomingConnectionAborted)
            {
            }

            public bool Result { get { return _bResult; } set { _bResult = value; } }
        }

        protected class FsmEventSignalConnected : FsmWaitableEvent
        {
            private bool _bResult;

            public FsmEventSignalConnected()
                : base(EventIds.SignalConnected)
            {
            }

            public bool Result { get { return _bResult; } set { _bResult = value; } }
        }

        protected class FsmEventSignalConnectedWithAcrEnabled : FsmWaitableEvent
        {
            private bool _bResult;

            public FsmEventSignalConnectedWithAcrEnabled()
                : base(EventIds.SignalConnectedWithAcrEnabled)
            {
            }

            public bool Result { get { return _bResult; } set { _bResult = value; } }
        }

        protected class FsmEventSignalDisconnected : FsmWaitableEvent
        {
            private bool _bResult;

            public FsmEventSignalDisconnected()
                : base(EventIds.SignalDisconnected)
            {
            }

            public bool Result { get { return _bResult; } set { _bResult = value; } }
        }

        /// <summary>
        /// Posted by ListenTimerCallback without waiting; it has no result.
        /// </summary>
        protected class FsmEventSignalListenTimerFired : FsmWaitableEvent
        {
            public FsmEventSignalListenTimerFired()
                : base(EventIds.SignalListenTimerFired)
            {
            }
        }

        protected class FsmEventSignalStopListenersWithDelayTimerFired : FsmWaitableEvent
        {
            public FsmEventSignalStopListenersWithDelayTimerFired()
                : base(EventIds.SignalStopListenersWithDelayTimerFired)
            {
            }
        }

        /// <summary>
        /// The state machine behind StackManager. Its handlers run on the machine thread and call
        /// back into the owner; its three one-shot timers run on thread-pool threads and reach the
        /// machine by posting events, except AutoListenTimerCallback, which also reads the current
        /// state directly.
        /// </summary>
        protected class Fsm : FsmActiveFsm, IDisposable
        {
            /// <summary>
            /// Back reference used by every handler to reach listeners, session and state updates.
            /// </summary>
            protected StackManager _owner = null;

            /// <summary>
            /// Listening timeout, armed by start and adjust handlers and disarmed when leaving the
            /// listening states.
            /// </summary>
            protected Timer _listenTimer;
            protected Timer _stopListenersWithDelayTimer;
            /// <summary>
            /// Armed for 10 ms on entering Idle while auto-listen is on.
            /// </summary>
            protected Timer _autoListenTimer;
            /// <summary>
            /// Written when a delayed-stop request is processed on the machine thread and read by
            /// the timer callback on a pool thread.
            /// </summary>
            protected bool _bStartAcrPermanentListening;
            private bool _alreadyDisposed = false;

            /// <summary>
            /// The string names the machine for the framework.
            /// </summary>
            public Fsm(StackManager owner)
                : base("StackManagerFsm")
            {
                _owner = owner;

                // All three timers are created disarmed (Infinite due time and period) and are
                // armed only by handlers.
                _listenTimer = new Timer(ListenTimerCallback, null, Timeout.Infinite, Timeout.Infinite);

                _stopListenersWithDelayTimer = new Timer(StopListenersWithDelayTimerCallback, null, Timeout.Infinite, Timeout.Infinite);

                _autoListenTimer = new Timer(AutoListenTimerCallback, null, Timeout.Infinite, Timeout.Infinite);
            }

            /// <summary>
            /// Disarms each timer before disposing it so no callback is started afterwards; the
            /// flag makes a second call skip the timers while still calling the base.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (!_alreadyDisposed)
                {
                    if (disposing)
                    {
                        if (_listenTimer != null)
                        {
                            _listenTimer.Change(Timeout.Infinite, Timeout.Infinite);
                            _listenTimer.Dispose();
                        }
                        if (_stopListenersWithDelayTimer != null)
                        {
                            _stopListenersWithDelayTimer.Change(Timeout.Infinite, Timeout.Infinite);
                            _stopListenersWithDelayTimer.Dispose();
                        }
                        if (_autoListenTimer != null)
                        {
                            _autoListenTimer.Change(Timeout.Infinite, Timeout.Infinite);
                            _autoListenTimer.Dispose();
                        }
                    }
                    _alreadyDisposed = true;
                }

                // Called on every call, including repeats, leaving repeat handling to the base
                // class.
                base.Dispose(disposing);
            }

            // State machine structure
            //
            //             ---Shutdown<--
            //            /      ^      \
            //           /       |       \
            //          /        |        \
            //         /         v         \
            //        |          +---->Idle<---+
            //        |                 ^     |
            //        v                 |     |
            //    Listening  +----------+-----+
            //        ^      |          |     |
            //        |      |          |     |
            //        |      v          |     v
            //        | Listening    Listening
            //        |_IncomingConn   _AcrTrans
            //        |        ^       Listening
            //        |        |       _AcrIncomConn
            //        |        |
            //        |        |
            //        |        v
            //        +------Connected----+
            //               ^            |
            //               |            |
            //               v            v
            //            Connected    Connected
            //             _AcrPerm     _AcrIncomConn
            //             Listening

            public override void InitializeStates()
            {
                // Declares the nine states and, for each, the events it accepts with the handler
                // to run and the target states; any other event falls to the state's default
                // handler.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                // Generic_OnDefaultTransition is every state's default handler: it reports success
                // and sets no Result, so a waiting caller sees false.
                FsmState stShutdown = new FsmState(StateIds.Shutdown, Generic_OnDefaultTransition);
                FsmState stIdle = new FsmState(StateIds.Idle, Generic_OnDefaultTransition);
                FsmState stListening = new FsmState(StateIds.Listening, Generic_OnDefaultTransition);
                FsmState stListeningIncomingConnection = new FsmState(StateIds.Listening_IncomingConnection, Generic_OnDefaultTransition);
                FsmState stListeningAcrTransientListening = new FsmState(StateIds.Listening_AcrTransientListening, Generic_OnDefaultTransition);
                FsmState stListeningAcrIncomingConnection = new FsmState(StateIds.Listening_AcrIncomingConnection, Generic_OnDefaultTransition);
                FsmState stConnected = new FsmState(StateIds.Connected, Generic_OnDefaultTransition);
                FsmState stConnectedAcrPermanentListening = new FsmState(StateIds.Connected_AcrPermanentListening, Generic_OnDefaultTransition);
                FsmState stConnectedAcrIncomingConnection = new FsmState(StateIds.Connected_AcrIncomingConnection, Generic_OnDefaultTransition);

                // Shutdown state

                stShutdown.AddTransitionFn(EventIds.RequestStartup, Shutdown_OnRequestStartup, stIdle);

                // Idle state

                stIdle.EntryHandler = Idle_EntryHandler;
                // Entering Idle may arm the auto-listen timer; leaving it disarms that timer.
                stIdle.LeaveHandler = Idle_LeaveHandler;

                // Idle accepts only shutdown, the two listening starts and disconnect signals.
                stIdle.AddTransitionFn(EventIds.RequestShutdown, Generic_OnRequestShutdown, stShutdown);
                // Starting from Idle creates listeners; Idle is also listed as a target for when
                // the start fails.
                stIdle.AddTransitionFn(EventIds.RequestStartListeners, Idle_OnRequestStartListeners, stListening, stIdle);
                stIdle.AddTransitionFn(EventIds.RequestStartAcrTransientListening, Idle_OnRequestStartAcrTransientListening, stListeningAcrTransientListening, stIdle);
                // Disconnect signals keep each state as it is and only answer true.
                stIdle.AddTransitionFn(EventIds.SignalDisconnected, Generic_OnSignalDisconnected, stIdle);

                // Listening state

                stListening.EntryHandler = Listening_EntryHandler;
                // The listening entry and leave handlers report start and stop to the stress event
                // hooks only when crossing into or out of the four listening states.
                stListening.LeaveHandler = Listening_LeaveHandler;

                stListening.AddTransitionFn(EventIds.RequestShutdown, Generic_OnRequestShutdown, stShutdown);
                // Restarting while already listening rebuilds every listener and re-arms the
                // timer.
                stListening.AddTransitionFn(EventIds.RequestStartListeners, Generic_Listening_OnRequestStartListeners, stListening, stIdle);
                stListening.AddTransitionFn(EventIds.RequestAdjustListenersTimeout, Generic_OnRequestAdjustListenersTimeout, stListening);
                stListening.AddTransitionFn(EventIds.RequestStop, Generic_OnRequestStop, stIdle);
                stListening.AddTransitionFn(EventIds.RequestStopListeners, Generic_OnRequestStopListeners, stIdle);
                // A delayed stop keeps listening until its timer event arrives, then goes Idle.
                stListening.AddTransitionFn(EventIds.RequestStopListenersWithDelay, Generic_OnRequestStopListenersWithDelay, stListening);
                stListening.AddTransitionFn(EventIds.RequestStartAcrTransientListening, Listening_OnRequestStartAcrTransientListening, stListeningAcrTransientListening);
                stListening.AddTransitionFn(EventIds.RequestStopIcaSession, Generic_Listening_OnRequestStopIcaSession, stListening);
                // An accepted connection moves to Listening_IncomingConnection with nothing else
                // done.
                stListening.AddTransitionFn(EventIds.SignalIncomingConnection, Listening_OnSignalIncomingConnection, stListeningIncomingConnection);
                // A listen timeout destroys the listeners and goes Idle.
                stListening.AddTransitionFn(EventIds.SignalListenTimerFired, Listening_OnSignalListenTimerFired, stIdle);
                // The delayed-stop timer event also ends in Idle, after destroying the listeners.
                stListening.AddTransitionFn(EventIds.SignalStopListenersWithDelayTimerFired, Generic_OnSignalStopListenersWithDelayTimerFired, stIdle);
                stListening.AddTransitionFn(EventIds.SignalDisconnected, Generic_OnSignalDisconnected, stListening);

                // Listening_IncomingConnection state

                stListeningIncomingConnection.EntryHandler = Listening_IncomingConnection_EntryHandler;
                // Same entry and leave handlers as Listening, so moving between the two reports
                // nothing.
                stListeningIncomingConnection.LeaveHandler = Listening_IncomingConnection_LeaveHandler;

                stListeningIncomingConnection.AddTransitionFn(EventIds.RequestShutdown, Generic_OnRequestShutdown, stShutdown);
                // A restart during an incoming connection is refused with false and the state
                // kept.
                stListeningIncomingConnection.AddTransitionFn(EventIds.RequestStartListeners, Generic_Listening_IncomingConnection_OnRequestStartListeners, stListeningIncomingConnection);
                stListeningIncomingConnection.AddTransitionFn(EventIds.RequestAdjustListenersTimeout, Generic_OnRequestAdjustListenersTimeout, stListening);
                stListeningIncomingConnection.AddTransitionFn(EventIds.RequestStop, Generic_OnRequestStop, stIdle);
                stListeningIncomingConnection.AddTransitionFn(EventIds.RequestStopListeners, Generic_IncomingConnection_OnRequestStopListeners, stIdle);
                stListeningIncomingConnection.AddTransitionFn(EventIds.RequestStopListenersWithDelay, Generic_OnRequestStopListenersWithDelay, stListeningIncomingConnection);
                // A successful connect leads to Connected; Listening is the other listed target.
                stListeningIncomingConnection.AddTransitionFn(EventIds.SignalConnected, Listening_IncomingConnection_OnSignalConnected, stConnected, stListening);
                stListeningIncomingConnection.AddTransitionFn(EventIds.SignalConnectedWithAcrEnabled, Listening_IncomingConnection_OnSignalConnectedWithAcrEnabled, stConnectedAcrPermanentListening, stListening);
                stListeningIncomingConnection.AddTransitionFn(EventIds.SignalIncomingConnection, Listening_IncomingConnection_OnSignalIncomingConnection, stListeningIncomingConnection);
                // An aborted accept returns to Listening with the listeners kept.
                stListeningIncomingConnection.AddTransitionFn(EventIds.SignalIncomingConnectionAborted, Listening_IncomingConnection_OnSignalIncomingConnectionAborted, stListening);
                // A listen timeout here is postponed by re-arming the timer, and the state is
                // kept.
                stListeningIncomingConnection.AddTransitionFn(EventIds.SignalListenTimerFired, Listening_IncomingConnection_OnSignalListenTimerFired, stListeningIncomingConnection);
                stListeningIncomingConnection.AddTransitionFn(EventIds.SignalStopListenersWithDelayTimerFired, Generic_IncomingConnection_OnSignalStopListenersWithDelayTimerFired, stIdle);
                stListeningIncomingConnection.AddTransitionFn(EventIds.SignalDisconnected, Generic_OnSignalDisconnected, stListeningIncomingConnection);

                // Listening_AcrTransientListening state

                stListeningAcrTransientListening.EntryHandler = Listening_AcrTransientListening_EntryHandler;
                stListeningAcrTransientListening.LeaveHandler = Listening_AcrTransientListening_LeaveHandler;

                // Transient ACR listening mirrors Listening, except that connections lead to its
                // own incoming state.
                stListeningAcrTransientListening.AddTransitionFn(EventIds.RequestShutdown, Generic_OnRequestShutdown, stShutdown);
                stListeningAcrTransientListening.AddTransitionFn(EventIds.RequestStartListeners, Generic_Listening_OnRequestStartListeners, stListening, stIdle);
                stListeningAcrTransientListening.AddTransitionFn(EventIds.RequestAdjustListenersTimeout, Generic_OnRequestAdjustListenersTimeout, stListeningAcrTransientListening);
                stListeningAcrTransientListening.AddTransitionFn(EventIds.RequestStop, Generic_OnRequestStop, stIdle);
                stListeningAcrTransientListening.AddTransitionFn(EventIds.RequestStopListeners, Generic_OnRequestStopListeners, stIdle);
                stListeningAcrTransientListening.AddTransitionFn(EventIds.RequestStopListenersWithDelay, Generic_OnRequestStopListenersWithDelay, stListeningAcrTransientListening);
                stListeningAcrTransientListening.AddTransitionFn(EventIds.RequestStopIcaSession, Generic_Listening_OnRequestStopIcaSession, stListeningAcrTransientListening);
                // An accepted connection answers the ACR question with false.
                stListeningAcrTransientListening.AddTransitionFn(EventIds.SignalIncomingConnection, Listening_AcrTransientListening_OnSignalIncomingConnection, stListeningAcrIncomingConnection);
                // A timeout destroys listeners and goes Idle, as in Listening.
                stListeningAcrTransientListening.AddTransitionFn(EventIds.SignalListenTimerFired, Listening_AcrTransientListening_OnSignalListenTimerFired, stIdle);
                stListeningAcrTransientListening.AddTransitionFn(EventIds.SignalStopListenersWithDelayTimerFired, Generic_OnSignalStopListenersWithDelayTimerFired, stIdle);
                stListeningAcrTransientListening.AddTransitionFn(EventIds.SignalDisconnected, Generic_OnSignalDisconnected, stListeningAcrTransientListening);

                // Listening_AcrIncomingConnection state

                stListeningAcrIncomingConnection.EntryHandler = Listening_AcrIncomingConnection_EntryHandler;
                stListeningAcrIncomingConnection.LeaveHandler = Listening_AcrIncomingConnection_LeaveHandler;

                stListeningAcrIncomingConnection.AddTransitionFn(EventIds.RequestShutdown, Generic_OnRequestShutdown, stShutdown);
                // As with the normal incoming state, a restart request is refused.
                stListeningAcrIncomingConnection.AddTransitionFn(EventIds.RequestStartListeners, Generic_Listening_IncomingConnection_OnRequestStartListeners, stListeningAcrIncomingConnection);
                stListeningAcrIncomingConnection.AddTransitionFn(EventIds.RequestAdjustListenersTimeout, Generic_OnRequestAdjustListenersTimeout, stListeningAcrIncomingConnection);
                stListeningAcrIncomingConnection.AddTransitionFn(EventIds.RequestStop, Generic_OnRequestStop, stIdle);
                stListeningAcrIncomingConnection.AddTransitionFn(EventIds.RequestStopListeners, Generic_IncomingConnection_OnRequestStopListeners, stIdle);
                stListeningAcrIncomingConnection.AddTransitionFn(EventIds.RequestStopListenersWithDelay, Generic_OnRequestStopListenersWithDelay, stListeningAcrIncomingConnection);
                // Three targets are listed here; the handler always reports success.
                stListeningAcrIncomingConnection.AddTransitionFn(EventIds.SignalConnected, Listening_AcrIncomingConnection_OnSignalConnected, stConnected, stListeningAcrTransientListening, stIdle);
                stListeningAcrIncomingConnection.AddTransitionFn(EventIds.SignalConnectedWithAcrEnabled, Listening_AcrIncomingConnection_OnSignalConnectedWithAcrEnabled, stConnectedAcrPermanentListening, stListeningAcrTransientListening, stIdle);
                stListeningAcrIncomingConnection.AddTransitionFn(EventIds.SignalIncomingConnection, Listening_AcrIncomingConnection_OnSignalIncomingConnection, stListeningAcrIncomingConnection);
                // An aborted accept destroys the session and returns to transient listening.
                stListeningAcrIncomingConnection.AddTransitionFn(EventIds.SignalIncomingConnectionAborted, Listening_AcrIncomingConnection_OnSignalIncomingConnectionAborted, stListeningAcrTransientListening);
                // The listen timeout is postponed in 5000 ms steps while this accept is in
                // progress.
                stListeningAcrIncomingConnection.AddTransitionFn(EventIds.SignalListenTimerFired, Listening_AcrIncomingConnection_OnSignalListenTimerFired, stListeningAcrIncomingConnection);
                stListeningAcrIncomingConnection.AddTransitionFn(EventIds.SignalStopListenersWithDelayTimerFired, Generic_IncomingConnection_OnSignalStopListenersWithDelayTimerFired, stIdle);
                stListeningAcrIncomingConnection.AddTransitionFn(EventIds.SignalDisconnected, Generic_OnSignalDisconnected, stListeningAcrIncomingConnection);

                // Connected state

                stConnected.AddTransitionFn(EventIds.RequestShutdown, Generic_OnRequestShutdown, stShutdown);
                // Permanent ACR listening can start only from Connected; Connected is also listed
                // for a failed start.
                stConnected.AddTransitionFn(EventIds.RequestStartAcrPermanentListening, Connected_OnRequestStartAcrPermanentListening, stConnectedAcrPermanentListening, stConnected);
                stConnected.AddTransitionFn(EventIds.RequestStop, Generic_OnRequestStop, stIdle);
                // Stopping listeners while connected keeps the session and stays Connected.
                stConnected.AddTransitionFn(EventIds.RequestStopListeners, Generic_OnRequestStopListeners, stConnected);
                stConnected.AddTransitionFn(EventIds.RequestStopListenersWithDelay, Generic_OnRequestStopListenersWithDelay, stConnected);
                // Stopping the session from any connected state goes Idle.
                stConnected.AddTransitionFn(EventIds.RequestStopIcaSession, Generic_Connected_OnRequestStopIcaSession, stIdle);
                // A connection arriving in plain Connected is answered as not a valid
                // reconnection.
                stConnected.AddTransitionFn(EventIds.SignalIncomingConnection, Connected_OnSignalIncomingConnection, stConnected);
                stConnected.AddTransitionFn(EventIds.SignalStopListenersWithDelayTimerFired, Generic_OnSignalStopListenersWithDelayTimerFired, stConnected);
                stConnected.AddTransitionFn(EventIds.SignalDisconnected, Generic_OnSignalDisconnected, stConnected);

                // Connected_AcrPermanentListening state

                stConnectedAcrPermanentListening.EntryHandler = Connected_AcrPermanentListening_EntryHandler;

                // No listen timer runs in this state, so its listeners stay until stopped.
                stConnectedAcrPermanentListening.AddTransitionFn(EventIds.RequestShutdown, Generic_OnRequestShutdown, stShutdown);
                stConnectedAcrPermanentListening.AddTransitionFn(EventIds.RequestStop, Generic_OnRequestStop, stIdle);
                stConnectedAcrPermanentListening.AddTransitionFn(EventIds.RequestStopListeners, Generic_OnRequestStopListeners, stConnected);
                stConnectedAcrPermanentListening.AddTransitionFn(EventIds.RequestStopListenersWithDelay, Generic_OnRequestStopListenersWithDelay, stConnectedAcrPermanentListening);
                stConnectedAcrPermanentListening.AddTransitionFn(EventIds.RequestStopIcaSession, Generic_Connected_OnRequestStopIcaSession, stIdle);
                // Incoming connections are checked as reconnections; valid ones lead to
                // Connected_AcrIncomingConnection.
                stConnectedAcrPermanentListening.AddTransitionFn(EventIds.SignalIncomingConnection, Connected_AcrPermanentListening_OnSignalIncomingConnection, stConnectedAcrIncomingConnection, stConnectedAcrPermanentListening);
                // An aborted accept is absorbed with no teardown, keeping the session for a later
                // reconnection.
                stConnectedAcrPermanentListening.AddTransitionFn(EventIds.SignalIncomingConnectionAborted, Connected_AcrPermanentListening_OnSignalIncomingConnectionAborted, stConnectedAcrPermanentListening);
                // Once its delayed stop fires, permanent listening falls back to plain Connected.
                stConnectedAcrPermanentListening.AddTransitionFn(EventIds.SignalStopListenersWithDelayTimerFired, Generic_OnSignalStopListenersWithDelayTimerFired, stConnected);
                stConnectedAcrPermanentListening.AddTransitionFn(EventIds.SignalDisconnected, Generic_OnSignalDisconnected, stConnectedAcrPermanentListening);

                // Connected_AcrIncomingConnection state

                stConnectedAcrIncomingConnection.AddTransitionFn(EventIds.RequestShutdown, Generic_OnRequestShutdown, stShutdown);
                // While a reconnection is in progress, a stop, listener stop, abort or session
                // stop all end in Idle.
                stConnectedAcrIncomingConnection.AddTransitionFn(EventIds.RequestStop, Generic_OnRequestStop, stIdle);
                stConnectedAcrIncomingConnection.AddTransitionFn(EventIds.RequestStopListeners, Generic_IncomingConnection_OnRequestStopListeners, stIdle);
                stConnectedAcrIncomingConnection.AddTransitionFn(EventIds.RequestStopListenersWithDelay, Generic_OnRequestStopListenersWithDelay, stConnectedAcrIncomingConnection);
                stConnectedAcrIncomingConnection.AddTransitionFn(EventIds.SignalConnected, Connected_AcrIncomingConnection_OnSignalConnected, stConnected, stIdle);
                stConnectedAcrIncomingConnection.AddTransitionFn(EventIds.SignalConnectedWithAcrEnabled, Connected_AcrIncomingConnection_OnSignalConnectedWithAcrEnabled, stConnectedAcrPermanentListening, stIdle);
                stConnectedAcrIncomingConnection.AddTransitionFn(EventIds.SignalIncomingConnectionAborted, Connected_AcrIncomingConnection_OnSignalIncomingConnectionAborted, stIdle);
                stConnectedAcrIncomingConnection.AddTransitionFn(EventIds.RequestStopIcaSession, Generic_Connected_OnRequestStopIcaSession, stIdle);
                stConnectedAcrIncomingConnection.AddTransitionFn(EventIds.SignalIncomingConnection, Connected_AcrIncomingConnection_OnSignalIncomingConnection, stConnectedAcrIncomingConnection);
                stConnectedAcrIncomingConnection.AddTransitionFn(EventIds.SignalStopListenersWithDelayTimerFired, Generic_IncomingConnection_OnSignalStopListenersWithDelayTimerFired, stIdle);
                stConnectedAcrIncomingConnection.AddTransitionFn(EventIds.SignalDisconnected, Generic_OnSignalDisconnected, stConnectedAcrIncomingConnection);

                // States must be added before the initial state is set and the machine is started.
                AddState(stShutdown);
                AddState(stIdle);
                AddState(stListening);
                AddState(stListeningIncomingConnection);
                AddState(stListeningAcrTransientListening);
                AddState(stListeningAcrIncomingConnection);
                AddState(stConnected);
                AddState(stConnectedAcrPermanentListening);
                AddState(stConnectedAcrIncomingConnection);

                // Set initial state
                SetInitialState(StateIds.Shutdown);

                // Set anyState handler to handle entering state
                AnyStateEntryHandler = GenericStateEntryHandler;

                // The initial state is Shutdown, so only RequestStartup can be processed first.
                ftrc.Exit();
            }

            /// <summary>
            /// Runs on entry to every state and translates the machine state into the owner's
            /// coarse state, substate and extended state.
            /// </summary>
            protected void GenericStateEntryHandler(FsmEvent evt, FsmState currentState, FsmState previousState)
            {
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                // Defaults used only if the switch finds no case; they are then not applied.
                StackState stackState = StackState.Shutdown;
                ListenSubstate listenSubstate = ListenSubstate.Undefined;
                bool bUnknown = false;

                // EnumIndex carries the StateIdsEnum value given to each FsmStateId.
                switch (currentState.EnumIndex)
                {
                    case (int)StateIdsEnum.Connected:
                        stackState = StackState.Connected;
                        listenSubstate = ListenSubstate.Undefined;
                        break;

                    case (int)StateIdsEnum.Connected_AcrPermanentListening:
                        stackState = StackState.Connected;
                        listenSubstate = ListenSubstate.Undefined;
                        break;

                    case (int)StateIdsEnum.Connected_AcrIncomingConnection:
                        stackState = StackState.Connected;
                        listenSubstate = ListenSubstate.Undefined;
                        break;

                    case (int)StateIdsEnum.Listening:
                        stackState = StackState.Listening;
                        listenSubstate = ListenSubstate.Normal;
                        break;

                    case (int)StateIdsEnum.Listening_IncomingConnection:
                        stackState = StackState.Listening;
                        listenSubstate = ListenSubstate.Normal;
                        break;

                    case (int)StateIdsEnum.Listening_AcrTransientListening:
                        stackState = StackState.Listening;
                        listenSubstate = ListenSubstate.Acr;
                        break;

                    case (int)StateIdsEnum.Listening_AcrIncomingConnection:
                        stackState = StackState.Listening;
                        listenSubstate = ListenSubstate.Acr;
                        break;

                    case (int)StateIdsEnum.Idle:
                        stackState = StackState.Idle;
                        listenSubstate = ListenSubstate.Undefined;
                        break;

                    case (int)StateIdsEnum.Shutdown:
                        stackState = StackState.Shutdown;
                        listenSubstate = ListenSubstate.Undefined;
                        break;

                    default:
                        ftrc.Log(FunctionTraceLevel.Error, "Unknown FsmStateId EnumIndex: {0} => do nothing", currentState.EnumIndex);
                        bUnknown = true;
                        break;
                }

                // An unknown index skips UpdateState but still goes through the extended-state
                // cast below.
                if (!bUnknown)
                {
                    ftrc.Log(FunctionTraceLevel.Detailed, "Translated FSM (extended) state: {0} to stack state: {1} listen substate: {2}", (StateIdsEnum)(currentState.EnumIndex), stackState, listenSubstate);
                    _owner.UpdateState(stackState, listenSubstate);
                }

                // Direct cast, valid because both enums number the states 1 to 9 in the same
                // order.
                _owner.UpdateExtendedState((ExtendedStackState)(currentState.EnumIndex));

                ftrc.Exit();
            }

            // Unexpected events that will cause a spurious transition attempts
            private void Generic_OnDefaultTransition(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                // Handles any event a state does not list; it changes nothing and leaves the
                // event's Result at its default.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose, "Event: {0} CurrentState: {1}", evt, CurrentStateName);

                ftrc.Log(FunctionTraceLevel.Detailed, "{0} default transition => do nothing...", CurrentStateName);

                // Reports success so an unexpected event does not fail the machine.
                transitionResult.SetSuccess();

                ftrc.Exit();
            }

            // Transition operations
            private void Generic_OnRequestShutdown(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                // Shutdown request from any non-Shutdown state: destroys listeners, then the
                // session, and ignores both results.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                // Runs on the machine thread, which is what the destroy methods require.
                _owner.DestroyIcaListeners();
                _owner.DestroyIcaSession();

                transitionResult.SetSuccess();

                ftrc.Exit();
            }

            private void Generic_OnRequestAdjustListenersTimeout(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                // Result is Timer.Change's return value, true when the timer was re-armed.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                FsmEventRequestAdjustListenersTimeout requestAdjustListenersTimeoutEvt = (FsmEventRequestAdjustListenersTimeout)evt;
                uint timeout = requestAdjustListenersTimeoutEvt.Timeout;
                ftrc.Log("Timeout: {0}", timeout);
                // The new timeout counts from now, replacing whatever time was left.
                bool bRet = _listenTimer.Change(StackManager.TimeoutToInt(timeout), Timeout.Infinite);

                requestAdjustListenersTimeoutEvt.Result = bRet;

                transitionResult.SetSuccess();

                ftrc.Exit();
            }

            private void Generic_Listening_OnRequestStartListeners(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                // Used in Listening and transient listening: tears down and recreates every
                // listener, then arms the listen timer with the event's timeout.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                FsmEventRequestStartListeners requestStartListenersEvt = (FsmEventRequestStartListeners)evt;

                // Cancelling before destroying releases any accept still waiting inside a
                // listener.
                _owner.CancelListeners();

                _owner.DestroyIcaListeners();

                // Policies are read again here, so a restart picks up changed settings.
                bool bRet = _owner.CreateIcaListeners();

                if (bRet)
                {
                    uint timeout = requestStartListenersEvt.Timeout;
                    ftrc.Log("Timeout: {0}", timeout);
                    // Armed only on success, as a one-shot: the period is Infinite.
                    _listenTimer.Change(StackManager.TimeoutToInt(timeout), Timeout.Infinite);
                }
                requestStartListenersEvt.Result = bRet;

                if (bRet)
                {
                    transitionResult.SetSuccess();
                }
                else
                {
                    // Result stays false and the failure path of the registered targets is taken.
                    transitionResult.SetFailureGoingToErrorState();
                }

                ftrc.Exit();
            }

            private void Generic_Listening_IncomingConnection_OnRequestStartListeners(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                // A start during an incoming connection would tear down the connection being
                // accepted, so it is answered false and nothing changes.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                FsmEventRequestStartListeners requestStartListenersEvt = (FsmEventRequestStartListeners)evt;

                ftrc.Log(FunctionTraceLevel.Error, "Unexpected request to start listener(s) while processing incoming connection => do nothing");
                requestStartListenersEvt.Result = false;

                transitionResult.SetSuccess();

                ftrc.Exit();
            }

            private void Generic_OnRequestStop(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                // Destroys listeners, then the session only if the first call ran, i.e. on the
                // machine thread.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                FsmEventRequestStop requestStopEvt = (FsmEventRequestStop)evt;

                bool bRet = _owner.DestroyIcaListeners();
                if (bRet)
                {
                    bRet = _owner.DestroyIcaSession();
                }
                requestStopEvt.Result = bRet;

                transitionResult.SetSuccess();

                ftrc.Exit();
            }

            private void Generic_OnRequestStopListeners(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                // Destroys listeners only; Result is DestroyIcaListeners' return, true on the
                // machine thread.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                FsmEventRequestStopListeners requestStopListenersEvt = (FsmEventRequestStopListeners)evt;

                bool bRet = _owner.DestroyIcaListeners();
                requestStopListenersEvt.Result = bRet;

                transitionResult.SetSuccess();

                ftrc.Exit();
            }

            private void Generic_IncomingConnection_OnRequestStopListeners(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                // Used in the incoming-connection states: besides the listeners, the session built
                // for the pending connection is destroyed too.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                FsmEventRequestStopListeners requestStopListenersEvt = (FsmEventRequestStopListeners)evt;

                bool bRet = _owner.DestroyIcaListeners();
                requestStopListenersEvt.Result = bRet;

                ftrc.Log(FunctionTraceLevel.Error, "Unexpected request to stop listener(s) while incoming connection => discard incoming connection");
                // Result reflects only the listener destruction.
                _owner.DestroyIcaSession();

                transitionResult.SetSuccess();

                ftrc.Exit();
            }

            private void Generic_OnRequestStopListenersWithDelay(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                // Arms the delayed-stop timer; the state is kept until the timer event arrives.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                FsmEventRequestStopListenersWithDelay fsmEventRequestStopListenersWithDelayEvt = (FsmEventRequestStopListenersWithDelay)evt;

                uint delay = fsmEventRequestStopListenersWithDelayEvt.Delay;
                // Stored before arming, so the callback sees the value from the latest request.
                _bStartAcrPermanentListening = fsmEventRequestStopListenersWithDelayEvt.StartAcrPermanentListening;

                // One-shot; a second request re-arms it and replaces the first delay.
                bool bRet = _stopListenersWithDelayTimer.Change(StackManager.TimeoutToInt(delay), Timeout.Infinite); // One-shot timer

                fsmEventRequestStopListenersWithDelayEvt.Result = bRet;

                transitionResult.SetSuccess();

                ftrc.Exit();
            }

            private void Generic_Listening_OnRequestStopIcaSession(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                // Listening states keep their listeners; only the session goes.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                FsmEventRequestStopIcaSession requestStopIcaSessionEvt = (FsmEventRequestStopIcaSession)evt;

                // Destroy ICA session object
                bool bRet = _owner.DestroyIcaSession();

                requestStopIcaSessionEvt.Result = bRet;

                transitionResult.SetSuccess();

                ftrc.Exit();
            }

            private void Generic_OnSignalStopListenersWithDelayTimerFired(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                // Handles the delayed stop in Listening, transient listening and the connected
                // states: disarms the timer, then destroys listeners.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                // The callback has already fired, so this only prevents a repeat.
                _stopListenersWithDelayTimer.Change(Timeout.Infinite, Timeout.Infinite);

                // Destroy listener(s)
                _owner.DestroyIcaListeners();

                transitionResult.SetSuccess();

                ftrc.Exit();
            }

            private void Generic_IncomingConnection_OnSignalStopListenersWithDelayTimerFired(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                // The incoming-connection form also destroys the session being accepted.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                _stopListenersWithDelayTimer.Change(Timeout.Infinite, Timeout.Infinite);

                // Destroy listener(s)
                _owner.DestroyIcaListeners();

                ftrc.Log(FunctionTraceLevel.Error, "Unexpected request to stop listener(s) while incoming connection => discard incoming connection");
                _owner.DestroyIcaSession();

                transitionResult.SetSuccess();

                ftrc.Exit();
            }

            private void Generic_Connected_OnRequestStopIcaSession(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                // Shared by the three connected states; the registered target is Idle in each.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                FsmEventRequestStopIcaSession requestStopIcaSessionEvt = (FsmEventRequestStopIcaSession)evt;

                // Destroy ICA session object
                bool bRet = _owner.DestroyIcaSession();

                requestStopIcaSessionEvt.Result = bRet;

                transitionResult.SetSuccess();

                ftrc.Exit();
            }

            private void Generic_OnSignalDisconnected(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                // Answers true; the session itself is not touched here.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                FsmEventSignalDisconnected eventObj = (FsmEventSignalDisconnected)evt;
                eventObj.Result = true;

                transitionResult.SetSuccess();

                ftrc.Exit();
            }

            private void Shutdown_OnRequestStartup(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                // Records the machine thread's id, the point from which the destroy methods work.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                FsmEventRequestStartup fsmEventRequestStartupEvt = (FsmEventRequestStartup)evt;

                // Read from the machine thread itself, so it names the thread that runs every
                // later handler.
                _owner._fsmThreadId = Thread.CurrentThread.ManagedThreadId;
                fsmEventRequestStartupEvt.Result = true;

                transitionResult.SetSuccess();

                ftrc.Exit();
            }

            private void Idle_EntryHandler(FsmEvent evt, FsmState previousState)
            {
                // Runs on each entry into Idle, including a failed start that stays in Idle.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                // Read on the machine thread; a change made while already Idle is seen only at the
                // next entry.
                if (_owner._autoListen)
                {
                    // Fire a one-shot timer to start listening after an idle delay if still in Idle state when the timer fires
                    _autoListenTimer.Change(10, Timeout.Infinite);
                }

                ftrc.Exit();
            }

            private void Idle_LeaveHandler(FsmEvent evt, FsmState nextState)
            {
                // Disarms only when auto-listen is on, since otherwise the timer was never armed
                // by this state.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                if (_owner._autoListen)
                {
                    _autoListenTimer.Change(Timeout.Infinite, Timeout.Infinite);
                }

                ftrc.Exit();
            }

            private void Idle_OnRequestStartListeners(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                // Idle normally has no listeners; CreateIcaListeners still destroys any it finds
                // first.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                FsmEventRequestStartListeners requestStartListenersEvt = (FsmEventRequestStartListeners)evt;

                // The listeners start accepting right away; the listen timer is armed only
                // afterwards.
                bool bRet = _owner.CreateIcaListeners();

                if (bRet)
                {
                    uint timeout = requestStartListenersEvt.Timeout;
                    ftrc.Log("Timeout: {0}", timeout);
                    _listenTimer.Change(StackManager.TimeoutToInt(timeout), Timeout.Infinite);
                }
                requestStartListenersEvt.Result = bRet;

                if (bRet)
                {
                    transitionResult.SetSuccess();
                }
                else
                {
                    transitionResult.SetFailureGoingToErrorState();
                }

                ftrc.Exit();
            }

            private void Idle_OnRequestStartAcrTransientListening(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                // Same as Idle_OnRequestStartListeners, but leads to transient ACR listening and
                // uses the transient timeout.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                FsmEventRequestStartAcrTransientListening requestStartAcrTransientListeningEvt = (FsmEventRequestStartAcrTransientListening)evt;

                bool bRet = _owner.CreateIcaListeners();

                if (bRet)
                {
                    uint timeout = requestStartAcrTransientListeningEvt.Timeout;
                    ftrc.Log("Timeout: {0}", timeout);
                    // Never infinite here, since the public entry rejects uint.MaxValue.
                    _listenTimer.Change(StackManager.TimeoutToInt(timeout), Timeout.Infinite);
                }
                requestStartAcrTransientListeningEvt.Result = bRet;

                if (bRet)
                {
                    transitionResult.SetSuccess();
                }
                else
                {
                    transitionResult.SetFailureGoingToErrorState();
                }

                ftrc.Exit();
            }

            private void Listening_EntryHandler(FsmEvent evt, FsmState previousState)
            {
                // Reports start of listening only when arriving from outside the four listening
                // states.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                // Moving between listening variants, e.g. into Listening_IncomingConnection,
                // reports nothing.
                if (!IsListeningState(previousState.EnumIndex))
                {
                    CDE.IcaStressEvent.StartListeningComplete(0);
                }

                ftrc.Exit();
            }

            private void Listening_LeaveHandler(FsmEvent evt, FsmState nextState)
            {
                // The timer survives moves between listening variants, so a timeout started in
                // Listening still applies during an incoming connection.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                // Leaving the listening family disarms the timer and reports the stop.
                if (!IsListeningState(nextState.EnumIndex))
                {
                    // Deactivate potential listening timeout timer
                    _listenTimer.Change(Timeout.Infinite, Timeout.Infinite);

                    CDE.IcaStressEvent.StopListeningComplete(0);
                }

                ftrc.Exit();
            }

            private void Listening_OnRequestStartAcrTransientListening(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                // Switches Listening to transient ACR listening by re-arming the timer with the
                // new timeout; the existing listeners are kept.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                FsmEventRequestStartAcrTransientListening requestStartAcrTransientListeningEvt = (FsmEventRequestStartAcrTransientListening)evt;

                uint timeout = requestStartAcrTransientListeningEvt.Timeout;
                ftrc.Log("Timeout: {0}", timeout);
                // Result is the timer's re-arm result.
                bool bRet = _listenTimer.Change(StackManager.TimeoutToInt(timeout), Timeout.Infinite);

                requestStartAcrTransientListeningEvt.Result = bRet;

                transitionResult.SetSuccess();

                ftrc.Exit();
            }

            private void Listening_OnSignalIncomingConnection(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                // The move to Listening_IncomingConnection is the whole effect; no answer is set,
                // so the event's ACR flag stays false.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                transitionResult.SetSuccess();

                ftrc.Exit();
            }

            private void Listening_OnSignalListenTimerFired(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                // Reached after ListenTimerCallback cancelled the listeners and raised
                // ListenTimeout; here they are disposed and the stack goes Idle.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                // Destroy - timeoutListen
                _owner.DestroyIcaListeners();

                transitionResult.SetSuccess();

                ftrc.Exit();
            }

            private void Listening_IncomingConnection_EntryHandler(FsmEvent evt, FsmState previousState)
            {
                // Same rule as Listening_EntryHandler.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                if (!IsListeningState(previousState.EnumIndex))
                {
                    CDE.IcaStressEvent.StartListeningComplete(0);
                }

                ftrc.Exit();
            }

            private void Listening_IncomingConnection_LeaveHandler(FsmEvent evt, FsmState nextState)
            {
                // Same rule as Listening_LeaveHandler.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                if (!IsListeningState(nextState.EnumIndex))
                {
                    // Deactivate potential listening timeout timer
                    _listenTimer.Change(Timeout.Infinite, Timeout.Infinite);

                    CDE.IcaStressEvent.StopListeningComplete(0);
                }

                ftrc.Exit();
            }

            private void Listening_IncomingConnection_OnSignalConnected(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                // Answers true; the connect itself was done by the session side.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                FsmEventSignalConnected eventObj = (FsmEventSignalConnected)evt;
                eventObj.Result = true;

                transitionResult.SetSuccess();

                ftrc.Exit();
            }

            private void Listening_IncomingConnection_OnSignalConnectedWithAcrEnabled(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                FsmEventSignalConnectedWithAcrEnabled eventObj = (FsmEventSignalConnectedWithAcrEnabled)evt;
                eventObj.Result = true;

                transitionResult.SetSuccess();

                ftrc.Exit();
            }

            private void Listening_IncomingConnection_OnSignalIncomingConnection(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                // ProcessAcceptConnection holds the connection lock while it waits, so a second
                // incoming event here is not expected; it is logged and ignored.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                ftrc.Log(FunctionTraceLevel.Error, "Incoming connection in Listening_IncomingConnection is unexpected");

                transitionResult.SetSuccess();

                ftrc.Exit();
            }

            private void Listening_IncomingConnection_OnSignalIncomingConnectionAborted(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                // Answers true and leaves the session untouched.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                FsmEventSignalIncomingConnectionAborted eventObj = (FsmEventSignalIncomingConnectionAborted)evt;
                eventObj.Result = true;

                transitionResult.SetSuccess();

                ftrc.Exit();
            }

            private void Listening_IncomingConnection_OnSignalListenTimerFired(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                // Postpones the timeout while a connection is being accepted. Example: a 60 s
                // timeout firing mid-accept fires again at 65 s, then every 5 s until the state
                // changes.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                // Each firing still cancels the listeners and raises ListenTimeout from the
                // callback before this re-arm.
                _listenTimer.Change(5000, Timeout.Infinite);

                transitionResult.SetSuccess();

                ftrc.Exit();
            }

            private void Listening_AcrTransientListening_EntryHandler(FsmEvent evt, FsmState previousState)
            {
                // Same start-reporting rule as the other listening states.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                if (!IsListeningState(previousState.EnumIndex))
                {
                    CDE.IcaStressEvent.StartListeningComplete(0);
                }

                ftrc.Exit();
            }

            private void Listening_AcrTransientListening_LeaveHandler(FsmEvent evt, FsmState nextState)
            {
                // Same leave rule as the other listening states.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                if (!IsListeningState(nextState.EnumIndex))
                {
                    // Deactivate potential listening timeout timer
                    _listenTimer.Change(Timeout.Infinite, Timeout.Infinite);

                    CDE.IcaStressEvent.StopListeningComplete(0);
                }

                ftrc.Exit();
            }

            private void Listening_AcrTransientListening_OnSignalIncomingConnection(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                // Transient listening is not a reconnection target, so the answer is false.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                FsmEventSignalIncomingConnection eventObj = (FsmEventSignalIncomingConnection)evt;
                // An existing session then makes ProcessAcceptConnection refuse this connection.
                eventObj.ValidAcrPermanentListeningConnection = false;

                transitionResult.SetSuccess();

                ftrc.Exit();
            }

            private void Listening_AcrTransientListening_OnSignalListenTimerFired(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                // Transient listening ends like Listening: listeners destroyed, stack Idle.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                _owner.DestroyIcaListeners();

                transitionResult.SetSuccess();

                ftrc.Exit();
            }

            private void Listening_AcrIncomingConnection_EntryHandler(FsmEvent evt, FsmState previousState)
            {
                // Same start-reporting rule.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                if (!IsListeningState(previousState.EnumIndex))
                {
                    CDE.IcaStressEvent.StartListeningComplete(0);
                }

                ftrc.Exit();
            }

            private void Listening_AcrIncomingConnection_LeaveHandler(FsmEvent evt, FsmState nextState)
            {
                // Same leave rule.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                if (!IsListeningState(nextState.EnumIndex))
                {
                    // Deactivate potential listening timeout timer
                    _listenTimer.Change(Timeout.Infinite, Timeout.Infinite);

                    CDE.IcaStressEvent.StopListeningComplete(0);
                }

                ftrc.Exit();
            }

            private void Listening_AcrIncomingConnection_OnSignalListenTimerFired(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                // Same 5000 ms postponement as in Listening_IncomingConnection.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                // Re-arm the timer: we do not want to terminate the ongoing incomming connection processing
                _listenTimer.Change(5000, Timeout.Infinite);

                ftrc.Exit();
            }

            private void Listening_AcrIncomingConnection_OnSignalConnected(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                // Answers true; the registered targets decide where the machine goes.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                FsmEventSignalConnected eventObj = (FsmEventSignalConnected)evt;
                eventObj.Result = true;

                transitionResult.SetSuccess();

                ftrc.Exit();
            }

            private void Listening_AcrIncomingConnection_OnSignalConnectedWithAcrEnabled(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                FsmEventSignalConnectedWithAcrEnabled eventObj = (FsmEventSignalConnectedWithAcrEnabled)evt;
                eventObj.Result = true;

                transitionResult.SetSuccess();

                ftrc.Exit();
            }

            private void Listening_AcrIncomingConnection_OnSignalIncomingConnection(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                // Logged and ignored, as in Listening_IncomingConnection.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                ftrc.Log(FunctionTraceLevel.Error, "Incoming connection in Listening_AcrIncomingConnection is unexpected");

                transitionResult.SetSuccess();

                ftrc.Exit();
            }

            private void Listening_AcrIncomingConnection_OnSignalIncomingConnectionAborted(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                // Destroys the session and returns to transient listening, where new connections
                // are still accepted.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                // The result is not reported back to the aborted event.
                _owner.DestroyIcaSession();

                transitionResult.SetSuccess();

                ftrc.Exit();
            }

            private void Connected_OnRequestStartAcrPermanentListening(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                // Creates listeners while connected without arming the listen timer, so permanent
                // listening lasts until stopped.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                FsmEventRequestStartAcrPermanentListening requestStartAcrPermanentListeningEvt = (FsmEventRequestStartAcrPermanentListening)evt;

                // Result carries the creation result back to a waiting caller.
                bool bRet = _owner.CreateIcaListeners();
                requestStartAcrPermanentListeningEvt.Result = bRet;
                if (bRet)
                {
                    transitionResult.SetSuccess();
                }
                else
                {
                    transitionResult.SetFailureGoingToErrorState();
                }

                ftrc.Exit();
            }

            private void Connected_OnSignalIncomingConnection(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                // Answers false, so ProcessAcceptConnection refuses the connection whenever a
                // session exists.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                FsmEventSignalIncomingConnection eventObj = (FsmEventSignalIncomingConnection)evt;
                // Set explicitly rather than left at its default.
                eventObj.ValidAcrPermanentListeningConnection = false;

                transitionResult.SetSuccess();

                ftrc.Exit();
            }

            private void Connected_AcrPermanentListening_OnSignalIncomingConnection(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                // Decides whether a connection arriving during permanent listening is a valid
                // reconnection. It reads the client's auto-reconnect flag and stream capabilities,
                // checks the cookie for non-secondary clients, and on success disconnects and
                // waits for the old console session before destroying it. Blocks the machine
                // thread for up to about sixty seconds.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                FsmEventSignalIncomingConnection eventObj = (FsmEventSignalIncomingConnection)evt;

                // Check if it is a valid ACR connection
                IcaClientStack c_stack;
                // The accepted stack from the event, queried below for client data, capabilities
                // and cookie.
                c_stack = eventObj.Stack;

                Boolean bCheckIfValidAcrConnection = false;
                PICADDAPI_CONFIG clientConfig = new PICADDAPI_CONFIG();
                // If client data cannot be read, the connection is treated as not
                // auto-reconnecting and fails the check.
                if (c_stack.GetClientData(ref clientConfig))
                {
                    bCheckIfValidAcrConnection = clientConfig.IsAutoReconnect;
                    ftrc.Log(FunctionTraceLevel.Detailed, "Successfully retrieved Stack Client Config with IsAutoReconnect: {0}", bCheckIfValidAcrConnection);
                }
                else
                {
                    ftrc.Log(FunctionTraceLevel.Error, "Failed to retrieve Stack Client Config => assuming IsAutoReconnect to be false");
                }

                // A fresh struct, so a failed query leaves every flag 0.
                CAP_MULTI_STREAM_ICA capMsi = new CAP_MULTI_STREAM_ICA();
                // The return value is ignored; zero flags then make the client count as neither
                // multi-stream nor secondary.
                StackManager.QueryMultiStreamCapabilities(c_stack, ref capMsi);
                ftrc.Log(FunctionTraceLevel.Detailed, "Retrieved MSI capabilities IcaClientFlags: 0x{0:X8} ClientBrFlags: 0x{1:X8} ServerBrFlags: 0x{2:X8} ServerFlags: 0x{3:X8}", capMsi.IcaClientFlags, capMsi.ClientBrFlags, capMsi.ServerBrFlags, capMsi.ServerFlags);

                Boolean bIsMsiClient = false;
                // Bit 0x2 is the one logged as MSI_ENABLED.
                if ((capMsi.IcaClientFlags & 0x2u) != 0)
                {
                    ftrc.Log(FunctionTraceLevel.Detailed, "Client MSI capability flag MSI_ENABLED is true");
                    bIsMsiClient = true;
                }

                Boolean bIsMsiClientSecondary = false;
                // Bit 0x4 is the one logged as SECONDARY_STREAM.
                if ((capMsi.IcaClientFlags & 0x4u) != 0)
                {
                    ftrc.Log(FunctionTraceLevel.Detailed, "Client MSI capability flag SECONDARY_STREAM is true");
                    bIsMsiClientSecondary = true;
                }

                Boolean bCheckValidAcrConnection = false;
                Boolean bValidAcrConnection = false;
                if (bCheckIfValidAcrConnection)
                {
                    // Only a secondary stream of a multi-stream client skips the cookie check:
                    // flags 0x6 skip it, while 0x2 and 0 proceed.
                    if (!bIsMsiClient || (bIsMsiClient && !bIsMsiClientSecondary))
                    {
                        bCheckValidAcrConnection = true;
                        ftrc.Log(FunctionTraceLevel.Detailed, "CheckIfValidAcrConnection is true => proceed to check for valid ACR connection");
                    }
                }
                // Filled only when GetCookie succeeds; otherwise the connection stays invalid.
                ACRCOOKIE cookie;
                // Short-circuit: no cookie is read when the check is not needed.
                if (bCheckValidAcrConnection && Acr.GetCookie(c_stack, out cookie))
                {
                    // The owner's Acr instance decides validity from the cookie.
                    bValidAcrConnection = _owner.Acr.CheckIfValidConnection(ref cookie);
                    ftrc.Log(FunctionTraceLevel.Detailed, "ValidAcrConnection is true => proceed with ACR reconnection");
                }
                // Everything below runs only for a validated reconnection.
                if (bValidAcrConnection)
                {
                    // Retrieve the session
                    Boolean bRcFsmStateIsAlreadyCleanup = false;
                    // Null when the session manager finds no console session; both branches below
                    // still disconnect and wait.
                    WinBaseFsm consoleWinFsm = Singleton<SessionManager>.Instance.RetrieveConsoleWinFsm();
                    if (consoleWinFsm != null)
                    {
                        // Reset before the disconnect, so the wait below sees only a completion
                        // caused by this disconnect.
                        consoleWinFsm.ResetCleanupSessionCompletedEvent(); // Reset event for below WaitOne...
                        // Only a RemoteConsole state gets the full wait; any other state gets the
                        // fixed 2 s wait.
                        if (consoleWinFsm.CurrentStateName.StartsWith("RemoteConsole"))
                        {
                            bRcFsmStateIsAlreadyCleanup = true;
                        }
                        else
                        {
                            ftrc.Log(FunctionTraceLevel.Detailed, "Unexpected: console session is not RemoteConsole => attempt to recover");
                        }
                    }
                    else
                    {
                        ftrc.Log(FunctionTraceLevel.Detailed, "Unexpected: console session could not be found => attempt to recover");
                    }
                    ftrc.Log(FunctionTraceLevel.Detailed, "Valid ACR connection");
                    ftrc.Log(FunctionTraceLevel.Detailed, "Trigger disconnect for ACR reconnection (best effort)");
                    // Raised directly on the machine thread, so its handlers run before the wait
                    // starts.
                    _owner.IcaDisconnect(new BrokenCnxnArgs(BROKENCLASS.DisconnectForAcrReconnection));
                    // Chooses between waiting on the console cleanup event and a fixed sleep.
                    if (consoleWinFsm != null)
                    {
                        if (bRcFsmStateIsAlreadyCleanup)
                        {
                            ftrc.Log(FunctionTraceLevel.Detailed, "Begin to wait 60 seconds for RemoteConsole to be disconnected (in chunks of 1 second)");

                            // Retrieve information from the current console session
                            Boolean wasSessionTermSignalled = false;
                            try
                            {
                                // Wait for 60 seconds or the console session signals a session cleanup completed event.
                                int sleepPeriod_s = 60;
                                // Sixty one-second waits instead of one long wait, so queued stop
                                // requests can be purged between them.
                                for (int i = 0; i < sleepPeriod_s; i++)
                                {
                                    ftrc.Log(FunctionTraceLevel.Detailed, "Waiting 1 second for timeout chunk number: {0}", i); // Debug
                                    // Returns true once the console signals cleanup done, ending
                                    // the loop early.
                                    wasSessionTermSignalled = consoleWinFsm.CleanupSessionCompletedEvent.WaitOne(1000);
                                    // Runs after every wait, including the last one, so stop
                                    // requests queued meanwhile do not tear down the stack once
                                    // this handler returns.
                                    DiscardInapplicableFsmEventsDuringAcrReconnection();
                                    if (wasSessionTermSignalled) break; // break loop
                                }
                            }
                            catch (Exception ex)
                            {
                                ftrc.Except(ex);
                            }
                            ftrc.Log(FunctionTraceLevel.Detailed, "Finished to wait for RemoteConsole to be disconnected with {0}", wasSessionTermSignalled ? "success" : "failure (timeout)");
                        }
                        else
                        {
                            // For safeguard, still wait 2 seconds in case Console session is not RemoteConsole
                            ftrc.Log(FunctionTraceLevel.Detailed, "Safeguard: begin to wait 2 seconds because attempt to recover from unexpected console session not being RemoteConsole");
                            // Fixed 2 s pause on the machine thread; the queue is not purged
                            // during it.
                            System.Threading.Thread.Sleep(2000);
                            ftrc.Log(FunctionTraceLevel.Detailed, "Safeguard: finished to wait 2 seconds because attempt to recover from unexpected console session not being RemoteConsole");
                        }
                    }
                    else
                    {
                        // For safeguard, still wait 2 seconds in case no ConsoleWin found
                        ftrc.Log(FunctionTraceLevel.Detailed, "Safeguard: begin to wait 2 seconds because attempt to recover from unexpected console session could not be found");
                        System.Threading.Thread.Sleep(2000);
                        ftrc.Log(FunctionTraceLevel.Detailed, "Safeguard: finished to wait 2 seconds because attempt to recover from unexpected console session could not be found");
                    }
                    // The old session is destroyed only after the disconnect and the wait, while
                    // this handler still runs on the machine thread.
                    _owner.DestroyIcaSession();

                    // Update console session Icaconnection working mode...
                    eventObj.Connection.SetAsXdIcaConnection();
                }
                else
                {
                    ftrc.Log(FunctionTraceLevel.Detailed, "Not a valid ACR connection");
                }
                // The answer ProcessAcceptConnection reads after its wait.
                eventObj.ValidAcrPermanentListeningConnection = bValidAcrConnection;

                // Success moves to Connected_AcrIncomingConnection; failure takes the failure path
                // with the state kept.
                if (bValidAcrConnection)
                {
                    transitionResult.SetSuccess();
                }
                else
                {
                    transitionResult.SetFailureGoingToErrorState();
                }

                ftrc.Exit();
            }

            private void DiscardInapplicableFsmEventsDuringAcrReconnection()
            {
                // Marks queued stop, stop-listeners and stop-session requests as discarded;
                // shutdown and every other event stay queued.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                // Works on a snapshot; events queued after it are caught by the next call.
                FsmEvent[] events = EventsToArray();
                foreach (FsmEvent evt in events)
                {
                    switch (evt.EnumIndex)
                    {
                        case (int)EventIdsEnum.RequestStop:
                        case (int)EventIdsEnum.RequestStopListeners:
                        case (int)EventIdsEnum.RequestStopIcaSession:
                            ftrc.Log(FunctionTraceLevel.Detailed, "Discarding queued event of type: {0}", evt.GetType().Name);
                            // Discarded events keep their default Result of false.
                            evt.Discard();
                            break;
                    }
                }

                ftrc.Exit();
            }

            private void Connected_AcrPermanentListening_OnSignalIncomingConnectionAborted(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                // The aborted accept leaves the session, listeners and state unchanged.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                // This is typical case for MSI secondary ICA connection not okay with ACR => transition needed
                // Do not destory session nor stack as ACR reconnection may occur afterwards
                transitionResult.SetSuccess();

                ftrc.Exit();
            }

            private void Connected_AcrPermanentListening_EntryHandler(FsmEvent evt, FsmState previousState)
            {
                // Has no effect on state or timers.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                // No-op

                ftrc.Exit();
            }

            private void Connected_AcrIncomingConnection_OnSignalConnected(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                // Completes the reconnection; the listed targets include Connected.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                FsmEventSignalConnected eventObj = (FsmEventSignalConnected)evt;
                eventObj.Result = true;

                transitionResult.SetSuccess();

                ftrc.Exit();
            }

            private void Connected_AcrIncomingConnection_OnSignalConnectedWithAcrEnabled(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                // Completes the reconnection with ACR kept on; the listed targets include
                // Connected_AcrPermanentListening.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                FsmEventSignalConnectedWithAcrEnabled eventObj = (FsmEventSignalConnectedWithAcrEnabled)evt;
                eventObj.Result = true;

                transitionResult.SetSuccess();

                ftrc.Exit();
            }

            private void Connected_AcrIncomingConnection_OnSignalIncomingConnectionAborted(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                // An abort during a reconnection destroys listeners, then the session, and goes
                // Idle.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                FsmEventSignalIncomingConnectionAborted eventObj = (FsmEventSignalIncomingConnectionAborted)evt;

                // The session is destroyed only if listener destruction ran, i.e. on the machine
                // thread; Result reports the combined outcome.
                bool bRet = _owner.DestroyIcaListeners();
                    if (bRet)
                    {
                        bRet = _owner.DestroyIcaSession();
                    }
                eventObj.Result = bRet;

                transitionResult.SetSuccess();

                ftrc.Exit();
            }

            private void Connected_AcrIncomingConnection_OnSignalIncomingConnection(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                // Logged and ignored, as in the other incoming-connection states.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                ftrc.Log(FunctionTraceLevel.Error, "Incoming connection in Connected_AcrIncomingConnection is unexpected");

                transitionResult.SetSuccess();

                ftrc.Exit();
            }

            // Timer callbacks
            protected void ListenTimerCallback(Object state)
            {
                // Runs on a thread-pool thread: cancels the listeners, queues the timeout event
                // without waiting, then raises ListenTimeout.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                // Cancel listeners for desynchronisation
                _owner.CancelListeners();

                // Send SignalListenTimerFired event to FSM to process the timeout
                FsmEventSignalListenTimerFired evt = new FsmEventSignalListenTimerFired();
                // The machine processes this later; the state it is in then decides between
                // teardown and postponing.
                PostQueuedEvent(evt);

                // Report to external entities
                if (_owner.ListenTimeout != null)
                {
                    // Raised on every firing, including firings the machine postpones while a
                    // connection is being accepted.
                    _owner.ListenTimeout();
                }

                ftrc.Exit();
            }

            protected void StopListenersWithDelayTimerCallback(Object state)
            {
                // Queues the delayed-stop event and, when requested, a permanent listening start
                // after it. In Connected the first keeps Connected and destroys the listeners; the
                // second then creates new ones and leads to Connected_AcrPermanentListening.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                // Cancelled here so no accept is still blocked when the machine disposes the
                // listeners.
                _owner.CancelListeners();

                FsmEventSignalStopListenersWithDelayTimerFired evt = new FsmEventSignalStopListenersWithDelayTimerFired();
                // Posted without waiting, since this pool thread must not block on the machine.
                PostQueuedEvent(evt);

                // Set by the last delayed-stop request the machine processed.
                if (_bStartAcrPermanentListening)
                {
                    FsmEventRequestStartAcrPermanentListening evtAcrPermanentListening = new FsmEventRequestStartAcrPermanentListening();
                    PostQueuedEvent(evtAcrPermanentListening);
                }

                ftrc.Exit();
            }

            protected void AutoListenTimerCallback(Object state)
            {
                // Fires 10 ms after entering Idle while auto-listen is on.
                FunctionTrace ftrc = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

                // The state is read from this pool thread; if it changes before the request is
                // processed, the state reached by then decides what the request does.
                if (CurrentStateEnumIndex == (int)StateIdsEnum.Idle)
                {
                    // StartListeners(false) queues a start with the 60000 ms default timeout and
                    // returns without waiting.
                    _owner.StartListeners(false);
                }

                ftrc.Exit();
            }

            protected bool IsListeningState(int stateEnumIndex)
            {
                // True for the four listening states, which share the listen timer and the start
                // and stop reports.
                switch ((StateIdsEnum)stateEnumIndex)
                {
                    case StateIdsEnum.Listening:
                    case StateIdsEnum.Listening_IncomingConnection:
                    case StateIdsEnum.Listening_AcrTransientListening:
                    case StateIdsEnum.Listening_AcrIncomingConnection:
                        return true;
                }

                // Every other state, including an unknown index, counts as not listening.
                return false;
            }
        }
    }
}
