/*
 * Holds the event handlers for four states of a session state machine:
 * RemoteConsoleDisconnectedLoggedOut, RemoteConsoleDisconnectedLockPending,
 * RemoteConsoleDisconnectedLocked and RemoteConsoleLoggingOff. Each handler receives an FsmEvent
 * and an FsmTransitionResult, acts on singletons such as PrintManager, StateManager,
 * BrokerAgentFacade and KVMControl, and marks the result. The handlers share instance state:
 * UserSid, Username, Domain, SessionId, SessionKey and UserTokenHandle. A PreLogon or Logon
 * handler fills this state and later logoff handlers read it. Many handlers end with the same
 * three steps: switch the display to local, end the KVM session and re-enable digitizer devices.
 * The Locked state's entry and leave handlers form a pair that starts and stops a timer and turns
 * SAS filtering off and back on.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using Obrotro.PicaSessionParameters;
using Obrotro.Ica;
using Obrotro.Diagnostics;
using Obrotro.Portica.Base;
using Obrotro.Session;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;
using NtStatus = Obrotro.Utils.Kernel32.NtStatus;

using Obrotro.CDMSettings;
using Obrotro.CDMPolicies;
using Obrotro.WinstationSettings;
using Obrotro.IOSettings;
using Obrotro.ICASettings;

namespace Obrotro.Portica
{
    internal partial class Win7MainFsm : WinBaseFsm
    {
        /// <summary>
        /// Takes the user SID from the pre-logon event and grants that SID access to three
        /// communication channels. The SID is kept so that the Logon and Logoff handlers below can
        /// use it without this event.
        /// </summary>
        private void RemoteConsoleDisconnectedLoggedOut_OnPreLogon(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            FsmEventPreLogon fsmEventPreLogon = evt as FsmEventPreLogon;
            functionTrace.Log(FunctionTraceLevel.Debug, "UserSid: {0}", fsmEventPreLogon.UserSid);

            // Stored on the instance because later handlers read this.UserSid. These include the
            // Logon notifications and the access-rights removal in every Logoff handler.
            this.UserSid = fsmEventPreLogon.UserSid;

            // for security communication, Obrotro.Client.UiViews.exe and GetSessionInfo.exe needs access right.
            AddUserAccessRightsToCommunicationChannelUserAgent(this.UserSid);
            AddUserAccessRightsToCommunicationChannelFusChoiceDialog(this.UserSid);
            AddUserAccessRightsToCommunicationChannelIcaIface(this.UserSid);

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Copies the user name and domain from the logon event and builds the user token. It then
        /// pushes logon state to printing, state management, session parameters and the broker, and
        /// finally asks for logon not to be cancelled.
        /// </summary>
        private void RemoteConsoleDisconnectedLoggedOut_OnLogon(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            FsmEventLogon fsmEventLogon = evt as FsmEventLogon;
            functionTrace.Log(FunctionTraceLevel.Token, "Username: {0} Domain: {1}", fsmEventLogon.Username, fsmEventLogon.Domain );

            this.Username = fsmEventLogon.Username;
            this.Domain = fsmEventLogon.Domain;

            // Must run before PrintManager.NotifyUserLogon below, which passes
            // this.UserTokenHandle.
            InitializeUserTokenHandle();

            // Any exception here is only logged. The transition still succeeds and
            // RequestLockWorkstation still runs. A throw partway through skips the remaining
            // steps, for example the broker notifications when a session-parameter setter fails.
            try
            {
                SetUsernameDomainInConfigurationManager(this.Username, this.Domain);

                Singleton<PrintManager>.Instance.NotifyConsoleLogon(this.UserSid);
                Singleton<PrintManager>.Instance.NotifyUserLogon(this.SessionId, this.UserTokenHandle);

                Singleton<StateManager>.Instance.NotifyConsoleLogon(this.UserSid);

                // Don't use IPC for these
                SessionParametersSetSessionKey();
                // The protocol is recorded as Console here. The reconnect fallback in
                // RemoteConsoleDisconnectedLocked_OnRemoteConsoleConnect records Remote instead.
                SessionParametersSetProtocol(Ica.Protocol.Console);
                SessionParametersSetSessionState(Ica.Session_State.Ready);
                SessionParametersSetUserInfo();
                SessionParametersSetConsoleInfo();
                SessionParametersSetUserLogonTime();

                // NotifyLogon and NotifyLogonComplete are sent back to back with the same session
                // key and id, because the whole logon is handled in this one transition.
                Singleton<BrokerAgentFacade>.Instance.NotifyLogon(this.SessionKey, this.SessionId);
                Singleton<BrokerAgentFacade>.Instance.NotifyLogonComplete(this.SessionKey, this.SessionId);
            }
            catch (Exception exception)
            {
                functionTrace.Except(exception);
            }

            // Don't cancel logon (set LogonNotify):
            RequestLockWorkstation(false);

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Sends the logoff to printing with the session id and token handle and records the logoff
        /// by session id. The LockPending and Locked PreLogoff handlers use the same body.
        /// </summary>
        private void RemoteConsoleDisconnectedLoggedOut_OnPreLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            Singleton<PrintManager>.Instance.NotifyUserLogoff(this.SessionId, this.UserTokenHandle);
            Singleton<Euem>.Instance.RecordLogOff(this.SessionId);
                                
            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// In the logged-out state, logoff only notifies printing and state management of a
        /// remote-console logoff and removes channel access. Unlike the LockPending and Locked
        /// Logoff handlers, it sends no broker notification and does not tear down session
        /// parameters.
        /// </summary>
        private void RemoteConsoleDisconnectedLoggedOut_OnLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            Singleton<PrintManager>.Instance.NotifyRemoteConsoleLogoff(this.UserSid);
            Singleton<StateManager>.Instance.NotifyRemoteConsoleLogoff(this.UserSid);

            // Removal of the three channel rights runs only when a non-empty SID was stored. This
            // mirrors the grants made in the PreLogon handler.
            if (UserSid != String.Empty)
            {
                RemoveUserAccessRightsFromCommunicationChannelUserAgent(this.UserSid);
                RemoveUserAccessRightsFromCommunicationChannelFusChoiceDialog(this.UserSid);
                RemoveUserAccessRightsFromCommunicationChannelIcaIface(this.UserSid);
            }
            
            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Ends remote control of the console on a switch to a remote session. It hands the display
        /// back to local, ends the KVM session and re-enables digitizer devices, in that order.
        /// </summary>
        private void RemoteConsoleDisconnectedLoggedOut_OnSwitchToRemoteSession(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            this.DisplayManager.SwitchDisplayToLocal(true);

            Singleton<KVMControl>.Instance.SessionEnd();
            EnableDisableHIDDigitizerInputDevices(true);            // Enable "digitizer" devices (MS Surface stuff)

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Only logs the SID carried by the notice event. No display, KVM or session state is
        /// changed, and the transition succeeds.
        /// </summary>
        private void RemoteConsoleDisconnectedLoggedOut_OnSwitchToRemoteSessionFusNotice(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            FsmEventSwitchToRemoteSessionFusNotice fsmEventSwitchToRemoteSessionFusNotice = evt as FsmEventSwitchToRemoteSessionFusNotice;
            functionTrace.Log(FunctionTraceLevel.ApiIo, "UserSid: {0}", fsmEventSwitchToRemoteSessionFusNotice.UserSid);

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// The accept event gets the same teardown as SwitchToRemoteSession: display to local, KVM
        /// session end and digitizers re-enabled.
        /// </summary>
        private void RemoteConsoleDisconnectedLoggedOut_OnSwitchToRemoteSessionFusAccept(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            this.DisplayManager.SwitchDisplayToLocal(true);

            Singleton<KVMControl>.Instance.SessionEnd();
            EnableDisableHIDDigitizerInputDevices(true);            // Enable "digitizer" devices (MS Surface stuff) 

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Power suspend gets the same three-step teardown so that local display and input are back
        /// before the machine suspends.
        /// </summary>
        private void RemoteConsoleDisconnectedLoggedOut_OnPowerSuspend(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            this.DisplayManager.SwitchDisplayToLocal(true);

            Singleton<KVMControl>.Instance.SessionEnd();
            EnableDisableHIDDigitizerInputDevices(true);            // Enable "digitizer" devices (MS Surface stuff) 

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// In this state, shutdown runs the full teardown. The LockPending and Locked Shutdown
        /// handlers only mark success.
        /// </summary>
        private void RemoteConsoleDisconnectedLoggedOut_OnShutdown(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            this.DisplayManager.SwitchDisplayToLocal(true);

            Singleton<KVMControl>.Instance.SessionEnd();
            EnableDisableHIDDigitizerInputDevices(true);            // Enable "digitizer" devices (MS Surface stuff) 

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Ctrl+Alt+Del in the logged-out state tears down immediately. The Locked state's handler
        /// waits first and stops the listeners.
        /// </summary>
        private void RemoteConsoleDisconnectedLoggedOut_OnCtrlAltDel(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            this.DisplayManager.SwitchDisplayToLocal(true);

            Singleton<KVMControl>.Instance.SessionEnd();
            EnableDisableHIDDigitizerInputDevices(true);            // Enable "digitizer" devices (MS Surface stuff) 

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// A service stop runs the same teardown, which leaves the console with local display and
        /// digitizer input.
        /// </summary>
        private void RemoteConsoleDisconnectedLoggedOut_OnServiceStop(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            this.DisplayManager.SwitchDisplayToLocal(true);

            Singleton<KVMControl>.Instance.SessionEnd();
            EnableDisableHIDDigitizerInputDevices(true);            // Enable "digitizer" devices (MS Surface stuff) 

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// A console disconnect in the logged-out state needs no work, so the transition only
        /// succeeds.
        /// </summary>
        private void RemoteConsoleDisconnectedLoggedOut_OnConsoleDisconnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Runs on entry to the Locked state. It starts the disconnected timer and turns off SAS
        /// filtering for as long as the state lasts.
        /// </summary>
        private void RemoteConsoleDisconnectedLocked_EntryHandler(FsmEvent evt, FsmState previousState)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Paired with StopDisconnectedTimer in the leave handler, so the timer lives exactly
            // as long as the state.
            StartDisconnectedTimer();

            Singleton<KVMControl>.Instance.DisableSasFilteringIfKeyboardRemote();               // Disable Special Attention Sequence Filtering if Remote

            functionTrace.Exit();
        }

        /// <summary>
        /// Runs on leaving the Locked state for any event. It undoes both steps of the entry
        /// handler so the timer and SAS filtering never outlive the state.
        /// </summary>
        private void RemoteConsoleDisconnectedLocked_LeaveHandler(FsmEvent evt, FsmState nextState)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            StopDisconnectedTimer();

            Singleton<KVMControl>.Instance.EnableSasFilteringIfKeyboardRemote();                // Enable Special Attention Sequence Filtering if Remote

            functionTrace.Exit();
        }

        /// <summary>
        /// Same pre-logoff body as the other two states: a printing logoff with session id and
        /// token, and a logoff record.
        /// </summary>
        private void RemoteConsoleDisconnectedLockPending_OnPreLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            Singleton<PrintManager>.Instance.NotifyUserLogoff(this.SessionId, this.UserTokenHandle);
            Singleton<Euem>.Instance.RecordLogOff(this.SessionId);
                                
            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Performs the full logoff while a lock is pending. It marks the session as in pre-logoff
        /// and notifies the broker. It then tears down console display and input, tells printing
        /// and state management, and removes the user's channel access. Session parameters and the
        /// FSM itself are destroyed only when delayed logoff notification is off.
        /// </summary>
        private void RemoteConsoleDisconnectedLockPending_OnLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // The pre-logoff flag is set before the broker's NotifyPreLogoff.
            SessionParametersSetSessionInPreLogoff(true);
            Singleton<BrokerAgentFacade>.Instance.NotifyPreLogoff(this.SessionKey, this.SessionId);            
            // With delayed logoff notification on, NotifyLogoff is not sent here.
            // RemoteConsoleLoggingOff_OnConsoleDisconnect sends it together with the same
            // teardown.
            if(!PorticaService.IsDelayLogoffNotificationEnabled) {
                Singleton<BrokerAgentFacade>.Instance.NotifyLogoff(this.SessionKey, this.SessionId);
            }

            CeipLogSessionTerminateEvent();

            this.DisplayManager.SwitchDisplayToLocal(true);

            Singleton<KVMControl>.Instance.SessionEnd();
            EnableDisableHIDDigitizerInputDevices(true);            // Enable "digitizer" devices (MS Surface stuff)

            Singleton<PrintManager>.Instance.NotifyConsoleLogoff(this.UserSid);
            Singleton<StateManager>.Instance.NotifyConsoleLogoff(this.UserSid);

            // The same flag guards destruction. With delay on, session parameters, the session key
            // and the FSM stay alive past this handler. With delay off, the parameters are
            // destroyed first, then the key, then the FSM.
            if (!PorticaService.IsDelayLogoffNotificationEnabled) {
                SessionParametersDestroyAllExceptSessionKey();
                SessionParametersDestroySessionKey();
                Singleton<SessionManager>.Instance.DestroyWinFsm(this.SessionId);
            }

            // Channel rights are removed with no check on UserSid. The logged-out Logoff handler
            // checks it first.
            RemoveUserAccessRightsFromCommunicationChannelUserAgent(this.UserSid);
            RemoveUserAccessRightsFromCommunicationChannelFusChoiceDialog(this.UserSid);
            RemoveUserAccessRightsFromCommunicationChannelIcaIface(this.UserSid);

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// On lock, only the locked-state event is raised before the transition succeeds.
        /// </summary>
        private void RemoteConsoleDisconnectedLockPending_OnLock(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            SetSessionInLockedStateEvent();

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// A console disconnect during lock-pending ends remote control with the usual three steps.
        /// </summary>
        private void RemoteConsoleDisconnectedLockPending_OnConsoleDisconnect(FsmEvent evet, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            this.DisplayManager.SwitchDisplayToLocal(true);

            Singleton<KVMControl>.Instance.SessionEnd();
            EnableDisableHIDDigitizerInputDevices(true);            // Enable "digitizer" devices (MS Surface stuff) 

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Same teardown as the other switch handlers.
        /// </summary>
        private void RemoteConsoleDisconnectedLockPending_OnSwitchToRemoteSession(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            this.DisplayManager.SwitchDisplayToLocal(true);

            Singleton<KVMControl>.Instance.SessionEnd();
            EnableDisableHIDDigitizerInputDevices(true);            // Enable "digitizer" devices (MS Surface stuff) 

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Only logs the notice's SID. Nothing changes.
        /// </summary>
        private void RemoteConsoleDisconnectedLockPending_OnSwitchToRemoteSessionFusNotice(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            FsmEventSwitchToRemoteSessionFusNotice fsmEventSwitchToRemoteSessionFusNotice = evt as FsmEventSwitchToRemoteSessionFusNotice;
            functionTrace.Log(FunctionTraceLevel.ApiIo, "UserSid: {0}", fsmEventSwitchToRemoteSessionFusNotice.UserSid);

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Accepting the switch ends remote control the same way as a plain switch.
        /// </summary>
        private void RemoteConsoleDisconnectedLockPending_OnSwitchToRemoteSessionFusAccept(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            this.DisplayManager.SwitchDisplayToLocal(true);

            Singleton<KVMControl>.Instance.SessionEnd();
            EnableDisableHIDDigitizerInputDevices(true);            // Enable "digitizer" devices (MS Surface stuff) 

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Power suspend restores local display and input before suspending.
        /// </summary>
        private void RemoteConsoleDisconnectedLockPending_OnPowerSuspend(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            this.DisplayManager.SwitchDisplayToLocal(true);

            Singleton<KVMControl>.Instance.SessionEnd();
            EnableDisableHIDDigitizerInputDevices(true);            // Enable "digitizer" devices (MS Surface stuff) 

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Shutdown during lock-pending performs no teardown and only marks success.
        /// </summary>
        private void RemoteConsoleDisconnectedLockPending_OnShutdown(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Ctrl+Alt+Del during lock-pending tears down at once, with no wait. The Locked handler
        /// waits one second and stops the listeners.
        /// </summary>
        private void RemoteConsoleDisconnectedLockPending_OnCtrlAltDel(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            this.DisplayManager.SwitchDisplayToLocal(true);

            Singleton<KVMControl>.Instance.SessionEnd();
            EnableDisableHIDDigitizerInputDevices(true);            // Enable "digitizer" devices (MS Surface stuff) 

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// A service stop restores local display and input.
        /// </summary>
        private void RemoteConsoleDisconnectedLockPending_OnServiceStop(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            this.DisplayManager.SwitchDisplayToLocal(true);

            Singleton<KVMControl>.Instance.SessionEnd();
            EnableDisableHIDDigitizerInputDevices(true);            // Enable "digitizer" devices (MS Surface stuff) 

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Delegates completely to Generic_OnLogoffUserCmd. This handler never touches
        /// transitionResult itself, so the generic method decides the outcome.
        /// </summary>
        private void RemoteConsoleDisconnectedLocked_OnLogoffUserCmd(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            Generic_OnLogoffUserCmd(evt, transitionResult);

            functionTrace.Exit();
        }

        /// <summary>
        /// Same pre-logoff body as the other states.
        /// </summary>
        private void RemoteConsoleDisconnectedLocked_OnPreLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            Singleton<PrintManager>.Instance.NotifyUserLogoff(this.SessionId, this.UserTokenHandle);
            Singleton<Euem>.Instance.RecordLogOff(this.SessionId);
                                
            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Same full logoff sequence as the LockPending Logoff handler. This includes the
        /// delayed-notification branches that leave session parameters and the FSM in place when
        /// the delay is on.
        /// </summary>
        private void RemoteConsoleDisconnectedLocked_OnLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            SessionParametersSetSessionInPreLogoff(true);
            // With delay enabled, only NotifyPreLogoff reaches the broker from this handler.
            Singleton<BrokerAgentFacade>.Instance.NotifyPreLogoff(this.SessionKey, this.SessionId);          
            if(!PorticaService.IsDelayLogoffNotificationEnabled) {
                Singleton<BrokerAgentFacade>.Instance.NotifyLogoff(this.SessionKey, this.SessionId);
            }

            CeipLogSessionTerminateEvent();

            this.DisplayManager.SwitchDisplayToLocal(true);

            Singleton<KVMControl>.Instance.SessionEnd();
            EnableDisableHIDDigitizerInputDevices(true);            // Enable "digitizer" devices (MS Surface stuff)

            Singleton<PrintManager>.Instance.NotifyConsoleLogoff(this.UserSid);
            Singleton<StateManager>.Instance.NotifyConsoleLogoff(this.UserSid);

            // The destruction order is parameters, then session key, then the FSM, matching the
            // other logoff paths.
            if (!PorticaService.IsDelayLogoffNotificationEnabled) {
                SessionParametersDestroyAllExceptSessionKey();
                SessionParametersDestroySessionKey();
                Singleton<SessionManager>.Instance.DestroyWinFsm(this.SessionId);
            }

            RemoveUserAccessRightsFromCommunicationChannelUserAgent(this.UserSid);
            RemoveUserAccessRightsFromCommunicationChannelFusChoiceDialog(this.UserSid);
            RemoveUserAccessRightsFromCommunicationChannelIcaIface(this.UserSid);

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Handles a reconnect while locked. Generic_OnRemoteConsoleConnect sets the result, and
        /// only on success does the post-connect step run. If the post-connect step throws, the
        /// session is published as Remote and Ready, the broker is told of a reconnect, a
        /// disconnect is triggered and the result is forced to success. Any exception from the
        /// connect itself or from that fallback reaches the outer catch, which records Remote and
        /// Disconnected.
        /// </summary>
        private void RemoteConsoleDisconnectedLocked_OnRemoteConsoleConnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

        	try
            {
            	Generic_OnRemoteConsoleConnect(evt, transitionResult);

                // A failed connect skips the post-connect step, and its failure result is returned
                // unchanged.
                if (transitionResult.IsSuccess)
                {
                    try
                    {
                        Generic_PostRemoteConsoleConnect(this.Username, this.Domain, true, true);
                    }
                    catch (Exception exception)    // session params is most likely failed, so we use disconnect to go back to lock page
                    {
                        functionTrace.Except(exception);

                        // The fallback rebuilds key, protocol, state, user info and remote-console
                        // info before NotifyReconnect, so the broker sees a complete parameter
                        // set. It then triggers the disconnect.
                        SessionParametersSetSessionKey();
                        SessionParametersSetProtocol(Ica.Protocol.Remote);
                    	SessionParametersSetSessionState(Ica.Session_State.Ready);
                        SessionParametersSetUserInfo();
                        SessionParametersSetRemoteConsoleInfo();

                        Singleton<BrokerAgentFacade>.Instance.NotifyReconnect(this.SessionKey, this.SessionId);
                        TriggerRemoteConsoleDisconnect();

                        // Success here lets the state machine take the transition even though
                        // post-connect failed. The triggered disconnect then moves the session
                        // onward.
                        transitionResult.SetSuccess();
                    }
                }
            }
            catch (Exception exception)
            {
                functionTrace.Except(exception);
                
                // The result is flipped only if it was success, so a failure already set by
                // Generic_OnRemoteConsoleConnect stays as is. Example: connect succeeds,
                // post-connect throws and NotifyReconnect then throws. IsSuccess is still true, so
                // it becomes failure and the session parameters end as Remote and Disconnected.
                if (transitionResult.IsSuccess)
                {
                    transitionResult.SetFailure();
                }

            	SessionParametersSetProtocol(Ica.Protocol.Remote);
                SessionParametersSetSessionState(Ica.Session_State.Disconnected);
            }

            functionTrace.Exit();
        }

        /// <summary>
        /// On unlock, printing gets both the per-session unlock (id and token) and the console
        /// unlock (SID), and state management gets the console unlock. Logon is then kept from
        /// being cancelled, as in the Logon handler.
        /// </summary>
        private void RemoteConsoleDisconnectedLocked_OnUnlock(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            Singleton<PrintManager>.Instance.NotifyUserUnlock(this.SessionId, this.UserTokenHandle);
            Singleton<PrintManager>.Instance.NotifyConsoleUnlock(this.UserSid);
            
            Singleton<StateManager>.Instance.NotifyConsoleUnlock(this.UserSid);

            // Don't cancel logon (set LogonNotify):
            RequestLockWorkstation(false);

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// A console disconnect while locked ends remote control with the usual three steps.
        /// </summary>
        private void RemoteConsoleDisconnectedLocked_OnConsoleDisconnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            this.DisplayManager.SwitchDisplayToLocal(true);

            Singleton<KVMControl>.Instance.SessionEnd();
            EnableDisableHIDDigitizerInputDevices(true);            // Enable "digitizer" devices (MS Surface stuff) 

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Same teardown as the other switch handlers.
        /// </summary>
        private void RemoteConsoleDisconnectedLocked_OnSwitchToRemoteSession(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            this.DisplayManager.SwitchDisplayToLocal(true);

            Singleton<KVMControl>.Instance.SessionEnd();
            EnableDisableHIDDigitizerInputDevices(true);            // Enable "digitizer" devices (MS Surface stuff) 

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Only logs the notice's SID.
        /// </summary>
        private void RemoteConsoleDisconnectedLocked_OnSwitchToRemoteSessionFusNotice(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            FsmEventSwitchToRemoteSessionFusNotice fsmEventSwitchToRemoteSessionFusNotice = evt as FsmEventSwitchToRemoteSessionFusNotice;
            functionTrace.Log(FunctionTraceLevel.ApiIo, "UserSid: {0}", fsmEventSwitchToRemoteSessionFusNotice.UserSid);

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Accepting the switch ends remote control.
        /// </summary>
        private void RemoteConsoleDisconnectedLocked_OnSwitchToRemoteSessionFusAccept(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            this.DisplayManager.SwitchDisplayToLocal(true);

            Singleton<KVMControl>.Instance.SessionEnd();
            EnableDisableHIDDigitizerInputDevices(true);            // Enable "digitizer" devices (MS Surface stuff) 

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Power suspend restores local display and input.
        /// </summary>
        private void RemoteConsoleDisconnectedLocked_OnPowerSuspend(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            this.DisplayManager.SwitchDisplayToLocal(true);

            Singleton<KVMControl>.Instance.SessionEnd();
            EnableDisableHIDDigitizerInputDevices(true);            // Enable "digitizer" devices (MS Surface stuff) 

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Shutdown while locked only marks success, and the leave handler still stops the timer
        /// and restores SAS filtering.
        /// </summary>
        private void RemoteConsoleDisconnectedLocked_OnShutdown(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Ctrl+Alt+Del while locked blocks the calling thread for one second before tearing down,
        /// which is the only delay among these handlers. It also stops the listeners with a delay,
        /// which the other Ctrl+Alt+Del handlers do not do.
        /// </summary>
        private void RemoteConsoleDisconnectedLocked_OnCtrlAltDel(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // The issue：When SAS is sent by KBF injection, because KBF filters interrupts at low-level, so we will firstly get the SAS of Session 1, 
            // this will indirectly bring trouble to our logic of logoff.
            // Our current implementation of thread logic in lock pending is: SendSas -> StopListenersWithDelay -> Move to LoggingOff state.
            // Now a thread waits 1000 ms for Keyboard Filter injected SAS to be taken into account, then move to state of Disconnected
            functionTrace.Log("Begin to wait 1 second for Keyboard Filter injected SAS to be taken into account");
            Thread.Sleep(1000); // Wait a second before reacting to Ctrl+Alt+Del
            functionTrace.Log("Finished to wait for Keyboard Filter injected SAS to be taken into account"); // log for debug
            // The display is switched back only after the wait, so the injected SAS is counted
            // before any teardown.
            this.DisplayManager.SwitchDisplayToLocal(true);

            // Listeners are stopped before the KVM session ends and digitizers come back.
            Singleton<StackManager>.Instance.StopListenersWithDelay(1, true);
            Singleton<KVMControl>.Instance.SessionEnd();
            EnableDisableHIDDigitizerInputDevices(true);            // Enable "digitizer" devices (MS Surface stuff) 

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// A service stop while locked restores local display and input.
        /// </summary>
        private void RemoteConsoleDisconnectedLocked_OnServiceStop(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            this.DisplayManager.SwitchDisplayToLocal(true);

            Singleton<KVMControl>.Instance.SessionEnd();
            EnableDisableHIDDigitizerInputDevices(true);            // Enable "digitizer" devices (MS Surface stuff) 

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Finishes a logoff once the console disconnects. It sends the broker NotifyLogoff and
        /// destroys session parameters, the session key and the FSM, with no check on the
        /// delayed-notification flag. These are the same steps the lock-pending and locked Logoff
        /// handlers skip when that flag is set.
        /// </summary>
        private void RemoteConsoleLoggingOff_OnConsoleDisconnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // The broker is notified while SessionKey and SessionId are still in place, before the
            // parameters and FSM are destroyed below.
            Singleton<BrokerAgentFacade>.Instance.NotifyLogoff(this.SessionKey, this.SessionId);

            SessionParametersDestroyAllExceptSessionKey();
            SessionParametersDestroySessionKey();
            Singleton<SessionManager>.Instance.DestroyWinFsm(this.SessionId);

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }
    }
}
