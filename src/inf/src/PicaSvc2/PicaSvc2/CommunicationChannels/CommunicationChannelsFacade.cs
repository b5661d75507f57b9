/*
 * Gathers eleven per-component facades and exposes a matching set of forwarding methods for each
 * component. The set has a registration check, wait handles keyed by session id, a send addressed
 * by session id, a receive that passes the sending connection along, and register and unregister
 * calls that take the connection object. Pipe connection classes drive the inbound side:
 * SSOnCpFilterServerConn registers on connect, forwards each read and unregisters on disconnect.
 * The two Remove methods at the end send one session id to every sub-facade. The IcaIface set is
 * the only one without an unregistered wait-handle accessor.
 */
using System.Threading;
using System.Reflection;
using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    /// <summary>
    /// CommunicationChannelSSOnCpFilterServer hands its connections the instance from Singleton.
    /// Registrations made through a connection can be seen only by callers that use that same
    /// instance.
    /// </summary>
    internal class CommunicationChannelsFacade
    {
        /// <summary>
        /// Each sub-facade field is set inline and never reassigned in this class, so each
        /// sub-facade lives exactly as long as this object.
        /// </summary>
        private AuthenticatorFacade _authenticatorFacade = new AuthenticatorFacade();

        private SCardAuthenticatorFacade _sCardAuthenticatorFacade = new SCardAuthenticatorFacade();

        /// <summary>
        /// Backs the AuthenticatorFilter methods, which are the ones SSOnCpFilterServerConn calls
        /// when it connects, reads and disconnects.
        /// </summary>
        private AuthenticatorFilterFacade _authenticatorFilterFacade = new AuthenticatorFilterFacade();

        private SessionAgentFacade _sessionAgentFacade = new SessionAgentFacade();

        private WinlogonHookFacade _winlogonHookFacade = new WinlogonHookFacade();

        private FusChoiceDialogHookFacade _fusChoiceDialogHookFacade = new FusChoiceDialogHookFacade();

        private UserAgentFacade _userAgentFacade = new UserAgentFacade();

        private ConfigFacade _configFacade = new ConfigFacade();

        /// <summary>
        /// Backs the IcaIface methods. There is no GetUnregisteredWaitHandle forwarder for this
        /// component, yet RemoveUnregisteredEventsForAllFacades still calls its
        /// RemoveUnregisteredEvent.
        /// </summary>
        private IcaIfaceFacade _icaIfaceFacade = new IcaIfaceFacade();

        private EuemRelayFacade _euemRelayFacade = new EuemRelayFacade();

        private DvcControllerFacade _dvcControllerFacade = new DvcControllerFacade();

        /// <summary>
        /// Left empty because the field initializers above run before the constructor body and
        /// create all the state.
        /// </summary>
        public CommunicationChannelsFacade()
        {
        }

        /// <summary>
        /// Query forwarders like this one skip FunctionTrace, so they leave no trace entry; the
        /// answer comes from the sub-facade's state for the given session id.
        /// </summary>
        public bool AuthenticatorIsRegistered(int sessionId)
        {
            return _authenticatorFacade.IsRegistered(sessionId);
        }

        /// <summary>
        /// The handle belongs to the sub-facade and is keyed by session id;
        /// RemoveRegisteredEventsForAllFacades later clears that session's registered event across
        /// all eleven sub-facades.
        /// </summary>
        public WaitHandle AuthenticatorGetRegisteredWaitHandle(int sessionId)
        {
            return _authenticatorFacade.GetRegisteredWaitHandle(sessionId);
        }

        /// <summary>
        /// Pairs with RemoveUnregisteredEventsForAllFacades the same way the registered handle
        /// pairs with RemoveRegisteredEventsForAllFacades.
        /// </summary>
        public WaitHandle AuthenticatorGetUnregisteredWaitHandle(int sessionId)
        {
            return _authenticatorFacade.GetUnregisteredWaitHandle(sessionId);
        }

        /// <summary>
        /// Outbound messages are addressed by session id, not by connection; the sub-facade decides
        /// which registered connection carries them. Exit is not in a finally block, so in every
        /// traced method here it runs only when the forwarded call returns normally.
        /// </summary>
        public void AuthenticatorSendMessage(int sessionId, Message message)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _authenticatorFacade.SendMessage(sessionId, message);
            ft.Exit();
        }

        /// <summary>
        /// Inbound path: the connection passes itself along with the message, so the sub-facade
        /// learns which peer sent it without a session id.
        /// </summary>
        public void AuthenticatorReceiveMessage(SSOnCpServerConn sSOnCpServerConn, Message message)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _authenticatorFacade.ReceiveMessage(sSOnCpServerConn, message);
            ft.Exit();
        }

        /// <summary>
        /// The key handed down is the connection object itself. Unregister takes the same type, and
        /// SSOnCpFilterServerConn passes the same instance, this, to both calls.
        /// </summary>
        public void AuthenticatorRegister(SSOnCpServerConn sSOnCpServerConn)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _authenticatorFacade.Register(sSOnCpServerConn);
            ft.Exit();
        }

        public void AuthenticatorUnregister(SSOnCpServerConn sSOnCpServerConn)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _authenticatorFacade.Unregister(sSOnCpServerConn);
            ft.Exit();
        }

        /// <summary>
        /// Same shape as the Authenticator set, but the parameters elsewhere in this set are typed
        /// to SSOnSCardCpServerConn. The compiler therefore rejects a plain SSOnCpServerConn here.
        /// </summary>
        public bool SCardAuthenticatorIsRegistered(int sessionId)
        {
            return _sCardAuthenticatorFacade.IsRegistered(sessionId);
        }

        public WaitHandle SCardAuthenticatorGetRegisteredWaitHandle(int sessionId)
        {
            return _sCardAuthenticatorFacade.GetRegisteredWaitHandle(sessionId);
        }

        public WaitHandle SCardAuthenticatorGetUnregisteredWaitHandle(int sessionId)
        {
            return _sCardAuthenticatorFacade.GetUnregisteredWaitHandle(sessionId);
        }

        /// <summary>
        /// Goes only to the smart-card sub-facade, so a message meant for the other authenticator
        /// channel must use AuthenticatorSendMessage instead.
        /// </summary>
        public void SCardAuthenticatorSendMessage(int sessionId, Message message)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _sCardAuthenticatorFacade.SendMessage(sessionId, message);
            ft.Exit();
        }

        /// <summary>
        /// The SSOnSCardCpServerConn type keeps smart-card traffic on its own sub-facade, apart
        /// from the password authenticator set above.
        /// </summary>
        public void SCardAuthenticatorReceiveMessage(SSOnSCardCpServerConn sSOnSCardCpServerConn, Message message)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _sCardAuthenticatorFacade.ReceiveMessage(sSOnSCardCpServerConn, message);
            ft.Exit();
        }

        /// <summary>
        /// Register and Unregister for a connection are expected to come in pairs from that
        /// connection, as the filter connection shows with its connect and disconnect hooks.
        /// </summary>
        public void SCardAuthenticatorRegister(SSOnSCardCpServerConn sSOnSCardCpServerConn)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _sCardAuthenticatorFacade.Register(sSOnSCardCpServerConn);
            ft.Exit();
        }

        public void SCardAuthenticatorUnregister(SSOnSCardCpServerConn sSOnSCardCpServerConn)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _sCardAuthenticatorFacade.Unregister(sSOnSCardCpServerConn);
            ft.Exit();
        }

        /// <summary>
        /// Answers from the filter sub-facade, which SSOnCpFilterServerConn updates when its pipe
        /// connects and disconnects.
        /// </summary>
        public bool AuthenticatorFilterIsRegistered(int sessionId)
        {
            return _authenticatorFilterFacade.IsRegistered(sessionId);
        }

        /// <summary>
        /// A caller waiting for the filter to connect in a session can block on this handle. The
        /// handle stays tied to the sub-facade's event until that event is removed for the session.
        /// </summary>
        public WaitHandle AuthenticatorFilterGetRegisteredWaitHandle(int sessionId)
        {
            return _authenticatorFilterFacade.GetRegisteredWaitHandle(sessionId);
        }

        public WaitHandle AuthenticatorFilterGetUnregisteredWaitHandle(int sessionId)
        {
            return _authenticatorFilterFacade.GetUnregisteredWaitHandle(sessionId);
        }

        /// <summary>
        /// Sends to whichever filter connection the sub-facade holds for that session;
        /// SSOnCpFilterServerConn leaves OnWriteMessage empty, so nothing here follows up on a
        /// completed write.
        /// </summary>
        public void AuthenticatorFilterSendMessage(int sessionId, Message message)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _authenticatorFilterFacade.SendMessage(sessionId, message);
            ft.Exit();
        }

        /// <summary>
        /// Called from SSOnCpFilterServerConn.OnReadMessage after each completed read, just before
        /// that connection posts its next read.
        /// </summary>
        public void AuthenticatorFilterReceiveMessage(SSOnCpFilterServerConn sSOnCpFilterServerConn, Message message)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _authenticatorFilterFacade.ReceiveMessage(sSOnCpFilterServerConn, message);
            ft.Exit();
        }

        /// <summary>
        /// Called from SSOnCpFilterServerConn.OnConnectedIO before the first read is posted, so
        /// every message forwarded below comes from a connection already registered.
        /// </summary>
        public void AuthenticatorFilterRegister(SSOnCpFilterServerConn sSOnCpFilterServerConn)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _authenticatorFilterFacade.Register(sSOnCpFilterServerConn);
            ft.Exit();
        }

        /// <summary>
        /// Called from SSOnCpFilterServerConn.OnDisconnectingIO. It is the last facade call that
        /// connection makes for its pipe.
        /// </summary>
        public void AuthenticatorFilterUnregister(SSOnCpFilterServerConn sSOnCpFilterServerConn)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _authenticatorFilterFacade.Unregister(sSOnCpFilterServerConn);
            ft.Exit();
        }

        /// <summary>
        /// Session agent queries follow the same pattern. The answer depends only on what
        /// SessionAgentRegister and SessionAgentUnregister have recorded for this session id.
        /// </summary>
        public bool SessionAgentIsRegistered(int sessionId)
        {
            return _sessionAgentFacade.IsRegistered(sessionId);
        }

        public WaitHandle SessionAgentGetRegisteredWaitHandle(int sessionId)
        {
            return _sessionAgentFacade.GetRegisteredWaitHandle(sessionId);
        }

        public WaitHandle SessionAgentGetUnregisteredWaitHandle(int sessionId)
        {
            return _sessionAgentFacade.GetUnregisteredWaitHandle(sessionId);
        }

        /// <summary>
        /// Traced like every other send, with a FunctionTrace entry built from the current method
        /// and closed after the forward returns.
        /// </summary>
        public void SessionAgentSendMessage(int sessionId, Message message)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _sessionAgentFacade.SendMessage(sessionId, message);
            ft.Exit();
        }

        /// <summary>
        /// Only SessionAgentServerConn instances are accepted, so messages from other pipe types
        /// cannot land in the session agent sub-facade.
        /// </summary>
        public void SessionAgentReceiveMessage(SessionAgentServerConn sessionAgentServerConn, Message message)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _sessionAgentFacade.ReceiveMessage(sessionAgentServerConn, message);
            ft.Exit();
        }

        public void SessionAgentRegister(SessionAgentServerConn sessionAgentServerConn)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _sessionAgentFacade.Register(sessionAgentServerConn);
            ft.Exit();
        }

        public void SessionAgentUnregister(SessionAgentServerConn sessionAgentServerConn)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _sessionAgentFacade.Unregister(sessionAgentServerConn);
            ft.Exit();
        }

        /// <summary>
        /// The Winlogon hook set repeats the same eight-method pattern; only the sub-facade and
        /// connection type differ.
        /// </summary>
        public bool WinlogonHookIsRegistered(int sessionId)
        {
            return _winlogonHookFacade.IsRegistered(sessionId);
        }

        public WaitHandle WinlogonHookGetRegisteredWaitHandle(int sessionId)
        {
            return _winlogonHookFacade.GetRegisteredWaitHandle(sessionId);
        }

        public WaitHandle WinlogonHookGetUnregisteredWaitHandle(int sessionId)
        {
            return _winlogonHookFacade.GetUnregisteredWaitHandle(sessionId);
        }

        /// <summary>
        /// Addressed by session id, so a caller needs no reference to the hook connection to reach
        /// it.
        /// </summary>
        public void WinlogonHookSendMessage(int sessionId, Message message)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _winlogonHookFacade.SendMessage(sessionId, message);
            ft.Exit();
        }

        /// <summary>
        /// WinlogonHookServerConn passes itself in, so the sub-facade can tell which hook
        /// connection sent the message.
        /// </summary>
        public void WinlogonHookReceiveMessage(WinlogonHookServerConn winlogonHookServerConn, Message message)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _winlogonHookFacade.ReceiveMessage(winlogonHookServerConn, message);
            ft.Exit();
        }

        public void WinlogonHookRegister(WinlogonHookServerConn winlogonHookServerConn)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _winlogonHookFacade.Register(winlogonHookServerConn);
            ft.Exit();
        }

        public void WinlogonHookUnregister(WinlogonHookServerConn winlogonHookServerConn)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _winlogonHookFacade.Unregister(winlogonHookServerConn);
            ft.Exit();
        }

        /// <summary>
        /// Same pattern for the choice-dialog hook, served by its own sub-facade so its
        /// registrations stay apart from the Winlogon hook's.
        /// </summary>
        public bool FusChoiceDialogHookIsRegistered(int sessionId)
        {
            return _fusChoiceDialogHookFacade.IsRegistered(sessionId);
        }

        public WaitHandle FusChoiceDialogHookGetRegisteredWaitHandle(int sessionId)
        {
            return _fusChoiceDialogHookFacade.GetRegisteredWaitHandle(sessionId);
        }

        public WaitHandle FusChoiceDialogHookGetUnregisteredWaitHandle(int sessionId)
        {
            return _fusChoiceDialogHookFacade.GetUnregisteredWaitHandle(sessionId);
        }

        public void FusChoiceDialogHookSendMessage(int sessionId, Message message)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _fusChoiceDialogHookFacade.SendMessage(sessionId, message);
            ft.Exit();
        }

        /// <summary>
        /// The typed parameter keeps messages from this hook out of every other sub-facade.
        /// </summary>
        public void FusChoiceDialogHookReceiveMessage(FusChoiceDialogHookServerConn fusChoiceDialogHookServerConn, Message message)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _fusChoiceDialogHookFacade.ReceiveMessage(fusChoiceDialogHookServerConn, message);
            ft.Exit();
        }

        public void FusChoiceDialogHookRegister(FusChoiceDialogHookServerConn fusChoiceDialogHookServerConn)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _fusChoiceDialogHookFacade.Register(fusChoiceDialogHookServerConn);
            ft.Exit();
        }

        public void FusChoiceDialogHookUnregister(FusChoiceDialogHookServerConn fusChoiceDialogHookServerConn)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _fusChoiceDialogHookFacade.Unregister(fusChoiceDialogHookServerConn);
            ft.Exit();
        }

        /// <summary>
        /// The user agent set follows the same pattern. Each session id has registered and
        /// unregistered handles that the Remove methods clear.
        /// </summary>
        public bool UserAgentIsRegistered(int sessionId)
        {
            return _userAgentFacade.IsRegistered(sessionId);
        }

        public WaitHandle UserAgentGetRegisteredWaitHandle(int sessionId)
        {
            return _userAgentFacade.GetRegisteredWaitHandle(sessionId);
        }

        public WaitHandle UserAgentGetUnregisteredWaitHandle(int sessionId)
        {
            return _userAgentFacade.GetUnregisteredWaitHandle(sessionId);
        }

        public void UserAgentSendMessage(int sessionId, Message message)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _userAgentFacade.SendMessage(sessionId, message);
            ft.Exit();
        }

        /// <summary>
        /// Receives from UserAgentServerConn only; the connection object serves as the sender's
        /// identity.
        /// </summary>
        public void UserAgentReceiveMessage(UserAgentServerConn userAgentServerConn, Message message)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _userAgentFacade.ReceiveMessage(userAgentServerConn, message);
            ft.Exit();
        }

        public void UserAgentRegister(UserAgentServerConn userAgentServerConn)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _userAgentFacade.Register(userAgentServerConn);
            ft.Exit();
        }

        public void UserAgentUnregister(UserAgentServerConn userAgentServerConn)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _userAgentFacade.Unregister(userAgentServerConn);
            ft.Exit();
        }

        /// <summary>
        /// The config channel uses the same session-keyed registration check as the others.
        /// </summary>
        public bool ConfigIsRegistered(int sessionId)
        {
            return _configFacade.IsRegistered(sessionId);
        }

        public WaitHandle ConfigGetRegisteredWaitHandle(int sessionId)
        {
            return _configFacade.GetRegisteredWaitHandle(sessionId);
        }

        public WaitHandle ConfigGetUnregisteredWaitHandle(int sessionId)
        {
            return _configFacade.GetUnregisteredWaitHandle(sessionId);
        }

        public void ConfigSendMessage(int sessionId, Message message)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _configFacade.SendMessage(sessionId, message);
            ft.Exit();
        }

        /// <summary>
        /// Forwards with the ConfigServerConn reference so the sub-facade can answer on that same
        /// connection.
        /// </summary>
        public void ConfigReceiveMessage(ConfigServerConn configServerConn, Message message)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _configFacade.ReceiveMessage(configServerConn, message);
            ft.Exit();
        }

        public void ConfigRegister(ConfigServerConn configServerConn)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _configFacade.Register(configServerConn);
            ft.Exit();
        }

        public void ConfigUnregister(ConfigServerConn configServerConn)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _configFacade.Unregister(configServerConn);
            ft.Exit();
        }

        /// <summary>
        /// The ICA interface set has a registered wait handle but no unregistered one exposed here.
        /// </summary>
        public bool IcaIfaceIsRegistered(int sessionId)
        {
            return _icaIfaceFacade.IsRegistered(sessionId);
        }

        public WaitHandle IcaIfaceGetRegisteredWaitHandle(int sessionId)
        {
            return _icaIfaceFacade.GetRegisteredWaitHandle(sessionId);
        }

        public void IcaIfaceSendMessage(int sessionId, Message message)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _icaIfaceFacade.SendMessage(sessionId, message);
            ft.Exit();
        }

        /// <summary>
        /// The parameter has the same name as its type; inside the body the name refers to the
        /// argument.
        /// </summary>
        public void IcaIfaceReceiveMessage(IcaIfaceServerConn IcaIfaceServerConn, Message message)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _icaIfaceFacade.ReceiveMessage(IcaIfaceServerConn, message);
            ft.Exit();
        }

        public void IcaIfaceRegister(IcaIfaceServerConn IcaIfaceServerConn)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _icaIfaceFacade.Register(IcaIfaceServerConn);
            ft.Exit();
        }

        /// <summary>
        /// No unregistered wait handle is offered for this component, so callers cannot wait here
        /// for this unregister.
        /// </summary>
        public void IcaIfaceUnregister(IcaIfaceServerConn IcaIfaceServerConn)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _icaIfaceFacade.Unregister(IcaIfaceServerConn);
            ft.Exit();
        }

        /// <summary>
        /// The EUEM relay set follows the full pattern, including both wait handles.
        /// </summary>
        public bool EuemRelayIsRegistered(int sessionId)
        {
            return _euemRelayFacade.IsRegistered(sessionId);
        }

        public WaitHandle EuemRelayGetRegisteredWaitHandle(int sessionId)
        {
            return _euemRelayFacade.GetRegisteredWaitHandle(sessionId);
        }

        public WaitHandle EuemRelayGetUnregisteredWaitHandle(int sessionId)
        {
            return _euemRelayFacade.GetUnregisteredWaitHandle(sessionId);
        }

        public void EuemRelaySendMessage(int sessionId, Message message)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _euemRelayFacade.SendMessage(sessionId, message);
            ft.Exit();
        }

        /// <summary>
        /// Only EuemRelayServerConn instances are accepted, keeping this traffic on its own
        /// sub-facade.
        /// </summary>
        public void EuemRelayReceiveMessage(EuemRelayServerConn euemRelayServerConn, Message message)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _euemRelayFacade.ReceiveMessage(euemRelayServerConn, message);
            ft.Exit();
        }

        public void EuemRelayRegister(EuemRelayServerConn euemRelayServerConn)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _euemRelayFacade.Register(euemRelayServerConn);
            ft.Exit();
        }

        public void EuemRelayUnregister(EuemRelayServerConn euemRelayServerConn)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _euemRelayFacade.Unregister(euemRelayServerConn);
            ft.Exit();
        }

        /// <summary>
        /// The DVC controller set is the last of the eleven. It uses the same session-keyed queries
        /// and handles.
        /// </summary>
        public bool DvcControllerIsRegistered(int sessionId)
        {
            return _dvcControllerFacade.IsRegistered(sessionId);
        }

        public WaitHandle DvcControllerGetRegisteredWaitHandle(int sessionId)
        {
            return _dvcControllerFacade.GetRegisteredWaitHandle(sessionId);
        }

        public WaitHandle DvcControllerGetUnregisteredWaitHandle(int sessionId)
        {
            return _dvcControllerFacade.GetUnregisteredWaitHandle(sessionId);
        }

        public void DvcControllerSendMessage(int sessionId, Message message)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _dvcControllerFacade.SendMessage(sessionId, message);
            ft.Exit();
        }

        /// <summary>
        /// Receives are tied to DvcControllerServerConn, so only that connection type can feed this
        /// sub-facade.
        /// </summary>
        public void DvcControllerReceiveMessage(DvcControllerServerConn dvcControllerServerConn, Message message)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _dvcControllerFacade.ReceiveMessage(dvcControllerServerConn, message);
            ft.Exit();
        }

        public void DvcControllerRegister(DvcControllerServerConn dvcControllerServerConn)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _dvcControllerFacade.Register(dvcControllerServerConn);
            ft.Exit();
        }

        public void DvcControllerUnregister(DvcControllerServerConn dvcControllerServerConn)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _dvcControllerFacade.Unregister(dvcControllerServerConn);
            ft.Exit();
        }

        /// <summary>
        /// Clears the session's registered event in all eleven sub-facades, in field order. If one
        /// call throws, the calls after it are skipped, and nothing here is traced.
        /// </summary>
        public void RemoveRegisteredEventsForAllFacades(int sessionId)
        {
            _authenticatorFacade.RemoveRegisteredEvent(sessionId);
            _sCardAuthenticatorFacade.RemoveRegisteredEvent(sessionId);
            _authenticatorFilterFacade.RemoveRegisteredEvent(sessionId);
            _sessionAgentFacade.RemoveRegisteredEvent(sessionId);
            _winlogonHookFacade.RemoveRegisteredEvent(sessionId);
            _fusChoiceDialogHookFacade.RemoveRegisteredEvent(sessionId);
            _userAgentFacade.RemoveRegisteredEvent(sessionId);
            _configFacade.RemoveRegisteredEvent(sessionId);
            _icaIfaceFacade.RemoveRegisteredEvent(sessionId);
            _euemRelayFacade.RemoveRegisteredEvent(sessionId);
            _dvcControllerFacade.RemoveRegisteredEvent(sessionId);
        }

        /// <summary>
        /// Calls only RemoveUnregisteredEvent, so a caller that wants both kinds cleared for a
        /// session calls this and RemoveRegisteredEventsForAllFacades. An exception part way
        /// through leaves the later sub-facades untouched.
        /// </summary>
        public void RemoveUnregisteredEventsForAllFacades(int sessionId)
        {
            _authenticatorFacade.RemoveUnregisteredEvent(sessionId);
            _sCardAuthenticatorFacade.RemoveUnregisteredEvent(sessionId);
            _authenticatorFilterFacade.RemoveUnregisteredEvent(sessionId);
            _sessionAgentFacade.RemoveUnregisteredEvent(sessionId);
            _winlogonHookFacade.RemoveUnregisteredEvent(sessionId);
            _fusChoiceDialogHookFacade.RemoveUnregisteredEvent(sessionId);
            _userAgentFacade.RemoveUnregisteredEvent(sessionId);
            _configFacade.RemoveUnregisteredEvent(sessionId);
            _icaIfaceFacade.RemoveUnregisteredEvent(sessionId);
            _euemRelayFacade.RemoveUnregisteredEvent(sessionId);
            _dvcControllerFacade.RemoveUnregisteredEvent(sessionId);
        }
    }
}
