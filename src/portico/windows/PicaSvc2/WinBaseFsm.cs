/*
 * Holds the per-session state behind a session state machine: session id and a random session key,
 * user identity, an optional user token handle, three manual-reset events, a DisplayManager, and
 * client credentials. Start and Stop run the base machine first and then the display manager, and
 * Stop also closes the token handle. The SessionParameters helpers copy session, user and client
 * values into per-session settings through PolicyWriter, and the destroy helpers wipe them and
 * then write back the key and user info. Credentials are either taken from the IcaSession held in
 * a process-wide locked container or built from a brokered ticket. Nearly every helper wraps its
 * work in a FunctionTrace and logs exceptions instead of passing them to the caller.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;

using Obrotro.Ica;
using Obrotro.ICA;
using Obrotro.GroupPolicy.Accessors;
using Obrotro.StackControlCallback;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;

using Obrotro.Portica.Base;
using Obrotro.Portica.Interop;

namespace Obrotro.Portica
{
    abstract partial class WinBaseFsm : FsmActiveFsm, IDisposable
    {
        #region Private Members

        /// <summary>
        /// Makes Dispose close the events only once; the flag is set even on the finalizer path, so
        /// a later explicit Dispose does not touch them.
        /// </summary>
        private bool _alreadyDisposed = false;

        /// <summary>
        /// The user fields start empty rather than null, and their setters reject null, so their
        /// getters never return null.
        /// </summary>
        private string _username = String.Empty;
        private string _domain = String.Empty;
        private string _userSid = String.Empty;

        /// <summary>
        /// Stop closes this handle if it is non-zero and then resets it to IntPtr.Zero.
        /// </summary>
        private IntPtr _userTokenHandle = IntPtr.Zero;
        #endregion Private Members

        #region Constants

        /// <summary>
        /// Protected so derived parts can use them; 40 × 200 ms comes to 8,000 ms in total.
        /// </summary>
        protected const int DisplayChangeMaxAttempt = 40;
        protected const int DisplayChangeWaitMilliseconds = 200;

        /// <summary>
        /// 60000 ms is one minute.
        /// </summary>
        private const int DisconnectedTimerPollingInterval = 60000;     // in milliseconds
        /// <summary>
        /// 180000 ms is three minutes.
        /// </summary>
        private const int AutoLogonTimeoutDefault = 180000;             // in milliseconds

        /// <summary>
        /// default(Guid) is the same value as Guid.Empty; it is static readonly because a Guid
        /// cannot be a C# const.
        /// </summary>
        protected static readonly Guid ZeroGuid = default(Guid);
        #endregion Constant

        #region Events

        /// <summary>
        /// All three are manual-reset events created non-signaled: once Set, they stay signaled for
        /// every waiter until Reset is called. Dispose(true) closes them.
        /// </summary>
        private ManualResetEvent _sessionLockedEvent = new ManualResetEvent(false);
        private ManualResetEvent _sessionInLockedStateEvent = new ManualResetEvent(false);
        private ManualResetEvent _cleanupSessionCompletedEvent = new ManualResetEvent(false);

        #endregion Events

        #region Constructors

        /// <summary>
        /// Each instance gets a fresh random session key. The DisplayManager is built for this
        /// session id here but does nothing until Start runs.
        /// </summary>
        public WinBaseFsm(string name, int sessionId, bool createdAsConsoleSession)
            : base(name)
        {
            _sessionKey = Guid.NewGuid();
            _sessionId = sessionId;
            _createdAsConsoleSession = createdAsConsoleSession;
            _displayManager = new DisplayManager(sessionId);
        }
        #endregion Constructors

        #region Destructor

        #region Dispose

        /// <summary>
        /// Override to track disposal of the object
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // The guard keeps the event handles from being closed twice on repeated Dispose calls.
            if (!_alreadyDisposed)
            {
                // must be called only managed code not finalizer
                if (disposing)
                {
                    // After these handles are closed, any Set, Reset or wait on them throws
                    // ObjectDisposedException. The Set/Reset helpers below catch and trace that.
                    _sessionLockedEvent.Close();
                    _sessionInLockedStateEvent.Close();
                    _cleanupSessionCompletedEvent.Close();
                }

                // Set outside the disposing branch, so a finalizer-driven call also marks the
                // object as disposed.
                _alreadyDisposed = true;
            }

            // The base class gets every disposal request, including repeated ones, because this
            // call sits outside the guard.
            base.Dispose(disposing);
        }

        #endregion Dispose
        #endregion Destructor

        #region Public Properties
        /// <summary>
        /// Read-only; its value comes from the constructor.
        /// </summary>
        public int SessionId
        {
            get { return _sessionId; }
        }

        /// <summary>
        /// Only derived types can replace the key. The settings writers read the current value each
        /// time, so a later change shows up in the next write.
        /// </summary>
        public Guid SessionKey
        {
            get { return _sessionKey; }
            protected set { _sessionKey = value; }
        }

        /// <summary>
        /// An empty string is accepted; only null throws.
        /// </summary>
        public string Username
        {
            get { return _username; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("Username");
                else
                    _username = value;
            }
        }

        public string Domain
        {
            get { return _domain; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("Domain");
                else
                    _domain = value;
            }
        }

        public string UserSid
        {
            get { return _userSid; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("UserSid");
                else
                    _userSid = value;
            }
        }

        /// <summary>
        /// Read-only here; Stop clears the handle once it has closed it.
        /// </summary>
        public IntPtr UserTokenHandle
        {
            get { return _userTokenHandle; }
        }

        /// <summary>
        /// Exposes the event object itself so other threads can wait on it directly.
        /// </summary>
        public ManualResetEvent SessionLockedEvent { get { return _sessionLockedEvent; } }

        public ManualResetEvent SessionInLockedStateEvent { get { return _sessionInLockedStateEvent; } }

        /// <summary>
        /// ManualResetEvent.Set returns false when the underlying signal fails; that case is logged
        /// at Exception level. A thrown exception, such as after Dispose closed the handle, is
        /// traced and not rethrown.
        /// </summary>
        public void SetSessionInLockedStateEvent()
        {
            using (FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod()))
            {
                try
                {
                    if (SessionInLockedStateEvent.Set())
                    {
                        trace.Log(FunctionTraceLevel.Info,
                            "Succeeded to set SessionInLockedStateEvent");
                    }
                    else
                    {
                        trace.Log(FunctionTraceLevel.Exception,
                            "Failed to set SessionInLockedStateEvent");
                    }
                }
                catch (Exception ex)
                {
                    trace.Except(ex);
                }
            }
        }

        /// <summary>
        /// Same pattern as the set helper. Reset returns the event to non-signaled, so later
        /// waiters block until the next Set.
        /// </summary>
        public void ResetSessionInLockedStateEvent()
        {
            using (FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod()))
            {
                try
                {
                    if (SessionInLockedStateEvent.Reset())
                    {
                        trace.Log(FunctionTraceLevel.Info,
                            "Succeeded to reset SessionInLockedStateEvent");
                    }
                    else
                    {
                        trace.Log(FunctionTraceLevel.Exception,
                            "Failed to reset SessionInLockedStateEvent");
                    }
                }
                catch (Exception ex)
                {
                    trace.Except(ex);
                }
            }
        }

        /// <summary>
        /// Any caller can wait on or reset this event, but only derived types can signal it,
        /// through the protected setter below.
        /// </summary>
        public ManualResetEvent CleanupSessionCompletedEvent
        {
            get { return _cleanupSessionCompletedEvent; }
        }

        /// <summary>
        /// Protected, so only the state machine itself can announce that cleanup has finished.
        /// Failures are logged, never thrown.
        /// </summary>
        protected void SetCleanupSessionCompletedEvent()
        {
            using (FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod()))
            {
                try
                {
                    if (CleanupSessionCompletedEvent.Set())
                    {
                        trace.Log(FunctionTraceLevel.Info,
                            "Succeeded to set CleanupSessionCompletedEvent");
                    }
                    else
                    {
                        trace.Log(FunctionTraceLevel.Exception,
                            "Failed to set CleanupSessionCompletedEvent");
                    }
                }
                catch (Exception ex)
                {
                    trace.Except(ex);
                }
            }
        }

        /// <summary>
        /// Public counterpart that re-arms the event. Waiters that arrive after this call block
        /// until the next SetCleanupSessionCompletedEvent.
        /// </summary>
        public void ResetCleanupSessionCompletedEvent()
        {
            using (FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod()))
            {
                try
                {
                    if (CleanupSessionCompletedEvent.Reset())
                    {
                        trace.Log(FunctionTraceLevel.Info,
                            "Succeeded to reset CleanupSessionCompletedEvent");
                    }
                    else
                    {
                        trace.Log(FunctionTraceLevel.Exception,
                            "Failed to reset CleanupSessionCompletedEvent");
                    }
                }
                catch (Exception ex)
                {
                    trace.Except(ex);
                }
            }
        }
        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// The base machine starts before the display manager, so the base is already running by
        /// the time the display manager starts.
        /// </summary>
        public override void Start()
        {
            using (FunctionTrace trace = 
                FunctionTrace.Enter(MethodBase.GetCurrentMethod()))
            {
                base.Start();

                _displayManager.Start();
            }
        }

        /// <summary>
        /// Shutdown order: base machine, then display manager, then the token handle.
        /// </summary>
        public override void Stop()
        {
            using (FunctionTrace trace = 
                FunctionTrace.Enter(MethodBase.GetCurrentMethod()))
            {
                base.Stop();

                _displayManager.Stop();
                // The zero check avoids calling CloseHandle on an unset handle. Resetting to zero
                // afterwards makes a second Stop skip the close.
                if (_userTokenHandle != IntPtr.Zero)
                {
                    Kernel32.CloseHandle(_userTokenHandle);
                    _userTokenHandle = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Plain flag with no side effects; readers and writers are not synchronized here.
        /// </summary>
        public bool BrokeredRemoteSessionWaitForAuthenticator
        {
            get { return _brokeredRemoteSessionWaitForAuthenticator; }
            set { _brokeredRemoteSessionWaitForAuthenticator = value; }
        }

        /// <summary>
        /// Protected so only derived types reach the display manager created in the constructor.
        /// </summary>
        protected DisplayManager DisplayManager
        {
            get { return _displayManager; }
        }

        #endregion Public Methods

        #region Private Members

        /// <summary>
        /// Assigned only in the constructor in this file.
        /// </summary>
        private int _sessionId;

        /// <summary>
        /// Written through the protected SessionKey setter or the constructor.
        /// </summary>
        private Guid _sessionKey;

        // Display Manager
        private DisplayManager _displayManager;

        // Client Credentials
        private ClientCredentials _clientCredentials;

        // Authentification behavior
        bool _createdAsConsoleSession;
        /// <summary>
        /// Backs BrokeredRemoteSessionWaitForAuthenticator.
        /// </summary>
        bool _brokeredRemoteSessionWaitForAuthenticator;

        // Display Cancel Reason Modal Dialog
        protected readonly int DisplayCancelReasonModalDialogTimeout = 2 * 60000; // 2 mn
        /// <summary>
        /// Volatile, so a write from one thread is seen by reads on other threads without extra
        /// locking. 2 × 60000 ms above is 120,000 ms.
        /// </summary>
        private volatile bool _displayingCancelReasonModalDialogToUser = false;

        // ACR
        private bool _bAcrEnabled;
        /// <summary>
        /// These flags hold per-session state; the fields give no default other than false.
        /// </summary>
        private bool _bAcrConnection;
        private bool _bAcrRequiresReauthentication;
        private bool _bAcrForceRequiresReauthentication;

        // Disconnected Timer
        private System.Timers.Timer _disconnectedTimer    = null;
        /// <summary>
        /// Start time and timeout kept next to the timer, so elapsed time can be measured against
        /// the timeout.
        /// </summary>
        private DateTime _disconnectedTimerStartingTime;
        private TimeSpan _disconnectedTimerTimeout;

        // Autologon Timer
        private System.Timers.Timer _autoLogonTimer       = null;
        /// <summary>
        /// A separate timer from the autologon timer; both start out null.
        /// </summary>
        private System.Timers.Timer _SasWarningTimer      = null;
        private DateTime _autoLogonTimerStartingTime;

        #endregion Private Members

        #region Event Handlers

        #region Logoff Notification

        /// <summary>
        /// Holds the last value seen, so later handling can compare against it.
        /// </summary>
        protected bool _lastIsReconnect = false;
        #endregion Logoff Notification

        #region License Result Changed

        /// <summary>
        /// Encryption level defaults to basic until a newer value is stored.
        /// </summary>
        protected LICENSE_RESULT _lastLicenseResult;
        protected ENCRYPTION_LEVEL _lastEncryptionLevel = ENCRYPTION_LEVEL.ENCRYPTION_LEVEL_BASIC;
        #endregion License Result Changed
                        
        #region Remote Session Validate Connection


        /// <summary>
        /// Last observed validation status, kept for later states to read.
        /// </summary>
        protected RemoteSessionValidateConnectionStatus _lastRemoteSessionValidateConnectionStatus;

        #endregion Remote Session Validate Connection
                        
        #region Client Credentials Logon User


        /// <summary>
        /// Last observed logon status from a client-credentials logon.
        /// </summary>
        protected ClientCredentialsLogonUserStatus _lastClientCredentialsLogonUserStatus;

        #endregion Client Credentials Logon User

        #endregion Event Handlers


        #region SessionParameters

        /// <summary>
        /// Derived types decide how to set up state for a session that already exists when it is
        /// discovered.
        /// </summary>
        public abstract void SetInitialStateExistingSession(WTS_SESSION_INFO sessionInfo);
        public abstract void InitializeLoggedOnExistingSession();

        #region Write Public Session Infos to Registry at Creation
        
        /// <summary>
        /// Writes the key twice: as a string under "CtxSessionKey" for this session id, and through
        /// WriteSessionKey, which links key and id. If the first write throws, the second is
        /// skipped and the exception is only traced.
        /// </summary>
        protected void SessionParametersSetSessionKey()
        {
            using (FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod()))
            {
                trace.Log(FunctionTraceLevel.Verbose, "SessionId: {0} SessionKey: {1}", SessionId, SessionKey);

                try
                {
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), SessionId, "CtxSessionKey", SessionKey.ToString());

                    PolicyWriter.WriteSessionKey(SessionKey, SessionId);
                }
                catch (Exception ex)
                {
                    trace.Except(ex);
                }
            }
        }

        /// <summary>
        /// Stores the protocol value under "ProtocolType" for this session id; failures are traced,
        /// not thrown.
        /// </summary>
        protected void SessionParametersSetProtocol(Protocol protocol)
        {
            using (FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod()))
            {
                trace.Log(FunctionTraceLevel.Verbose, "SessionId: {0} SessionKey: {1} Protocol: {2}", SessionId, SessionKey, protocol);

                try
                {
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), SessionId, "ProtocolType", protocol);
                }
                catch (Exception ex)
                {
                    trace.Except(ex);
                }
            }
        }

        /// <summary>
        /// Stores the session state under "SessionState"; a failed write leaves the previous value
        /// in place and is only traced.
        /// </summary>
        protected void SessionParametersSetSessionState(Session_State sessionState)
        {
            using (FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod()))
            {
                trace.Log(FunctionTraceLevel.Verbose, "SessionId: {0} SessionKey: {1} SessionState: {2}", SessionId, SessionKey, sessionState);

                try
                {
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), SessionId, "SessionState", sessionState);
                }
                catch (Exception ex)
                {
                    trace.Except(ex);
                }
            }
        }

        /// <summary>
        /// Writes sid, user name and domain in that order. Their properties never return null, so
        /// an unset value is written as an empty string. If one write throws, the later ones are
        /// skipped.
        /// </summary>
        protected void SessionParametersSetUserInfo()
        {
            using (FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod()))
            {
                trace.Log(FunctionTraceLevel.Verbose, "SessionId: {0} SessionKey: {1}", SessionId, SessionKey);

                try
                {
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), SessionId, "UserSid", UserSid);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), SessionId, "UserName", Username);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), SessionId, "DomainName", Domain);
                }
                catch (Exception ex)
                {
                    trace.Except(ex);
                }
            }
        }

        /// <summary>
        /// Uses UTC, written as comma-separated year, month, day, hour, minute and second without
        /// zero padding. For example, hour 7, minute 5, second 3 ends in "7,5,3", not "07,05,03".
        /// </summary>
        protected void SessionParametersSetUserLogonTime()
        {
            using (FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod()))
            {
                trace.Log(FunctionTraceLevel.Verbose, "SessionId: {0} SessionKey: {1}", SessionId, SessionKey);

                try
                {
                    DateTime utc_time = DateTime.UtcNow;
                    string formated_utc_time = String.Format("{0},{1},{2},{3},{4},{5}", utc_time.Year, utc_time.Month, utc_time.Day, utc_time.Hour, utc_time.Minute, utc_time.Second);

                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), SessionId, "UserLogonTime", formated_utc_time);
                }
                catch (Exception ex)
                {
                    trace.Except(ex);
                }
            }
        }

        /// <summary>
        /// The bool is stored as an integer: true becomes 1 and false becomes 0.
        /// </summary>
        protected void SessionParametersSetSessionInPreLogoff(bool sessionInPreLogoff)
        {
            using (FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod()))
            {
                trace.Log(FunctionTraceLevel.Verbose, "SessionId: {0} SessionKey: {1} SessionInPreLogoff: {2}", 
                    SessionId, 
                    SessionKey, 
                    sessionInPreLogoff);

                try
                {
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), SessionId, "SessionInPreLogoff", (sessionInPreLogoff ? 1 : 0));
                }
                catch (Exception ex)
                {
                    trace.Except(ex);
                }
            }
        }

        /// <summary>
        /// Reads client values through a locked, session-cached accessor and copies 18 of them into
        /// this session's settings. A failure on any write skips all the writes after it, and the
        /// exception is only traced.
        /// </summary>
        protected void SessionParametersSetRemoteConsoleInfo()
        {
            using (FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod()))
            {
                trace.Log(FunctionTraceLevel.Verbose, "SessionId: {0} SessionKey: {1}", SessionId, SessionKey);

                try
                {
                    // Get Remote Console Infos Info Form Remote Console
                    PicaSessionParametersAccessors picaSessionParams = new PicaSessionParametersAccessors((LockSetting)SettingLockType.LOCKED, (CacheSetting)CacheType.SESSION_CACHED);

                    // write them in session registry
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), SessionId, "ClientName", picaSessionParams.ClientName);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), SessionId, "ClientAddress", picaSessionParams.ClientAddress);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), SessionId, "ClientBuildNumber", picaSessionParams.ClientBuildNumber);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), SessionId, "ClientVersion", picaSessionParams.ClientVersion);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), SessionId, "ClientHardwareId", picaSessionParams.ClientHardwareId);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), SessionId, "ClientAddressFamily", picaSessionParams.ClientAddressFamily);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), SessionId, "ClientProductId", picaSessionParams.ClientProductId);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), SessionId, "EncryptionLevel", picaSessionParams.EncryptionLevel);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), SessionId, "HRes", picaSessionParams.HRes);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), SessionId, "VRes", picaSessionParams.VRes);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), SessionId, "WorkDirectory", picaSessionParams.WorkDirectory);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), SessionId, "UIModuleVersionH", picaSessionParams.UIModuleVersionH);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), SessionId, "UIModuleFlags", picaSessionParams.UIModuleFlags);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), SessionId, "UIPreferredIconBPP", picaSessionParams.UIPreferredIconBPP);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), SessionId, "PublishedName", picaSessionParams.PublishedName);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), SessionId, "WanScalersPresent", picaSessionParams.WanScalersPresent);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), SessionId, "ConnectedViaIpAddress", picaSessionParams.ConnectedViaIpAddress);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), SessionId, "ConnectedViaIpAddressFamily", picaSessionParams.ConnectedViaIpAddressFamily);

                }
                catch (Exception ex)
                {
                    trace.Except(ex);
                }
            }
        }
        #endregion Write Public Session Infos to Registry at Creation

        #region Write Public Session Infos to Registry

        /// <summary>
        /// Order used for a remote session: key, then the Cdm protocol, user info, then the
        /// remote-session step. Each step catches its own exceptions, so one failing step does not
        /// stop the ones after it.
        /// </summary>
        public void SessionParametersNewRemoteSessionInfo()
        {
            using (FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod()))
            {
                trace.Log(FunctionTraceLevel.Verbose, "SessionId: {0} SessionKey: {1}", SessionId, SessionKey);

                try
                {
                    SessionParametersSetSessionKey();
                    SessionParametersSetProtocol(Protocol.Cdm);
                    SessionParametersSetUserInfo();
                    SessionParametersSetRemoteSessionInfo();
                }
                catch (Exception ex)
                {
                    trace.Except(ex);
                }
            }
        }

        /// <summary>
        /// Same sequence as the remote variant, but it records the Console protocol and ends with
        /// the console step.
        /// </summary>
        public void SessionParametersNewConsoleInfo()
        {
            using (FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod()))
            {
                trace.Log(FunctionTraceLevel.Verbose, "SessionId: {0} SessionKey: {1}", SessionId, SessionKey);

                try
                {
                    SessionParametersSetSessionKey();
                    SessionParametersSetProtocol(Protocol.Console);
                    SessionParametersSetUserInfo();
                    SessionParametersSetConsoleInfo();
                }
                catch (Exception ex)
                {
                    trace.Except(ex);
                }
            }
        }

        /// <summary>
        /// Only traces entry; no setting is written in this method.
        /// </summary>
        protected void SessionParametersSetRemoteSessionInfo()
        {
            using (FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod()))
            {
                trace.Log(FunctionTraceLevel.Verbose, "SessionId: {0} SessionKey: {1}", SessionId, SessionKey);
            }
        }

        /// <summary>
        /// Only traces entry; no setting is written in this method.
        /// </summary>
        protected void SessionParametersSetConsoleInfo()
        {
            using (FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod()))
            {
                trace.Log(FunctionTraceLevel.Verbose, "SessionId: {0} SessionKey: {1}", SessionId, SessionKey);
            }
        }
        #endregion Write Public Session Infos to Registry        

        #region Destroy Public Session Infos from Registry at Destruction

        /// <summary>
        /// Clears this session id's settings. An IOException is swallowed without logging, while
        /// any other exception is traced.
        /// </summary>
        protected void SessionParametersDestroyAllExceptSessionKey()
        {
            using (FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod()))
            {
                trace.Log(FunctionTraceLevel.Verbose, "SessionId: {0} SessionKey: {1}", SessionId, SessionKey);

                try
                {
                    PolicyWriter.CleanRegistry(typeof(SessionParametersAccessors), SessionId);
                }
                catch (IOException)
                {
                    // Ok registry has already been removed
                }
                catch (Exception ex)
                {
                    trace.Except(ex);
                }
            }
        }

        /// <summary>
        /// Deletes the entry found by SessionKey rather than by session id; an IOException is
        /// ignored silently.
        /// </summary>
        protected void SessionParametersDestroySessionKey()
        {
            using (FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod()))
            {
                trace.Log(FunctionTraceLevel.Verbose, "SessionId: {0} SessionKey: {1}", SessionId, SessionKey);

                try
                {
                    PolicyWriter.DeleteSessionKey(SessionKey);
                }
                catch (IOException)
                {
                    // Ok registry has already been removed
                }
                catch (Exception ex)
                {
                    trace.Except(ex);
                }
            }
        }

        /// <summary>
        /// Order matters: the wipe runs first, then key and user info are written back. Reversing
        /// the order would erase the values just written.
        /// </summary>
        protected void SessionParametersDestroyRemoteConsoleInfo()
        {
            using (FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod()))
            {
                trace.Log(FunctionTraceLevel.Verbose, "SessionId: {0} SessionKey: {1}", SessionId, SessionKey);

                // remove all session registry except sessionkey, protocol and user info (that is required to validate connection)
                SessionParametersDestroyAllExceptSessionKey();
                SessionParametersSetSessionKey();
                SessionParametersSetUserInfo();
            }
        }

        /// <summary>
        /// Same steps as the remote console variant; it has no try of its own, because each called
        /// helper catches its own exceptions.
        /// </summary>
        protected void SessionParametersDestroyConsoleInfo()
        {
            using (FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod()))
            {
                trace.Log(FunctionTraceLevel.Verbose, "SessionId: {0} SessionKey: {1}", SessionId, SessionKey);

                SessionParametersDestroyAllExceptSessionKey();
                SessionParametersSetSessionKey();
                SessionParametersSetUserInfo();
            }
        }

        /// <summary>
        /// Identical body to the other destroy helpers: wipe, then restore the key and user info.
        /// </summary>
        protected void SessionParametersDestroyRemoteSessionInfo()
        {
            using (FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod()))
            {
                trace.Log(FunctionTraceLevel.Verbose, "SessionId: {0} SessionKey: {1}", SessionId, SessionKey);

                // remove all session registry except sessionkey, protocol and user info (that is required to validate connection)
                SessionParametersDestroyAllExceptSessionKey();
                SessionParametersSetSessionKey();
                SessionParametersSetUserInfo();
            }
        }

        #endregion Destroy Public Session Infos from Registry
        #endregion SessionParameters

        #region CLIENT CREDENTIALS

        /// <summary>
        /// Returns null when no credentials are held.
        /// </summary>
        protected string Ticket
        {
            get
            {
                if (_clientCredentials != null)
                    return _clientCredentials.Ticket;
                else
                    return null;
            }
        }

        /// <summary>
        /// Returns null when no credentials are held.
        /// </summary>
        protected string TicketType
        {
            get
            {
                if (_clientCredentials != null)
                    return _clientCredentials.TicketType;
                else
                    return null;
            }
        }

        /// <summary>
        /// Holds the container's lock for the whole using block. If no IcaSession is there, the
        /// current credentials are left as they are rather than cleared.
        /// </summary>
        protected void TakeOwnershipOfCredentials()
        {
            using (FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod()))
            {
                using (LockedItem<IcaSession> sessionItem = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                {
                    if (sessionItem != null && sessionItem.Item != null)
                        _clientCredentials = sessionItem.Item.TakeOwnershipOfCredentials();
                    else
                        trace.Log(FunctionTraceLevel.Verbose, "Unable to retrieve IcaSession object (expected) => unable to take ownership of credentials");
                }
            }
        }

        /// <summary>
        /// Hands the credentials back by reference and then clears the local field. When no
        /// IcaSession exists, the field keeps its value.
        /// </summary>
        protected void GiveOwnershipOfCredentials()
        {
            using (FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod()))
            {
                using (LockedItem<IcaSession> sessionItem = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                {
                    if (sessionItem != null && sessionItem.Item != null)
                    {
                        sessionItem.Item.GiveupOwnershipOfCredentials(ref _clientCredentials);
                        _clientCredentials = null;
                    }
                    else
                        trace.Log(FunctionTraceLevel.Verbose, "Unable to retrieve IcaSession object (expected) => unable to give back ownership of credentials");
                }
            }
        }

        /// <summary>
        /// Logs only the ticket length, 0 for null, never its content. The held credentials are
        /// replaced by a new instance carrying just this ticket.
        /// </summary>
        protected void TakeOwnershipOfBrokeredRemoteSessionCredentials(string ticket)
        {
            using (FunctionTrace trace =
                FunctionTrace.Enter(MethodBase.GetCurrentMethod()))
            {
                trace.Log(FunctionTraceLevel.Info, "Ticket length: {0}", ticket == null ? 0 : ticket.Length);

                _clientCredentials = new ClientCredentials();

                _clientCredentials.Ticket = ticket;
            }
        }

        /// <summary>
        /// Disposes and drops the held credentials; after the first call, repeated calls do
        /// nothing.
        /// </summary>
        protected void ClearCredentials()
        {
            using (FunctionTrace trace =
                FunctionTrace.Enter(MethodBase.GetCurrentMethod()))
            {
                if (_clientCredentials != null)
                {
                    _clientCredentials.Dispose();

                    _clientCredentials = null;
                }
            }
        }

        /// <summary>
        /// False when no credentials are held or when IsPassValid returns false.
        /// </summary>
        protected bool ValidCredentials
        {
            get { return _clientCredentials != null && _clientCredentials.IsPassValid(); }
        }

        /// <summary>
        /// May return null when no credentials are held.
        /// </summary>
        protected ClientCredentials Credentials
        {
            get { return _clientCredentials; }
        }
        #endregion CLIENT CREDENTIALS

        #region LOGON INFOS / EUEM MODEL

        #region LOGON INFORMATIONS

        /// <summary>
        /// Start empty rather than null, so readers need no null check.
        /// </summary>
        protected string _lastLicenseMessage = "";
        protected string _lastLicenseMessageTitle = "";
        protected string _lastClientCredentialsLogonUserSid = String.Empty;
        protected string _lastBrokeredUserSid = String.Empty;
        #endregion LOGON INFORMATIONS

        #region EUEM Model

        /// <summary>
        /// Created with the instance, so it is never null at first use.
        /// </summary>
        protected EuemData _euemData = new EuemData();
        #endregion EUEM Model
        #endregion LOGON INFOS / EUEM MODEL

        #region SAS Warning

        /// <summary>
        /// A count and the time of the last warning. DateTime.MinValue means no warning has been
        /// recorded; the lock object serializes updates to them.
        /// </summary>
        protected long _SasWarningIssued = 0;
        protected DateTime _LastSasWarning = DateTime.MinValue;
        /// <summary>
        /// A private lock object, so outside code cannot lock on it.
        /// </summary>
        private Object _lockSasWarning = new Object();
        #endregion SAS Warning

        #region START / END OF SESSION TRACES

        /// <summary>
        /// DateTime.MinValue marks a start time that has not been recorded yet.
        /// </summary>
        protected DateTime _SessionStartTime    = DateTime.MinValue;
        protected DateTime _ConnectionStartTime = DateTime.MinValue;
        /// <summary>
        /// One-shot flags so each start event is logged only once per instance.
        /// </summary>
        private bool _CeipConnectStartEventLogged = false;
        private bool _CeipSessionStartEventLogged = false;
        #endregion START / END OF SESSION TRACES
    }
}
