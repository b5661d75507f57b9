/*
 * Implements the Windows 7 console and remote-console state handlers of the session state machine.
 * Each handler takes the triggering event and a transition result, and most of them set that
 * result to success. Their work is to update the per-session parameters (key, protocol, state,
 * user and console info) and to notify the broker agent, print manager, state manager and session
 * manager singletons. The logoff handlers tear down the parameters and the state machine itself,
 * in some states only when delayed logoff notification is off. The pre-logon handler can hand the
 * session over to another user's state machine by posting a waitable event, blocking until that
 * event is processed, and then destroying this one.
 */
using System;
using IcaCdeStressAssembly;
using Obrotro.Ica;
using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;
using Microsoft.Win32;
using System.Threading;
using System.Diagnostics;
using Obrotro.Diagnostics;
using Obrotro.GroupPolicy.Accessors;

namespace Obrotro.Portica
{
    /// <summary>
    /// Windows 7 finite state machine
    /// </summary>
    internal partial class Win7MainFsm : WinBaseFsm
    {
        /// <summary>
        /// Service stop in the logged-on console state changes nothing and only reports success, so
        /// the transition is not rejected.
        /// </summary>
        private void ConsoleLoggedOn_OnServiceStop(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        /// <summary>
        /// Delegates entirely to Generic_OnLogoffUserCmd, which sets the transition result; this
        /// handler sets no result of its own.
        /// </summary>
        private void ConsoleLoggedOn_OnLogoffUserCmd(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            Generic_OnLogoffUserCmd(evt, transitionResult);

            trace.Exit();
        }


        /// <summary>
        /// Only tells the print manager, passing the session id and the current user token handle;
        /// no session parameters change here.
        /// </summary>
        private void ConsoleLocked_OnPreLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            Singleton<PrintManager>.Instance.NotifyUserLogoff(SessionId, UserTokenHandle);

            transitionResult.SetSuccess();

            trace.Exit();
        }

        /// <summary>
        /// The pre-logoff flag is set and the broker gets NotifyPreLogoff whatever the delay
        /// setting. When IsDelayLogoffNotificationEnabled is true, NotifyLogoff is not sent and the
        /// parameters, session key and state machine are all left in place. When it is false, the
        /// logoff is sent and everything is torn down at once.
        /// </summary>
        private void ConsoleLocked_OnLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            SessionParametersSetSessionInPreLogoff(true);
            Singleton<BrokerAgentFacade>.Instance.NotifyPreLogoff(SessionKey, SessionId);

            if (!PorticaService.IsDelayLogoffNotificationEnabled)
            {
                Singleton<BrokerAgentFacade>.Instance.NotifyLogoff(SessionKey, SessionId);
            }

            Singleton<PrintManager>.Instance.NotifyConsoleLogoff(UserSid);
            Singleton<StateManager>.Instance.NotifyConsoleLogoff(UserSid);

            // The broker calls above read SessionKey, so the key is destroyed only after them and
            // after the other parameters, and the state machine is destroyed last.
            if (!PorticaService.IsDelayLogoffNotificationEnabled)
            {
                SessionParametersDestroyAllExceptSessionKey();
                SessionParametersDestroySessionKey();
                Singleton<SessionManager>.Instance.DestroyWinFsm(SessionId);
            }

            // Access rights are removed for UserSid under either delay setting, undoing the grants
            // made in RemoteConsoleLoggedOut_OnPreLogon.
            RemoveUserAccessRightsFromCommunicationChannelUserAgent(UserSid);
            RemoveUserAccessRightsFromCommunicationChannelFusChoiceDialog(UserSid);
            RemoveUserAccessRightsFromCommunicationChannelIcaIface(UserSid);

            transitionResult.SetSuccess();

            trace.Exit();
        }

        /// <summary>
        /// Unlock notifies the print and state managers only; protocol and session state are left
        /// as they are.
        /// </summary>
        private void ConsoleLocked_OnUnlock(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            Singleton<PrintManager>.Instance.NotifyUserUnlock(SessionId, UserTokenHandle);
            Singleton<StateManager>.Instance.NotifyConsoleUnlock(UserSid);

            transitionResult.SetSuccess();

            trace.Exit();
        }

        /// <summary>
        /// There are two levels of failure handling. If Generic_OnRemoteConsoleConnect succeeds but
        /// the post-connect step throws, the inner catch builds remote console parameters and
        /// forces success. If the generic call itself throws, or the inner recovery throws, the
        /// outer catch marks failure and restores the console protocol.
        /// </summary>
        private void ConsoleLocked_OnRemoteConsoleConnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            try
            {
                Generic_OnRemoteConsoleConnect(evt, transitionResult);

                if (transitionResult.IsSuccess)
                {
                    try
                    {
                        //  cannot derive, so take last username and domain
                        Generic_PostRemoteConsoleConnect(Username, Domain, true, true);
                    }
                    catch (Exception e)
                    {
                        // Parameters are rebuilt in the same order as a normal connect (key first,
                        // since NotifyReconnect uses SessionKey), so the broker sees a complete
                        // Ica/Active session.
                        trace.Except(e);

                        // at least fake a remote console connect
                        // by recreating the console session parameters

                        SessionParametersSetSessionKey();
                        SessionParametersSetProtocol(Protocol.Ica);
                        SessionParametersSetSessionState(Session_State.Active);
                        SessionParametersSetUserInfo();
                        SessionParametersSetRemoteConsoleInfo();

                        Singleton<BrokerAgentFacade>.Instance.NotifyReconnect(SessionKey, SessionId);

                        // A disconnect is requested right after the fabricated reconnect, so the
                        // broker sees a reconnect followed by a disconnect rather than a session
                        // left half built.
                        TriggerRemoteConsoleDisconnect();

                        //  no need to throw an exception here, truly, the exception should be
                        //  expected by any one inspecting the result => we overwrite the result                       
                        transitionResult.SetSuccess();
                    }
                }
            }
            catch (Exception e)
            {
                // SetFailure is called only when the result is still success; a result already
                // marked failed by the generic call is left unchanged. The session is then
                // presented as an active local console again.
                trace.Except(e);

                if (transitionResult.IsSuccess)
                {
                    transitionResult.SetFailure();
                }

                SessionParametersSetProtocol(Protocol.Console);
                SessionParametersSetSessionState(Session_State.Active);
            }

            trace.Exit();
        }

        /// <summary>
        /// Console info is destroyed and the protocol and state are set to Disconnected before the
        /// broker is told, so the parameters already show the disconnect when NotifyDisconnect
        /// runs.
        /// </summary>
        private void ConsoleLocked_OnConsoleDisconnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            SessionParametersDestroyConsoleInfo();
            SessionParametersSetProtocol(Protocol.Disconnected);
            SessionParametersSetSessionState(Session_State.Disconnected);
            Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(SessionKey, SessionId);

            transitionResult.SetSuccess();

            trace.Exit();
        }

        /// <summary>
        /// Suspend, resume, shutdown, Ctrl+Alt+Del and service stop while locked have no side
        /// effects; each only reports success.
        /// </summary>
        private void ConsoleLocked_OnPowerSuspend(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        private void ConsoleLocked_OnPowerResume(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        private void ConsoleLocked_OnShutdown(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        private void ConsoleLocked_OnCtrlAltDel(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        private void ConsoleLocked_OnServiceStop(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        /// <summary>
        /// Same delegation as ConsoleLoggedOn_OnLogoffUserCmd; the result comes from
        /// Generic_OnLogoffUserCmd.
        /// </summary>
        private void ConsoleLocked_OnLogoffUserCmd(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            Generic_OnLogoffUserCmd(evt, transitionResult);

            trace.Exit();
        }


        /// <summary>
        /// Same as ConsoleLocked_OnPreLogoff: a print manager notification with the current token,
        /// and nothing else.
        /// </summary>
        private void ConsoleLockPending_OnPreLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            Singleton<PrintManager>.Instance.NotifyUserLogoff(SessionId, UserTokenHandle);

            transitionResult.SetSuccess();

            trace.Exit();
        }

        /// <summary>
        /// Identical step for step to ConsoleLocked_OnLogoff, including the delay-flag handling, so
        /// a change to one must be mirrored in the other.
        /// </summary>
        private void ConsoleLockPending_OnLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            SessionParametersSetSessionInPreLogoff(true);
            Singleton<BrokerAgentFacade>.Instance.NotifyPreLogoff(SessionKey, SessionId);

            if (!PorticaService.IsDelayLogoffNotificationEnabled)
            {
                Singleton<BrokerAgentFacade>.Instance.NotifyLogoff(SessionKey, SessionId);
            }

            Singleton<PrintManager>.Instance.NotifyConsoleLogoff(UserSid);
            Singleton<StateManager>.Instance.NotifyConsoleLogoff(UserSid);

            if (!PorticaService.IsDelayLogoffNotificationEnabled)
            {
                SessionParametersDestroyAllExceptSessionKey();
                SessionParametersDestroySessionKey();
                Singleton<SessionManager>.Instance.DestroyWinFsm(SessionId);
            }

            RemoveUserAccessRightsFromCommunicationChannelUserAgent(UserSid);
            RemoveUserAccessRightsFromCommunicationChannelFusChoiceDialog(UserSid);
            RemoveUserAccessRightsFromCommunicationChannelIcaIface(UserSid);

            transitionResult.SetSuccess();

            trace.Exit();
        }

        /// <summary>
        /// Rebuilds the whole console parameter set, then notifies the broker, then raises the
        /// locked-state event. The session key is set first because NotifyReconnect is called with
        /// SessionKey. The session is reported as Active with the Console protocol even though it
        /// is being locked.
        /// </summary>
        private void ConsoleLockPending_OnLock(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            SessionParametersSetSessionKey();
            SessionParametersSetProtocol(Protocol.Console);
            SessionParametersSetSessionState(Session_State.Active);
            SessionParametersSetUserInfo();
            SessionParametersSetConsoleInfo();
            Singleton<BrokerAgentFacade>.Instance.NotifyReconnect(SessionKey, SessionId);
            SetSessionInLockedStateEvent();

            transitionResult.SetSuccess();

            trace.Exit();
        }

        /// <summary>
        /// Same sequence as ConsoleLocked_OnConsoleDisconnect: parameters are marked disconnected
        /// before the broker is notified.
        /// </summary>
        private void ConsoleLockPending_OnConsoleDisconnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            SessionParametersDestroyConsoleInfo();
            SessionParametersSetProtocol(Protocol.Disconnected);
            SessionParametersSetSessionState(Session_State.Disconnected);
            Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(SessionKey, SessionId);

            transitionResult.SetSuccess();

            trace.Exit();
        }

        /// <summary>
        /// Power, shutdown, Ctrl+Alt+Del and service stop events while a lock is pending only
        /// report success.
        /// </summary>
        private void ConsoleLockPending_OnPowerSuspend(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        private void ConsoleLockPending_OnPowerResume(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        private void ConsoleLockPending_OnShutdown(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        private void ConsoleLockPending_OnCtrlAltDel(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        private void ConsoleLockPending_OnServiceStop(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }


        /// <summary>
        /// Only the protocol and state are restored. The disconnect handlers here destroy only the
        /// console info, so the session key and user info kept through the disconnect are reused,
        /// and NotifyReconnect is called with that key.
        /// </summary>
        private void ConsoleDisconnected_OnConsoleConnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            SessionParametersSetProtocol(Protocol.Console);
            SessionParametersSetSessionState(Session_State.Active);
            Singleton<BrokerAgentFacade>.Instance.NotifyReconnect(SessionKey, SessionId);

            transitionResult.SetSuccess();

            trace.Exit();
        }

        /// <summary>
        /// The post-connect step uses the stored Username and Domain. If it throws, a remote
        /// session disconnect is triggered instead. The transition reports success either way, so
        /// recovery runs through that disconnect event rather than through a failed transition.
        /// </summary>
        private void ConsoleDisconnected_OnRemoteConnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            try
            {
                //  cannot derive, so take last username and domain
                Generic_PostRemoteSessionConnect(Username, Domain, true);
            }
            catch (Exception e)
            {
                trace.Except(e);

                TriggerRemoteSessionDisconnect(false);
            }

            transitionResult.SetSuccess();

            trace.Exit();
        }


        /// <summary>
        /// Mirrors ConsoleLocked_OnRemoteConsoleConnect with the same inner fallback. The outer
        /// catch only turns the result into failure; it does not reset the protocol or state.
        /// </summary>
        private void ConsoleDisconnected_OnSwitchToRemoteConsole(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            try
            {
                //  Generic_OnSwitchToRemoteConsole must be called after Usn has been set
                //  => not even the easiest way as the evt-FSM copying has been all done already in PreLogon

                Generic_OnSwitchToRemoteConsole(evt, transitionResult);
                if (transitionResult.IsSuccess)
                {
                    try
                    {
                        //  cannot derive, so take last username and domain
                        Generic_PostRemoteConsoleConnect(Username, Domain, true, true);
                    }
                    catch (Exception e)
                    {
                        trace.Except(e);

                        // at least fake a remote console connect
                        // by recreating the console session parameters

                        SessionParametersSetSessionKey();
                        SessionParametersSetProtocol(Protocol.Ica);
                        SessionParametersSetSessionState(Session_State.Active);
                        SessionParametersSetUserInfo();
                        SessionParametersSetRemoteConsoleInfo();

                        Singleton<BrokerAgentFacade>.Instance.NotifyReconnect(SessionKey, SessionId);

                        TriggerRemoteConsoleDisconnect();

                        //  no need to throw an exception here, truly, the exception should be
                        //  expected by any one inspecting the result => we overwrite the result                       
                        transitionResult.SetSuccess();
                    }
                }
            }
            catch (Exception e)
            {
                trace.Except(e);

                if (transitionResult.IsSuccess)
                {
                    transitionResult.SetFailure();
                }
            }

            trace.Exit();
        }

        /// <summary>
        /// Power, shutdown, Ctrl+Alt+Del and service stop events while disconnected only report
        /// success.
        /// </summary>
        private void ConsoleDisconnected_OnPowerSuspend(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        private void ConsoleDisconnected_OnPowerResume(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        private void ConsoleDisconnected_OnShutdown(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        private void ConsoleDisconnected_OnCtrlAltDel(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        private void ConsoleDisconnected_OnServiceStop(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        /// <summary>
        /// Unlike the locked and lock-pending logoff handlers, this one ignores the delay setting.
        /// It always sends NotifyPreLogoff and NotifyLogoff back to back and destroys the
        /// parameters and the state machine. Access rights are removed afterwards using the UserSid
        /// still held by this object.
        /// </summary>
        private void ConsoleDisconnected_OnLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            SessionParametersSetSessionInPreLogoff(true);
            Singleton<BrokerAgentFacade>.Instance.NotifyPreLogoff(SessionKey, SessionId);
            Singleton<BrokerAgentFacade>.Instance.NotifyLogoff(SessionKey, SessionId);

            Singleton<PrintManager>.Instance.NotifyConsoleLogoff(UserSid);
            Singleton<StateManager>.Instance.NotifyConsoleLogoff(UserSid);

            SessionParametersDestroyAllExceptSessionKey();
            SessionParametersDestroySessionKey();

            Singleton<SessionManager>.Instance.DestroyWinFsm(SessionId);

            RemoveUserAccessRightsFromCommunicationChannelUserAgent(UserSid);
            RemoveUserAccessRightsFromCommunicationChannelFusChoiceDialog(UserSid);
            RemoveUserAccessRightsFromCommunicationChannelIcaIface(UserSid);

            transitionResult.SetSuccess();

            trace.Exit();
        }

        /// <summary>
        /// Same as the other pre-logoff handlers: it only notifies the print manager.
        /// </summary>
        private void ConsoleDisconnected_OnPreLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            Singleton<PrintManager>.Instance.NotifyUserLogoff(SessionId, UserTokenHandle);

            transitionResult.SetSuccess();

            trace.Exit();
        }

        /// <summary>
        /// Sends only NotifyLogoff, with no pre-logoff, then destroys the parameters, the key
        /// (still needed by that call) and the state machine.
        /// </summary>
        private void ConsoleLoggingOff_OnConsoleDisconnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            Singleton<BrokerAgentFacade>.Instance.NotifyLogoff(SessionKey, SessionId);
            SessionParametersDestroyAllExceptSessionKey();
            SessionParametersDestroySessionKey();
            Singleton<SessionManager>.Instance.DestroyWinFsm(SessionId);

            transitionResult.SetSuccess();

            trace.Exit();
        }

        /// <summary>
        /// Suspend, shutdown and service stop during logoff only report success.
        /// </summary>
        private void ConsoleLoggingOff_OnPowerSuspend(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        private void ConsoleLoggingOff_OnShutdown(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        private void ConsoleLoggingOff_OnServiceStop(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }


        /// <summary>
        /// Called whenever the state RemoteConsoleLoggedOut is entered; starts the auto logon timer.
        /// </summary>
        /// <param name="evt"></param>
        /// <param name="previousState"></param>
        private void RemoteConsoleLoggedOut_EntryHandler(FsmEvent evt, FsmState previousState)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            StartAutoLogonTimer();

            trace.Exit();
        }

        /// <summary>
        /// Stops the timer started by the entry handler, so the auto logon timer runs only while
        /// the machine is in RemoteConsoleLoggedOut.
        /// </summary>
        private void RemoteConsoleLoggedOut_LeaveHandler(FsmEvent evt, FsmState previousState)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            StopAutoLogonTimer();

            trace.Exit();
        }

        /// <summary>
        /// Ends the credential authentication timing and starts the logon script and profile
        /// loading timings. RemoteConsoleLoggedOut_OnLogon ends the last two, so this handler must
        /// run before it. It then takes the user SID from the event, grants channel access, and
        /// merges with at most one matching state machine of each kind found below.
        /// </summary>
        private void RemoteConsoleLoggedOut_OnPreLogon(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            // Note:
            // ====
            // Process identical in WinBaseFsm::OnSwitchToRemoteSession
            // Any modification needs to be applied there, too!!

            _euemData.CredentialAuthentication.DurationEnd();
            Singleton<Euem>.Instance.RecordCredentialAuthenticationDuration(SessionId, _euemData.CredentialAuthentication.Duration.ToString());
            _euemData.LogonScript.DurationStart();
            Singleton<Euem>.Instance.RecordLoginScriptExecutionDurationStart(SessionId, _euemData.LogonScript.Start.ToString());
            _euemData.ProfileLoading.DurationStart();

            // The handler expects an FsmEventPreLogon. Any other event type makes the cast null,
            // and the next line then throws.
            FsmEventPreLogon preLogonEvent = evt as FsmEventPreLogon;

            trace.Log(FunctionTraceLevel.High, "UserSid: {0}", preLogonEvent.UserSid);

            //  -   pass down new user sid 
            //  -   add user to acl for access of com channels
            //  -   in case there is still a disconnected remote session of the other user
            //      => we transfer the FSM to have a more consistent view of the world
            //         otherwise console and remote will act different in certain conditions
            UserSid = preLogonEvent.UserSid;
            AddUserAccessRightsToCommunicationChannelUserAgent(UserSid);
            AddUserAccessRightsToCommunicationChannelFusChoiceDialog(UserSid);
            AddUserAccessRightsToCommunicationChannelIcaIface(UserSid);

            // winFsm is reused as the out target of all three lookups; each successful lookup
            // overwrites it.
            WinBaseFsm winFsm = null;

            //  merge changes to remote session (disconnected from other user)
            if (Singleton<SessionManager>.Instance.LookupRemoteSessionFsmForUser(UserSid, out winFsm))
            {
                winFsm.AddUserAccessRightsToCommunicationChannelUserAgent(UserSid);
                winFsm.AddUserAccessRightsToCommunicationChannelFusChoiceDialog(UserSid);
                winFsm.AddUserAccessRightsToCommunicationChannelIcaIface(UserSid);

                winFsm.TransferLastIsReconnectFromOtherFsm(this);
                winFsm.TransferLastEncryptionLevelFromOtherFsm(this);
                winFsm.TransferLastLicenseResultFromOtherFsm(this);
                winFsm.TransferLastBrokeredUserSid(this);

                //  inform FSM of the fact that the XenCenter switches to console

                SessionParametersDestroyAllExceptSessionKey();
                SessionParametersDestroySessionKey();

                // Credential ownership is handed over only in this branch; the
                // console-disconnected branch below does not do it.
                GiveOwnershipOfCredentials();

                FsmWaitableEvent switchToRemoteConsoleEvt =  new FsmWaitableEvent(EventIds.SwitchToRemoteConsole); 
                winFsm.PostQueuedEvent(switchToRemoteConsoleEvt);
                // The infinite wait returns only after the other machine has processed
                // SwitchToRemoteConsole. This guarantees the transferred data is taken over before
                // this machine is destroyed, but the thread blocks for as long as that processing
                // takes.
                switchToRemoteConsoleEvt.ProcessIndicator.WaitOne(Timeout.Infinite, false);

                // Execution continues after this machine is removed from the session manager, and
                // the second lookup below still runs using this object's fields.
                Singleton<SessionManager>.Instance.DestroyWinFsm(SessionId);
            }

            //  when switching from user A to B while B is or was online in a different session we handover the remote fsm
            if (Singleton<SessionManager>.Instance.LookupLoggedOnRemoteSessionFsmForAnotherUser(UserSid, out winFsm))
            {
                trace.Log("Found FSM for remote session with different user => send SwitchToRemoteConsoleFusNotice to remote session FSM with UserSid: {0}",
                    winFsm.UserSid);

                FsmEventSwitchToRemoteConsoleFusNotice switchToRemoteConsoleFusNoticeEvt = new FsmEventSwitchToRemoteConsoleFusNotice(SessionId, UserSid);
                winFsm.PostQueuedEvent(switchToRemoteConsoleFusNoticeEvt);
                switchToRemoteConsoleFusNoticeEvt.ProcessIndicator.WaitOne(Timeout.Infinite, false);
            }
            else
            {
                //  merge changes to console session (disconnected from other user)
                if (Singleton<SessionManager>.Instance.LookupConsoleDisconnectedSessionFsmForUser(UserSid, out winFsm))
                {
                    // Same takeover as the remote-session branch above, without the credential
                    // handover.
                    winFsm.AddUserAccessRightsToCommunicationChannelUserAgent(UserSid);
                    winFsm.AddUserAccessRightsToCommunicationChannelFusChoiceDialog(UserSid);
                    winFsm.AddUserAccessRightsToCommunicationChannelIcaIface(UserSid);

                    winFsm.TransferLastIsReconnectFromOtherFsm(this);
                    winFsm.TransferLastEncryptionLevelFromOtherFsm(this);
                    winFsm.TransferLastLicenseResultFromOtherFsm(this);
                    winFsm.TransferLastBrokeredUserSid(this);

                    SessionParametersDestroyAllExceptSessionKey();
                    SessionParametersDestroySessionKey();

                    FsmWaitableEvent switchToRemoteConsoleEvt = new FsmWaitableEvent(EventIds.SwitchToRemoteConsole); 
                    winFsm.PostQueuedEvent(switchToRemoteConsoleEvt);
                    switchToRemoteConsoleEvt.ProcessIndicator.WaitOne(Timeout.Infinite, false);

                    Singleton<SessionManager>.Instance.DestroyWinFsm(SessionId);
                }
            }

            // Success is reported no matter which, if any, of the merge branches ran.
            transitionResult.SetSuccess();

            trace.Exit();
        }


        /// <summary>
        /// Called whenever for state RemoteConsoleLoggedOut we switch to the remote console with credentials.
        /// </summary>
        /// <param name="evt"></param>
        /// <param name="transitionResult"></param>
        private void RemoteConsoleLoggedOut_OnLogon(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            // Ends the profile loading and logon script timings started in
            // RemoteConsoleLoggedOut_OnPreLogon. It stores the event's username and domain, which
            // later handlers such as ConsoleDisconnected_OnRemoteConnect reuse because they cannot
            // derive them.
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            // Note:
            // ====
            // Process identical in WinBaseFsm::OnSwitchToRemoteSession
            // Any modification need to be applied there, too!!

            _euemData.ProfileLoading.DurationEnd();
            Singleton<Euem>.Instance.RecordProfileLoadingDuration(SessionId, _euemData.ProfileLoading.Duration.ToString());

            _euemData.LogonScript.DurationEnd();
            Singleton<Euem>.Instance.RecordLogonScriptDurationEnd(SessionId, _euemData.LogonScript.End.ToString());

            // As with the pre-logon cast, a non-FsmEventLogon event gives null here and the trace
            // line throws.
            FsmEventLogon logonEvent = evt as FsmEventLogon;

            trace.Log(FunctionTraceLevel.Normal, "Username: {0} Domain: {1}", logonEvent.Username, logonEvent.Domain);

            // update the username and domain here
            Username = logonEvent.Username;
            Domain = logonEvent.Domain;

            // The token handle must be initialized before NotifyUserLogon below, which is passed
            // UserTokenHandle.
            InitializeUserTokenHandle();

            try
            {
                Generic_PostRemoteConsoleConnect(logonEvent.Username, logonEvent.Domain, false, false);
            }
            catch (Exception e)
            {
                trace.Except(e);

                // If the post-connect step fails, a logoff is triggered. The print manager is
                // still notified and the transition still reports success, so the logoff proceeds
                // through its own events.
                TriggerSessionLogoff();
            }

            Singleton<PrintManager>.Instance.NotifyUserLogon(SessionId, UserTokenHandle);

            transitionResult.SetSuccess();

            trace.Exit();
        }
    }
}
