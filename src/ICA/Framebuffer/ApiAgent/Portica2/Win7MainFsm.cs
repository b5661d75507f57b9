using System;
using System.Configuration.Install;
using System.Management;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;

using Microsoft.Win32;

using Obrotro.Diagnostics;
using Obrotro.GroupPolicy.Accessors;
using Obrotro.Ica;
using Obrotro.Utils.Diagnostics;
using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    /// <summary>
    /// Class implementing Win7 main Finite State Machine (FSM) for Win7 session.
    /// </summary>
    partial class Win7MainFsm : WinBaseFsm
    {
        #region FSM TransitionsWin7 RemoteConsoleLoggingOff Transition Methods

        void RemoteConsoleLoggingOff_OnPowerSuspend(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Windows messages for power management events are sent to services as well.
            // Ignore it, as powercfg service operates with counters of active session and
            // if system does not allow to suspend we would block it from running.
            transitionResult.SetSuccess();

            funcTrace.Exit();
        }

        void RemoteConsoleLoggingOff_OnShutdown(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            transitionResult.SetSuccess();

            funcTrace.Exit();
        }

        void RemoteConsoleLoggingOff_OnServiceStop(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            transitionResult.SetSuccess();

            funcTrace.Exit();
        }
        #endregion FSM Transitions Win7 RemoteConsoleLoggingOff Transition Methods

        #region FSM Transitions Win7 RemoteSessionLoggedOut Transition Methods

        void RemoteSessionLoggedOut_OnBrokeredRemoteSessionTicket(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            Generic_OnBrokeredRemoteSessionTicket(evt, transitionResult);

            funcTrace.Exit();
        }

        void RemoteSessionLoggedOut_OnAuthenticatorRegistered(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            if (BrokeredRemoteSessionWaitForAuthenticator)
            {
                BrokeredRemoteSessionWaitForAuthenticator = false;

                if (ValidCredentials) // SSO was triggered by a ticket
                {
                    if (!AlwaysPromptForCredentials())
                    {
                        _euemData.CredentialAuthentication.DurationStart();
                        SendSSOnCredentials();
                    }

                    // Clear credentials after logon processing returns
                    ClearCredentials();
                }
            }

            transitionResult.SetSuccess();

            funcTrace.Exit();
        }

        void RemoteSessionLoggedOut_OnPreLogon(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            FsmEventPreLogon preLogonEvt = evt as FsmEventPreLogon;

            BrokeredRemoteSessionWaitForAuthenticator = false;

            funcTrace.Log(FunctionTraceLevel.Info,
                              "UserSid: {0}", preLogonEvt.UserSid);
            // It might be assumed that we should only put this code in the OnLogon() event handler,
            // instead of here.  It actually hurts some functionality if we wait until then.  For example,
            // it would break single sign on if there is a preexisting task potential Windows 8 FSM for
            // this user.
            UserSid = preLogonEvt.UserSid;
            AddUserAccessRightsToCommunicationChannelUserAgent(UserSid);
            AddUserAccessRightsToCommunicationChannelFusChoiceDialog(UserSid);

            // Give ICAAPI performance counter object access to communication
            // channel setting for every known user (local and remote)
            AddUserAccessRightsToCommunicationChannelIcaIface(UserSid);

            // Check if there is a remote console FSM for this user SID (a disconnected remote console session)
            WinBaseFsm remoteConsoleFsm = null;

            if ((Singleton<SessionManager>.Instance.LookupRemoteConsoleFsm(out remoteConsoleFsm) == true)
                && (String.IsNullOrEmpty(remoteConsoleFsm.UserSid) == false))
            {
                // There is a FSM for a remote console for (the user of) this remote session FSM
                if (UserSid == remoteConsoleFsm.UserSid)
                {
                    // Remote console FSM shows that same user which is pre-logging on this remote session FSM
                    funcTrace.Log("Found FSM for remote console with same user => send SwitchToRemoteSession "
                                  + "to remote console FSM with UserSid: {0}",
                                  UserSid);

                    FsmEventSwitchToRemoteSession remoteSessionSwitchEvt = new FsmEventSwitchToRemoteSession(SessionId, UserSid);

                    remoteConsoleFsm.PostQueuedEvent(remoteSessionSwitchEvt);
                    remoteSessionSwitchEvt.ProcessIndicator.WaitOne(Timeout.Infinite);

                    // Remote console was disconnected
                    // 1) by remote initiated disconnect
                    // 2) by client initiated disconnect
                    //    All information is already transferred but we need to transfer 
                    //    connect state information to trigger connection dependent
                    //    processing such as client profile application on remote console
                    //    reconnect
                    remoteConsoleFsm.TransferLastIsReconnectFromOtherFsm(this);
                    remoteConsoleFsm.TransferLastEncryptionLevelFromOtherFsm(this);
                    remoteConsoleFsm.TransferLastLicenseResultFromOtherFsm(this);
                    remoteConsoleFsm.TransferLastBrokeredUserSid(this);
                }
                else
                {
                    // Remote console FSM shows a different user. This occurs when one user has logged
                    // on the remote session desktop and a different user attempts to connect to the last
                    // session on the desktop via a remote session logon.  If we were to set the remote
                    // session FSM to logoff, then the remote console session (part of the other user's
                    // session) would be logged off without warning, and that users work would we lost.
                    // Forcing the user to instead issue a connection first will ensure that all work from
                    // the other user is still running in a full fidelity session.
                    funcTrace.Log("Found FSM for remote console with different user => send SwitchToRemoteSessionFusNotice "
                                  + "to remote console FSM with UserSid: {0}",
                                  remoteConsoleFsm.UserSid);

                    FsmEventSwitchToRemoteSessionFusNotice remoteSwitchFusNoticeEvt =
                        new FsmEventSwitchToRemoteSessionFusNotice(SessionId, UserSid);

                    remoteConsoleFsm.PostQueuedEvent(remoteSwitchFusNoticeEvt);
                    remoteSwitchFusNoticeEvt.ProcessIndicator.WaitOne(Timeout.Infinite);
                }
            }
            else
            {
                // Check if the user is already logged on a remote session
                WinBaseFsm remoteSessionFsm = null;

                if ((Singleton<SessionManager>.Instance.LookupRemoteSessionFsmForUser(UserSid,
                                                                                      out remoteSessionFsm) == true)
                    && (remoteSessionFsm != this))
                {
                    funcTrace.Log("Found FSM for remote session with same user => remote session reconnect or takeover with UserSid: {0}",
                                  remoteSessionFsm.UserSid);

                    // Transfer connect state information from other remote session FSM with same user
                    remoteSessionFsm.TransferLastIsReconnectFromOtherFsm(this);
                    remoteSessionFsm.TransferLastEncryptionLevelFromOtherFsm(this);
                    remoteSessionFsm.TransferLastLicenseResultFromOtherFsm(this);
                    remoteSessionFsm.TransferLastBrokeredUserSid(this);
                    remoteSessionFsm.TransferLastRemoteSessionValidateConnectionStatus(this);
                }
                else
                {
                    funcTrace.Log("Unable to find FSM for remote session with same user => no specific processing required for remote session pre-logon with UserSid: {0}",
                                  UserSid);
                }
            }

            transitionResult.SetSuccess();

            funcTrace.Exit();
        }

        void RemoteSessionLoggedOut_OnLogon(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            FsmEventLogon logonEvt = evt as FsmEventLogon;

            try
            {
                funcTrace.Log(FunctionTraceLevel.Verbose,
                              "Username: {0} Domain: {1}",
                              logonEvt.Username,
                              logonEvt.Domain);

                // Set username string and domain string
                Username = logonEvt.Username;
                Domain = logonEvt.Domain;

                // Initialize user token handle for communication with child processes
                InitializeUserTokenHandle();

                Generic_PostRemoteSessionConnect(Username, Domain, false);
            }
            catch (Exception exc1)
            {
                funcTrace.Except(exc1);

                TriggerRemoteSessionDisconnect(false);

                // Even if we say this was not ok, it does not happen, so ignore it
                // and say it was ok
            }

            transitionResult.SetSuccess();

            funcTrace.Exit();
        }

        void RemoteSessionLoggedOut_OnRemoteDisconnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            SessionParametersDestroyAllExceptSessionKey();
            SessionParametersDestroySessionKey();

            // Destroy FSM
            Singleton<SessionManager>.Instance.DestroyWinFsm(SessionId);

            transitionResult.SetSuccess();

            funcTrace.Exit();
        }

        void RemoteSessionLoggedOut_OnConsoleDisconnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            SessionParametersDestroyAllExceptSessionKey();
            SessionParametersDestroySessionKey();

            // Destroy FSM
            Singleton<SessionManager>.Instance.DestroyWinFsm(SessionId);

            transitionResult.SetSuccess();

            funcTrace.Exit();
        }

        void RemoteSessionLoggedOut_OnPowerSuspend(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Windows messages for power management events are sent to services as well.            
            // Ignore it, as powercfg service operates with counters of active session and
            // if system does not allow to suspend we would block it from running.
            transitionResult.SetSuccess();

            funcTrace.Exit();
        }

        void RemoteSessionLoggedOut_OnShutdown(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            transitionResult.SetSuccess();

            funcTrace.Exit();
        }

        void RemoteSessionLoggedOut_OnServiceStop(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            transitionResult.SetSuccess();

            funcTrace.Exit();
        }
        #endregion FSM Transitions Win7 RemoteSessionLoggedOut Transition Methods

        #region FSM Transitions Win7 RemoteSessionLoggedOn Transition Methods

        void RemoteSessionLoggedOn_OnSwitchToRemoteConsoleFusNotice(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            FsmEventSwitchToRemoteConsoleFusNotice switchFusNoticeEvt = evt as FsmEventSwitchToRemoteConsoleFusNotice;

            funcTrace.Log(FunctionTraceLevel.Warning,
                          "UserSid: {0}", switchFusNoticeEvt.UserSid);

            transitionResult.SetSuccess();

            funcTrace.Exit();
        }

        void RemoteSessionLoggedOn_OnSwitchToRemoteConsoleFusAccept(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            FsmEventSwitchToRemoteConsoleFusAccept switchToRemoteConsoleFusAcceptEvt = evt as FsmEventSwitchToRemoteConsoleFusAccept;

            SessionParametersDestroyRemoteSessionInfo();
            SessionParametersSetProtocol(Protocol.Console);
            SessionParametersSetSessionState(Session_State.Disconnected);

            // Notify disconnect after updating the session parameters
            Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(SessionKey,
                                                                     SessionId);

            // Check if there is a remote console FSM for this user SID
            WinBaseFsm remoteConsoleFsm = null;

            if (Singleton<SessionManager>.Instance.LookupRemoteConsoleFsm(out remoteConsoleFsm) == true)
            {
                funcTrace.Log("Found FSM for remote console with UserSid: {0} => forward SwitchToRemoteConsoleFusAccept to remote console FSM",
                              remoteConsoleFsm.UserSid);

                FsmEventSwitchToRemoteConsoleFusAccept forwardEvt =
                    new FsmEventSwitchToRemoteConsoleFusAccept(switchToRemoteConsoleFusAcceptEvt.NotificationType);

                remoteConsoleFsm.PostQueuedEvent(forwardEvt);
                forwardEvt.ProcessIndicator.WaitOne(Timeout.Infinite);
            }

            transitionResult.SetSuccess();

            funcTrace.Exit();
        }

        void RemoteSessionLoggedOn_OnPreLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            Singleton<PrintManager>.Instance.NotifyUserLogoff(SessionId,
                                                              UserTokenHandle);

            transitionResult.SetSuccess();

            funcTrace.Exit();
        }

        void RemoteSessionLoggedOn_OnLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Indicate session is no longer known to the broker but still exists within Windows.
            SessionParametersSetSessionInPreLogoff(true);

            // Notify removal from broker known session pool
            Singleton<BrokerAgentFacade>.Instance.NotifyPreLogoff(SessionKey,
                                                                        SessionId);

            // If remote session logoff is not delayed, then send logoff notification immediately.
            if (!PorticaService.IsDelayLogoffNotificationEnabled)
            {
                Singleton<BrokerAgentFacade>.Instance.NotifyLogoff(SessionKey,
                                                                         SessionId);
            }

            // Notify print and state managers of remote session logoff
            Singleton<PrintManager>.Instance.NotifyRemoteSessionLogoff(UserSid);
            Singleton<StateManager>.Instance.NotifyRemoteSessionLogoff(UserSid);

            // If remote session logoff is not delayed, then notify FSM to cleanup proceed immediately.
            if (!PorticaService.IsDelayLogoffNotificationEnabled)
            {
                SessionParametersDestroyAllExceptSessionKey();
                SessionParametersDestroySessionKey();

                // Destroy FSM
                Singleton<SessionManager>.Instance.DestroyWinFsm(SessionId);
            }

            RemoveUserAccessRightsFromCommunicationChannelUserAgent(UserSid);
            RemoveUserAccessRightsFromCommunicationChannelFusChoiceDialog(UserSid);

            // Remove user from communication channel access for ICAAPI performance
            // counter object
            RemoveUserAccessRightsFromCommunicationChannelIcaIface(UserSid);

            transitionResult.SetSuccess();

            funcTrace.Exit();
        }

        void RemoteSessionLoggedOn_OnLock(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            SetSessionInLockedStateEvent();

            transitionResult.SetSuccess();

            funcTrace.Exit();
        }

        void RemoteSessionLoggedOn_OnRemoteDisconnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            SessionParametersDestroyRemoteSessionInfo();
            SessionParametersSetProtocol(Protocol.Console);
            SessionParametersSetSessionState(Session_State.Disconnected);

            // Notify disconnect after updating the session parameters
            Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(SessionKey,
                                                                     SessionId);

            CleanupLastIsReconnect();
            CleanupLastLicenseResult();
            CleanupLastRemoteSessionValidateConnectionStatus();
            CleanupLastBrokeredUserSid();

            transitionResult.SetSuccess();

            funcTrace.Exit();
        }

        void RemoteSessionLoggedOn_OnConsoleDisconnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            SessionParametersDestroyRemoteSessionInfo();
            SessionParametersSetProtocol(Protocol.Console);
            SessionParametersSetSessionState(Session_State.Disconnected);

            // Notify disconnect after updating the session parameters
            Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(SessionKey,
                                                                     SessionId);

            CleanupLastIsReconnect();
            CleanupLastLicenseResult();
            CleanupLastRemoteSessionValidateConnectionStatus();
            CleanupLastBrokeredUserSid();

            transitionResult.SetSuccess();

            funcTrace.Exit();
        }

        void RemoteSessionLoggedOn_OnSwitchToRemoteConsole(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            try
            {
                Generic_OnSwitchToRemoteConsole(evt, transitionResult);

                if (transitionResult.IsSuccess)
                {
                    try
                    {
                        // Post remote console connect to allow remote session takeover, client profile etc.
                        Generic_PostRemoteConsoleConnect(Username, Domain, true, true);
                    }
                    catch (Exception exc1)
                    {
                        funcTrace.Except(exc1);

                        SessionParametersSetSessionKey();
                        SessionParametersSetProtocol(Protocol.Ica);
                        SessionParametersSetSessionState(Session_State.Active);
                        SessionParametersSetUserInfo();
                        SessionParametersSetRemoteConsoleInfo();

                        // Notify broker
                        Singleton<BrokerAgentFacade>.Instance.NotifyReconnect(SessionKey,
                                                                                  SessionId);

                        TriggerRemoteConsoleDisconnect();

                        // Even if we say this was not ok, it does not happen, so ignore it
                        // and say it was ok
                        transitionResult.SetSuccess();
                    }
                }
            }
            catch (Exception exc2)
            {
                funcTrace.Except(exc2);

                if (transitionResult.IsSuccess)
                {
                    transitionResult.SetFailure();
                }
            }

            funcTrace.Exit();
        }

        void RemoteSessionLoggedOn_OnPowerSuspend(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Windows messages for power management events are sent to services as well.
            // Ignore it, as powercfg service operates with counters of active session and
            // if system does not allow to suspend we would block it from running.
            transitionResult.SetSuccess();

            funcTrace.Exit();
        }

        void RemoteSessionLoggedOn_OnShutdown(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            transitionResult.SetSuccess();

            funcTrace.Exit();
        }

        void RemoteSessionLoggedOn_OnServiceStop(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            transitionResult.SetSuccess();

            funcTrace.Exit();
        }

        void RemoteSessionLoggedOn_OnLogoffUserCmd(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            Generic_OnLogoffUserCmd(evt, transitionResult);

            funcTrace.Exit();
        }

        void RemoteSessionLoggedOn_OnDisconnectUserCmd(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            Generic_RemoteSession_OnDisconnectUserCmd(evt, transitionResult);

            funcTrace.Exit();
        }
        #endregion FSM Transitions Win7 RemoteSessionLoggedOn Transition Methods

        #region FSM Transitions Win7 RemoteSessionLocked Transition Methods

        void RemoteSessionLocked_OnPreLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            Singleton<PrintManager>.Instance.NotifyUserLogoff(SessionId,
                                                              UserTokenHandle);

            transitionResult.SetSuccess();

            funcTrace.Exit();
        }

        void RemoteSessionLocked_OnLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Indicate session is no longer known to the broker but still exists within Windows.
            SessionParametersSetSessionInPreLogoff(true);

            // Notify removal from broker known session pool
            Singleton<BrokerAgentFacade>.Instance.NotifyPreLogoff(SessionKey,
                                                                       SessionId);

            // If remote session logoff is not delayed, then send logoff notification immediately.
            if (!PorticaService.IsDelayLogoffNotificationEnabled)
            {
                Singleton<BrokerAgentFacade>.Instance.NotifyLogoff(SessionKey,
                                                                        SessionId);
            }

            // Notify print and state managers of remote session logoff
            Singleton<PrintManager>.Instance.NotifyRemoteSessionLogoff(UserSid);
            Singleton<StateManager>.Instance.NotifyRemoteSessionLogoff(UserSid);

            // If remote session logoff is not delayed, then notify FSM to cleanup proceed immediately.
            if (!PorticaService.IsDelayLogoffNotificationEnabled)
            {
                SessionParametersDestroyAllExceptSessionKey();
                SessionParametersDestroySessionKey();

                // Destroy FSM
                Singleton<SessionManager>.Instance.DestroyWinFsm(SessionId);
            }

            RemoveUserAccessRightsFromCommunicationChannelUserAgent(UserSid);
            RemoveUserAccessRightsFromCommunicationChannelFusChoiceDialog(UserSid);

            // Remove user from communication channel access for ICAAPI performance
            // counter object
            RemoveUserAccessRightsFromCommunicationChannelIcaIface(UserSid);

            transitionResult.SetSuccess();

            funcTrace.Exit();
        }

        void RemoteSessionLocked_OnUnlock(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            Singleton<PrintManager>.Instance.NotifyUserUnlock(SessionId,
                                                              UserTokenHandle);

            Singleton<PrintManager>.Instance.NotifyRemoteSessionUnlock(UserSid);
            Singleton<StateManager>.Instance.NotifyRemoteSessionUnlock(UserSid);

            transitionResult.SetSuccess();

            funcTrace.Exit();
        }

        void RemoteSessionLocked_OnRemoteDisconnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            SessionParametersDestroyRemoteSessionInfo();
            SessionParametersSetProtocol(Protocol.Console);
            SessionParametersSetSessionState(Session_State.Disconnected);

            // Notify disconnect after updating the session parameters
            Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(SessionKey,
                                                                     SessionId);

            CleanupLastIsReconnect();
            CleanupLastLicenseResult();
            CleanupLastRemoteSessionValidateConnectionStatus();
            CleanupLastBrokeredUserSid();

            transitionResult.SetSuccess();

            funcTrace.Exit();
        }

        void RemoteSessionLocked_OnConsoleDisconnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            SessionParametersDestroyRemoteSessionInfo();
            SessionParametersSetProtocol(Protocol.Console);
            SessionParametersSetSessionState(Session_State.Disconnected);

            // Notify disconnect after updating the session parameters
            Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(SessionKey,
                                                                     SessionId);

            CleanupLastIsReconnect();
            CleanupLastLicenseResult();
            CleanupLastRemoteSessionValidateConnectionStatus();
            CleanupLastBrokeredUserSid();

            transitionResult.SetSuccess();

            funcTrace.Exit();
        }

        void RemoteSessionLocked_OnSwitchToRemoteConsole(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            try
            {
                Generic_OnSwitchToRemoteConsole(evt, transitionResult);

                if (transitionResult.IsSuccess)
                {
                    try
                    {
                        // Post remote console connect to allow remote session takeover, client profile etc.
                        Generic_PostRemoteConsoleConnect(Username, Domain, true, true);
                    }
                    catch (Exception exc1)
                    {
                        funcTrace.Except(exc1);

                        SessionParametersSetSessionKey();
                        SessionParametersSetProtocol(Protocol.Ica);
                        SessionParametersSetSessionState(Session_State.Active);
                        SessionParametersSetUserInfo();
                        SessionParametersSetRemoteConsoleInfo();

                        // Notify broker
                        Singleton<BrokerAgentFacade>.Instance.NotifyReconnect(SessionKey,
                                                                                   SessionId);

                        TriggerRemoteConsoleDisconnect();

                        // Even if we say this was not ok, it does not happen, so ignore it
                        // and say it was ok
                        transitionResult.SetSuccess();
                    }
                }
            }
            catch (Exception exc2)
            {
                funcTrace.Except(exc2);

                if (transitionResult.IsSuccess)
                {
                    transitionResult.SetFailure();
                }
            }

            funcTrace.Exit();
        }

        void RemoteSessionLocked_OnSwitchToRemoteConsoleFusNotice(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            FsmEventSwitchToRemoteConsoleFusNotice switchFusNoticeEvt = evt as FsmEventSwitchToRemoteConsoleFusNotice;

            funcTrace.Log(FunctionTraceLevel.Warning,
                          "UserSid: {0}", switchFusNoticeEvt.UserSid);

            transitionResult.SetSuccess();

            funcTrace.Exit();
        }

        void RemoteSessionLocked_OnPowerSuspend(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Windows messages for power management events are sent to services as well.
            // Ignore it, as powercfg service operates with counters of active session and
            // if system does not allow to suspend we would block it from running.
            transitionResult.SetSuccess();

            funcTrace.Exit();
        }

        void RemoteSessionLocked_OnShutdown(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            transitionResult.SetSuccess();

            funcTrace.Exit();
        }

        void RemoteSessionLocked_OnServiceStop(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            transitionResult.SetSuccess();

            funcTrace.Exit();
        }

        void RemoteSessionLocked_OnLogoffUserCmd(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            Generic_OnLogoffUserCmd(evt, transitionResult);

            funcTrace.Exit();
        }

        void RemoteSessionLocked_OnDisconnectUserCmd(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            Generic_RemoteSession_OnDisconnectUserCmd(evt, transitionResult);

            funcTrace.Exit();
        }
        #endregion FSM Transitions Win7 RemoteSessionLocked Transition Methods

        void RemoteSessionDisconnected_OnPreLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            Singleton<PrintManager>.Instance.NotifyUserLogoff(SessionId,
                                                              UserTokenHandle);

            transitionResult.SetSuccess();

            funcTrace.Exit();
        }
    }
}
