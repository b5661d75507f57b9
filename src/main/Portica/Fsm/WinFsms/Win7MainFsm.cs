/*
 * Event handlers for a session state machine in two states, RemoteConsoleLoggedOut and
 * RemoteConsoleLoggedOn, each taking an FsmEvent and reporting its outcome through the
 * FsmTransitionResult it is given. Most handlers end in CleanupSession, with a set of
 * EndSessionCaps flags and a fast-disconnect flag chosen per event. Logoff paths notify the broker
 * agent facade, destroy the session parameters (everything but the session key first, then the
 * key), destroy this FSM through SessionManager and remove the user's access rights on three
 * communication channels. Disconnect and switch paths instead set the protocol to None and the
 * state to Disconnected and tell the broker. The auto-logon timeout and takeover handlers check
 * WTS state or a shared helper before choosing success or failure.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using Obrotro.Utils.Kernel32;

using Obrotro.IcaPolicies;
using Obrotro.Ica;
using Obrotro.Portica.Base;
using Obrotro.Portica.Gpalx;
using Obrotro.Portica.Interop;
using Obrotro.Portica.RemoteConsole;
using Obrotro.Portica.Vc;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils;

namespace Obrotro.Portica
{
    internal partial class Win7MainFsm : WinBaseFsm
    {
        // RemoteConsoleLoggedOut event handlers

        private void RemoteConsoleLoggedOut_OnLogoff( FsmEvent evt, FsmTransitionResult transitionResult )
        {
            // Every handler pairs FunctionTrace.Enter with ft.Exit at its end. A handler that
            // returns early skips Exit, as RemoteConsoleLoggedOn_OnCtrlAltDel does after a handled
            // SAS notification.
            FunctionTrace ft = FunctionTrace.Enter( MethodInfo.GetCurrentMethod( ) );
            
            // Broker notifications are sent only when a brokered user SID was recorded. With a
            // null or empty _lastBrokeredUserSid, both the pre-logoff and the logoff notices are
            // skipped, but all local teardown below still runs.
            if ( !string.IsNullOrEmpty( _lastBrokeredUserSid ) )
            {
                Singleton< BrokerAgentFacade >.Instance.NotifyPreLogoff( SessionKey, SessionId );

                // With delayed logoff notification enabled, this handler sends only the pre-logoff
                // notice and never calls NotifyLogoff.
                if ( !PorticaService.IsDelayLogoffNotificationEnabled )
                {
                    Singleton< BrokerAgentFacade >.Instance.NotifyLogoff( SessionKey, SessionId );
                }
            }

            // AllWithoutLockWorstation is used because the user is logging off, so cleanup
            // requests no workstation lock. True is the same fast-disconnect argument that
            // OnConsoleDisconnect names isFastDisconnect.
            CleanupSession( EndSessionCaps.AllWithoutLockWorstation, true );

            // Session parameters are destroyed in two steps, everything else first and the session
            // key last. The other logoff and switch handlers use the same order.
            SessionParametersDestroyAllExceptSessionKey( );

            SessionParametersDestroySessionKey( );

            // The remaining steps below still run on this instance after DestroyWinFsm returns, so
            // access-right removal and SetSuccess still happen.
            Singleton<SessionManager>.Instance.DestroyWinFsm(SessionId);

            if (UserSid != String.Empty)
            {
                // Skipped when UserSid equals String.Empty. These three removals mirror the Add
                // calls made on the taking-over FSM in
                // RemoteConsoleLoggedOut_OnSwitchToRemoteConsoleFusAccept.
                RemoveUserAccessRightsFromCommunicationChannelUserAgent(UserSid);
                RemoveUserAccessRightsFromCommunicationChannelFusChoiceDialog(UserSid);
                RemoveUserAccessRightsFromCommunicationChannelIcaIface(UserSid);
            }

            transitionResult.SetSuccess( );

            ft.Exit( );
        }

        private void RemoteConsoleLoggedOut_OnRemoteConsoleDisconnect( FsmEvent evt, FsmTransitionResult transitionResult )
        {
            FunctionTrace ft = FunctionTrace.Enter( MethodInfo.GetCurrentMethod( ) );
            // The event is cast only to read its disconnect Reason, which is forwarded as the
            // third argument of CleanupSession.
            FsmEventRemoteConsoleDisconnect rceo = evt as FsmEventRemoteConsoleDisconnect;

            // CXM-39885: fix blue screen in xenvm case when remote connect from xenvm authentication page
            // Reason: in xenvm case, shell is usually in PAGE_LOGON => cleanup() will not kill shell => should do it here
            if (Singleton<CommunicationChannelsFacade>.Instance.UserAgentIsRegistered(SessionId))
            {
                RequestStopShell();
            }

            // Only StopStackMgr and IssueLockWorkstation are combined here. This is a narrower set
            // than the EndSessionCaps.All used by most other handlers; the auto-logon timeout path
            // uses the same pair.
            EndSessionCaps sessionCaps = EndSessionCaps.StopStackMgr | EndSessionCaps.IssueLockWorkstation;
            
            CleanupSession(sessionCaps, true, rceo.Reason);

            transitionResult.SetSuccess( );

            ft.Exit( );
        }

        private void RemoteConsoleLoggedOut_OnConsoleDisconnect( FsmEvent evt, FsmTransitionResult transitionResult )
        {
            FunctionTrace ft = FunctionTrace.Enter( MethodInfo.GetCurrentMethod( ) );

            // CXM-25298 kill shell: in xenvm in PAGE_LOGON screen when user rdp
            // CXM-37286 kill shell: when disconnecting remote session QuickRds case
            if (Singleton<CommunicationChannelsFacade>.Instance.UserAgentIsRegistered(SessionId))
            {
                RequestStopShell();
            }

            // Fast disconnect is chosen only when RemotePc is enabled. This is the only LoggedOut
            // handler that can pass false to CleanupSession; every other one passes true.
            bool isFastDisconnect = false;
            if (RemotePc.IsEnabled)
            {
                isFastDisconnect = true;
            }

            CleanupSession(EndSessionCaps.All, isFastDisconnect);

            transitionResult.SetSuccess( );

            ft.Exit( );
        }

        private void RemoteConsoleLoggedOut_OnAutoLogonTimeoutCmd(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace ft = FunctionTrace.Enter( MethodInfo.GetCurrentMethod( ) );

            // Should never happen, but it was the case in CXM-39259 case file.
            // Meant to resolve the issue even when the cause is resolved (to avoid a break similar in next update).
            WTS_CONNECTSTATE_CLASS state = WTS_CONNECTSTATE_CLASS.WTSConnected;
            // A failed query is only logged. The branch below still reads whatever value state
            // holds after the call, so a failure does not stop the handler.
            bool result = Wtsapi32.WTSQuerySessionConnectState(Wtsapi32.WTS_CURRENT_SERVER_HANDLE, (uint)SessionId, out state);
            if (false == result)
            {
                int iError = Marshal.GetLastWin32Error( );

                ft.Log( FunctionTraceLevel.Error, "Wtsapi32.WTSQuerySessionConnectState: failed with last error: {0}", iError );
            }
            // Any state other than WTSActive is treated as a logon that never completed. The shell
            // is stopped if the user agent is registered, cleanup uses the narrow StopStackMgr |
            // IssueLockWorkstation caps, and the transition succeeds.
            if (WTS_CONNECTSTATE_CLASS.WTSActive != state)
            {
                // User not already logged on
                if (Singleton<CommunicationChannelsFacade>.Instance.UserAgentIsRegistered(SessionId))
                {
                    RequestStopShell();
                }

                EndSessionCaps sessionCaps = EndSessionCaps.StopStackMgr | EndSessionCaps.IssueLockWorkstation;
                CleanupSession(sessionCaps, true);
                transitionResult.SetSuccess();
            }
            else
            {
                // Active means a user is already logged on. The handler then ends the EUEM timers,
                // rebuilds Username and Domain from WTS and runs the post-connect path. It still
                // finishes with SetFailureGoingToErrorState, so the FSM does not enter LoggedOn
                // through this event.
                ft.Log( FunctionTraceLevel.Info, "Found already logged on session (session is Active from WTSQuerySessionInformation with WTSConnectState) => attempt to recover with transition to RemoteConsoleLoggedOn" );

                // Try to recover EUEM performance data
                _euemData.ProfileLoading.DurationEnd( );
                // DurationEnd is called before each record call, so the profile-loading duration
                // and the logon-script end time are final when they are sent to Euem.
                Singleton<Euem>.Instance.RecordProfileLoadingDuration( SessionId, _euemData.ProfileLoading.Duration.ToString( ) );
                _euemData.LogonScript.DurationEnd( );
                Singleton<Euem>.Instance.RecordLogonScriptDurationEnd( SessionId, _euemData.LogonScript.End.ToString( ) );
                
                string username = String.Empty;
                string domain = String.Empty;
                // On a failed query, username and domain fall back to the literal placeholder.
                // Later steps therefore never see the empty strings they were initialised with.
                result = Wtsapi32.WTSQuerySessionUsername(Wtsapi32.WTS_CURRENT_SERVER_HANDLE, (uint)SessionId, out username);
                if (false == result)
                {
                    username = "??unknown??";
                }
                result = Wtsapi32.WTSQuerySessionDomain(Wtsapi32.WTS_CURRENT_SERVER_HANDLE, (uint)SessionId, out domain);
                if (false == result)
                {
                    domain = "??unknown??";
                }

                ft.Log( FunctionTraceLevel.Verbose, "Retrieved from WTS API Username: {0} Domain: {1}", username, domain );

                // Set the Username and Domain in this FSM before calling PostRemoteConsoleConnect
                Username = username;
                Domain = domain;

                // Runs after Username and Domain are set. It precedes
                // Generic_PostRemoteConsoleConnect and the print-manager call below, which passes
                // UserTokenHandle.
                InitializeUserTokenHandle( );
                
                try
                {
                    // If post-connect throws, the exception is traced and a session logoff is
                    // triggered. Execution then continues, so the print manager is still notified
                    // and the failure result is still set.
                    Generic_PostRemoteConsoleConnect(Username, Domain, false, false);
                }
                catch (Exception ex)
                {
                    ft.Except( ex );

                    TriggerSessionLogoff();
                }

                // CXM-12322: Register UserLogon since AUTHENTICATED state is not entered, so that portica is aware of the logged on user's token.
                Singleton<PrintManager>.Instance.NotifyUserLogon( SessionId, UserTokenHandle );

                // The result is set to failure even when post-connect succeeded. This keeps the
                // FSM from moving to LoggedOn on this path.
                transitionResult.SetFailureGoingToErrorState( );    // CXM-38656: Do not let fsm goes to LoggedOn
            }

            ft.Exit( );
        }

        private void RemoteConsoleLoggedOut_OnRemotePCTakeoverControl(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            try
            {
                // The shared takeover handler sets the result. Cleanup and the WTS disconnect run
                // only when that result is success. An exception from any of these steps is traced
                // and turns the result into a plain SetFailure.
                Generic_RemoteConsole_OnRemotePCTakeoverControl(evt, transitionResult);

                if (transitionResult.IsSuccess)
                {
                    CleanupSession(EndSessionCaps.All, true);
                    // Requested only after CleanupSession has returned. OnCtrlAltDel in this state
                    // uses the same cleanup-then-disconnect order.
                    RequestWtsDisconnectSession(SessionId, true);
                }
            }
            catch (Exception ex)
            {
                ft.Except(ex);
                transitionResult.SetFailure();
            }

            ft.Exit();
        }

        private void RemoteConsoleLoggedOut_OnAuthenticatorRegistered( FsmEvent evt, FsmTransitionResult transitionResult )
        {
            FunctionTrace ft = FunctionTrace.Enter( MethodInfo.GetCurrentMethod( ) );

            // Only send credentials and log EUEM perf data when do Active Directory Authentication
            if( ValidCredentials && ! Singleton<HotCache>.Instance.IsSmartCard )
            {
                // Reached only with valid credentials on a non-smart-card logon. The smart-card
                // handler below has the same shape with the IsSmartCard test inverted and
                // SendSSOnSCardCredentials as the send step.
                bool promptForCredentialsImmediatlyAfterPassthrough;
                bool atLeastOneSsoShouldBeCriticalForSso;
                bool atLeastOneSsoIsCriticalForSso;
                RetrieveAcrDecisionBooleans( out promptForCredentialsImmediatlyAfterPassthrough, 
                                             out atLeastOneSsoShouldBeCriticalForSso,
                                             out atLeastOneSsoIsCriticalForSso );

                // CXM-71495 only $SmartcardPassthrough or $GinaPassthrough : sso credential by P&N first
                bool conditionForPassthroughFirst = (   (false == atLeastOneSsoShouldBeCriticalForSso)   // no Active Directory SSO enabled
                                                     || ( true == atLeastOneSsoShouldBeCriticalForSso 
                                                       && false == atLeastOneSsoIsCriticalForSso ) );    // at least one Active Directory SSO enabled and none critical for re-authentication
                // The expression reduces to !(shouldBeCritical && isCritical). For example:
                // shouldBeCritical false gives true; shouldBeCritical true with isCritical false
                // gives true; both true gives false. In the last case no credentials are sent from
                // here.
                if ( conditionForPassthroughFirst )
                {
                    // Even when passthrough comes first, credentials are sent only if
                    // AlwaysPromptForCredentials is false. The EUEM credential timer starts just
                    // before the send so its duration covers the authentication.
                    if( AlwaysPromptForCredentials( ) == false )
                    {
                        // No user action required
                        _euemData.CredentialAuthentication.DurationStart( );
                        SendSSOnCredentials( );
                    }
                }

                // Credentials are cleared unless an immediate prompt after passthrough is wanted.
                // This check runs whether or not credentials were sent above.
                if( false == promptForCredentialsImmediatlyAfterPassthrough )
                {
                    ClearCredentials( );
                }
            }

            transitionResult.SetSuccess( );

            ft.Exit( );
        }

        private void RemoteConsoleLoggedOut_OnSCardAuthenticatorRegistered( FsmEvent evt, FsmTransitionResult transitionResult )
        {
            FunctionTrace ft = FunctionTrace.Enter( MethodInfo.GetCurrentMethod( ) );

            // Only send credentials and log EUEM perf data when do Smart Card Authentication
            if( ValidCredentials && Singleton<HotCache>.Instance.IsSmartCard )
            {
                bool promptForCredentialsImmediatlyAfterPassthrough;
                bool atLeastOneSsoShouldBeCriticalForSso;
                bool atLeastOneSsoIsCriticalForSso;
                RetrieveAcrDecisionBooleans( out promptForCredentialsImmediatlyAfterPassthrough,
                                             out atLeastOneSsoShouldBeCriticalForSso,
                                             out atLeastOneSsoIsCriticalForSso );

                // CXM-71495 only $SmartcardPassthrough or $GinaPassthrough : sso credential by P&N first
                bool conditionForPassthroughFirst = (   (false == atLeastOneSsoShouldBeCriticalForSso)   // no Smart Card SSO enabled
                                                     || (  true == atLeastOneSsoShouldBeCriticalForSso
                                                        && false == atLeastOneSsoIsCriticalForSso ) );  // at least one Smart Card SSO enabled and none critical for re-authentication
                // The same truth table as the non-smart-card handler: passthrough comes first
                // unless some SSO should be critical and one actually is.
                if ( conditionForPassthroughFirst )
                {
                    if( AlwaysPromptForCredentials( ) == false )
                    {
                        // Here the timer is started before the send, the same order as the Active
                        // Directory path.
                        _euemData.CredentialAuthentication.DurationStart( );
                        // No user action required
                        SendSSOnSCardCredentials( );
                    }
                }

                // As above, the credentials are kept only when
                // promptForCredentialsImmediatlyAfterPassthrough is true.
                if( false == promptForCredentialsImmediatlyAfterPassthrough )
                {
                    ClearCredentials( );
                }
            }

            transitionResult.SetSuccess( );

            ft.Exit( );
        }

        private void RemoteConsoleLoggedOut_OnSwitchToRemoteSession(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Unlike the LoggedOn variant, this handler resets no remote-console parameters and
            // sends no broker disconnect before cleanup; it only runs full cleanup with fast
            // disconnect.
            EndSessionCaps sessionCaps = EndSessionCaps.All;
            CleanupSession(sessionCaps, true);

            transitionResult.SetSuccess();

            ft.Exit();
        }

        private void RemoteConsoleLoggedOut_OnSwitchToRemoteSessionFusNotice( FsmEvent evt, FsmTransitionResult transitionResult )
        {
            FunctionTrace ft = FunctionTrace.Enter( MethodInfo.GetCurrentMethod( ) );

            FsmEventSwitchToRemoteSessionFusNotice eo = evt as FsmEventSwitchToRemoteSessionFusNotice;

            // The remote-session notice stops the SAS warning and logs the SID. Nothing else about
            // the session changes until the accept event.
            StopSasWarning( );

            ft.Log( FunctionTraceLevel.Info, "UserSid: {0}", eo.UserSid );

            transitionResult.SetSuccess( );

            ft.Exit( );
        }

        private void RemoteConsoleLoggedOut_OnSwitchToRemoteSessionFusAccept(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            EndSessionCaps sessionCaps = EndSessionCaps.All;
            // Same full fast cleanup as a direct switch to a remote session from this state.
            CleanupSession(sessionCaps, true);

            transitionResult.SetSuccess();

            ft.Exit();
        }

        private void RemoteConsoleLoggedOut_OnSwitchToRemoteConsoleFusNotice( FsmEvent evt, FsmTransitionResult transitionResult )
        {
            FunctionTrace ft = FunctionTrace.Enter( MethodInfo.GetCurrentMethod( ) );

            FsmEventSwitchToRemoteConsoleFusNotice eo = evt as FsmEventSwitchToRemoteConsoleFusNotice;

            // Unlike the remote-session notice, this handler leaves the SAS warning running and
            // only logs the SID.
            ft.Log( FunctionTraceLevel.Info, "UserSid: {0}", eo.UserSid );

            transitionResult.SetSuccess( );

            ft.Exit( );
        } 

        private void RemoteConsoleLoggedOut_OnSwitchToRemoteConsoleFusAccept(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // When this event starts being handled, we know the remote console session will display and begin to register itself
            // Soon enough, the other session should receive the console disconnect

            // The other console disconnected session should logoff all session but current (not possible here because console session is not registered => it does not have the session id)

            WinBaseFsm consoleDisconnectedSessionFsm = null;
            // Everything below runs only when SessionManager finds a console-disconnected FSM for
            // this user's SID. Otherwise the handler succeeds and this FSM stays in place.
            if ( Singleton<SessionManager>.Instance.LookupConsoleDisconnectedSessionFsmForUser( UserSid, out consoleDisconnectedSessionFsm ) )
            {
                // The user is granted access on the same three channels that the logoff handlers
                // remove.
                consoleDisconnectedSessionFsm.AddUserAccessRightsToCommunicationChannelUserAgent( UserSid );
                consoleDisconnectedSessionFsm.AddUserAccessRightsToCommunicationChannelFusChoiceDialog( UserSid );
                consoleDisconnectedSessionFsm.AddUserAccessRightsToCommunicationChannelIcaIface( UserSid );

                // Link useful information to help remote console communicate later with new service instance

                consoleDisconnectedSessionFsm.TransferLastIsReconnectFromOtherFsm( this );

                // The reconnect flag, encryption level, license result and brokered SID are read
                // from this instance. They must be copied before this FSM's parameters are
                // destroyed and the FSM itself is released.
                consoleDisconnectedSessionFsm.TransferLastEncryptionLevelFromOtherFsm( this );
                consoleDisconnectedSessionFsm.TransferLastLicenseResultFromOtherFsm( this );

                consoleDisconnectedSessionFsm.TransferLastBrokeredUserSid( this );

                // This FSM's parameters are destroyed only after every transfer above has read
                // from it.
                SessionParametersDestroyAllExceptSessionKey( );
                SessionParametersDestroySessionKey( );

                FsmWaitableEvent waitableEvent = new FsmWaitableEvent( EventIds.SwitchToRemoteConsole );
                // The event is queued on the other FSM, and ProcessIndicator.WaitOne(-1) blocks
                // with no timeout until that FSM has processed SwitchToRemoteConsole. Only after
                // that is this FSM destroyed.
                consoleDisconnectedSessionFsm.PostQueuedEvent( waitableEvent );

                waitableEvent.ProcessIndicator.WaitOne( -1 );

                Singleton< SessionManager >.Instance.DestroyWinFsm( SessionId );
            }

            transitionResult.SetSuccess( );

            ft.Exit( );
        }

        private void RemoteConsoleLoggedOut_OnUserAgentRegistered(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Registration needs no action in this state; the transition just succeeds. In the
            // LoggedOn state the same event starts the shell.
            transitionResult.SetSuccess();

            ft.Exit();
        }

        private void RemoteConsoleLoggedOut_OnPowerSuspend(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Full cleanup with fast disconnect, the same as OnShutdown and OnServiceStop in this
            // state.
            CleanupSession(EndSessionCaps.All, true);

            transitionResult.SetSuccess();

            ft.Exit();
        }

        private void RemoteConsoleLoggedOut_OnShutdown(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // CXM-25155
            // Bug #CXM-13520 patch
            CleanupSession(EndSessionCaps.All, true);

            transitionResult.SetSuccess();

            ft.Exit();
        }

        private void RemoteConsoleLoggedOut_OnCtrlAltDel(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // CXM-25155
            // Bug #CXM-22939 fix attempt
            // Bug #CXM-23869 patch - still BSOD after CtrlAltDel on console ICA used for remote console or circumvented console if remote connection (even with remote disconnected) 
            CleanupSession(EndSessionCaps.All, true);
            // After full cleanup, the WTS session itself is disconnected as well.
            RequestWtsDisconnectSession(SessionId, true);

            transitionResult.SetSuccess();

            ft.Exit();
        }

        private void RemoteConsoleLoggedOut_OnServiceStop( FsmEvent evt, FsmTransitionResult transitionResult )
        {
            FunctionTrace ft = FunctionTrace.Enter( MethodInfo.GetCurrentMethod( ) );

            // Service stop performs the same full fast cleanup as power suspend and shutdown in
            // this state.
            CleanupSession( EndSessionCaps.All, true );
            
            transitionResult.SetSuccess( );

            ft.Exit( );
        }

        // RemoteConsoleLoggedOn event handlers

        private void RemoteConsoleLoggedOn_OnPreLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Pre-logoff only notifies the print manager and records the EUEM logoff. Cleanup and
            // teardown are done by RemoteConsoleLoggedOn_OnLogoff.
            Singleton<PrintManager>.Instance.NotifyUserLogoff( SessionId, UserTokenHandle );

            // CXM-10319 log EUEM end data is not available after session is destroyed.
            Singleton<Euem>.Instance.RecordLogOff( SessionId );

            transitionResult.SetSuccess();

            ft.Exit();
        }

        private void RemoteConsoleLoggedOn_OnLogoff( FsmEvent evt, FsmTransitionResult transitionResult )
        {
            FunctionTrace ft = FunctionTrace.Enter( MethodInfo.GetCurrentMethod( ) );

            // The session is flagged as in pre-logoff before the broker is told.
            SessionParametersSetSessionInPreLogoff( true );

            // Unlike the LoggedOut logoff, the broker is notified without checking
            // _lastBrokeredUserSid.
            Singleton< BrokerAgentFacade >.Instance.NotifyPreLogoff( SessionKey, SessionId );

            if ( !PorticaService.IsDelayLogoffNotificationEnabled )
            {
                Singleton< BrokerAgentFacade >.Instance.NotifyLogoff( SessionKey, SessionId );
            }

            CleanupSession( EndSessionCaps.AllWithoutLockWorstation, true );

            // CeipLogSessionTerminateEvent is called only on this LoggedOn logoff path, after
            // cleanup.
            CeipLogSessionTerminateEvent( );

            Singleton< PrintManager >.Instance.NotifyRemoteConsoleLogoff( UserSid );

            Singleton< StateManager >.Instance.NotifyRemoteConsoleLogoff( UserSid );

            // With delayed logoff notification enabled, the session parameters and this FSM are
            // kept after the handler returns. The access rights below are still removed.
            if ( !PorticaService.IsDelayLogoffNotificationEnabled )
            {
                SessionParametersDestroyAllExceptSessionKey( );

                SessionParametersDestroySessionKey( );

                Singleton< SessionManager >.Instance.DestroyWinFsm( SessionId );
            }

            // The three removals run without the empty-SID check that the LoggedOut logoff
            // performs.
            RemoveUserAccessRightsFromCommunicationChannelUserAgent(UserSid);
            RemoveUserAccessRightsFromCommunicationChannelFusChoiceDialog(UserSid);
            RemoveUserAccessRightsFromCommunicationChannelIcaIface(UserSid);
            transitionResult.SetSuccess( );

            ft.Exit( );
        }

        private void RemoteConsoleLoggedOn_OnLock(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // [CXA#RDV] This event is now only triggered in Pass-through xenvm use case: the workstation is locked, remote console should be locked too.

            SetSessionInLockedStateEvent();

            // Notify the shell on lock.
            NotifyShellRemoteConsoleOnLock();

            // SetSessionInLockedStateEvent is called before the shell is notified of the lock.
            transitionResult.SetSuccess( );

            ft.Exit( );
        }

        private void RemoteConsoleLoggedOn_OnRemoteConsoleDisconnect( FsmEvent evt, FsmTransitionResult transitionResult )
        {
            FunctionTrace ft = FunctionTrace.Enter( MethodInfo.GetCurrentMethod( ) );
            FsmEventRemoteConsoleDisconnect rceo = evt as FsmEventRemoteConsoleDisconnect;

            // Starts false; it is set to true only when RemotePc is enabled, as in the LoggedOut
            // console-disconnect handler.
            bool bFastDisconnect = false;

            // Unlike the LoggedOut variant, the shell is stopped without checking for a registered
            // user agent. Remote console info, protocol and state are reset before the broker is
            // told of the disconnect.
            RequestStopShell( );

            SessionParametersDestroyRemoteConsoleInfo( );
            SessionParametersSetProtocol( Protocol.None );
            SessionParametersSetSessionState( Session_State.Disconnected );

            // Update CBR state
            Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(SessionKey, SessionId);

            if (RemotePc.IsEnabled)
            {
                bFastDisconnect = true;
            }

            // The event's disconnect Reason is forwarded to cleanup, as in the LoggedOut variant.
            CleanupSession(EndSessionCaps.All, bFastDisconnect, rceo.Reason);

            transitionResult.SetSuccess( );

            ft.Exit( );
        }

        private void RemoteConsoleLoggedOn_OnSwitchToRemoteSession(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            FsmEventSwitchToRemoteSession eo = evt as FsmEventSwitchToRemoteSession;
            // The cast event is read only for logging its SessionId and UserSid.
            ft.Log("SwitchToRemoteSession from SessionId: {0} UserSid: {1}", eo.SessionId, eo.UserSid);

            // Same reset sequence as a remote-console disconnect, but the shell is not stopped and
            // cleanup is always fast.
            SessionParametersDestroyRemoteConsoleInfo();
            SessionParametersSetProtocol(Protocol.None);
            SessionParametersSetSessionState(Session_State.Disconnected);

            // Update CBR state
            Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(SessionKey, SessionId);

            EndSessionCaps sessionCaps = EndSessionCaps.All;
            CleanupSession(sessionCaps, true);

            transitionResult.SetSuccess();

            ft.Exit();
        }

        private void RemoteConsoleLoggedOn_OnSwitchToRemoteSessionFusNotice( FsmEvent evt, FsmTransitionResult transitionResult )
        {
            FunctionTrace ft = FunctionTrace.Enter( MethodInfo.GetCurrentMethod( ) );

            FsmEventSwitchToRemoteSessionFusNotice eo = evt as FsmEventSwitchToRemoteSessionFusNotice;

            StopSasWarning( );

            ft.Log( FunctionTraceLevel.Info, "UserSid: {0}", eo.UserSid );

            transitionResult.SetSuccess( );

            ft.Exit( );
        }

        private void RemoteConsoleLoggedOn_OnSwitchToRemoteSessionFusAccept( FsmEvent evt, FsmTransitionResult transitionResult )
        {
            FunctionTrace ft = FunctionTrace.Enter( MethodInfo.GetCurrentMethod( ) );

            // The accept path stops the shell first, then repeats the reset, broker-disconnect and
            // full-cleanup sequence.
            RequestStopShell( );

            SessionParametersDestroyRemoteConsoleInfo( );
            SessionParametersSetProtocol( Protocol.None );
            SessionParametersSetSessionState( Session_State.Disconnected );

            // Update CBR state
            Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(SessionKey, SessionId);

            EndSessionCaps sessionCaps = EndSessionCaps.All;
            CleanupSession(sessionCaps, true);

            transitionResult.SetSuccess( );

            ft.Exit( );
        }

        private void RemoteConsoleLoggedOn_OnRemoteDisconnect( FsmEvent evt, FsmTransitionResult transitionResult )
        {
            FunctionTrace ft = FunctionTrace.Enter( MethodInfo.GetCurrentMethod( ) );

            // Nothing to do here; the transition just succeeds.
            transitionResult.SetSuccess( );

            ft.Exit( );
        }

        private void RemoteConsoleLoggedOn_OnConsoleConnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Open remote console display window.
            const int desktopWidth = 40;
            // These two constants are passed unchanged to SwitchToRemoteConsoleDisplay. The
            // protocol then becomes Console and the state Active, the reverse of the None and
            // Disconnected values set by the disconnect handlers.
            const int desktopHeight = 200;
            SwitchToRemoteConsoleDisplay( desktopWidth, desktopHeight );
            SessionParametersSetProtocol( Protocol.Console );
            SessionParametersSetSessionState( Session_State.Active );

            // Update CBR state
            Singleton<BrokerAgentFacade>.Instance.NotifyReconnect(SessionKey, SessionId);

            transitionResult.SetSuccess();

            ft.Exit();
        }

        private void RemoteConsoleLoggedOn_OnConsoleDisconnect( FsmEvent evt, FsmTransitionResult transitionResult )
        {
            FunctionTrace ft = FunctionTrace.Enter( MethodInfo.GetCurrentMethod( ) );
        
            // CXM-25155
            // Bug #CXM-21121
            CleanupSession( EndSessionCaps.All, true );

            // Full fast cleanup with no shell stop or parameter reset, unlike
            // OnRemoteConsoleDisconnect in this state.
            transitionResult.SetSuccess( );

            ft.Exit( );
        }

        private void RemoteConsoleLoggedOn_OnUserAgentRegistered( FsmEvent evt, FsmTransitionResult transitionResult )
        {
            FunctionTrace ft = FunctionTrace.Enter( MethodInfo.GetCurrentMethod( ) );

            // This should happen again eventually if timeout occurred on first attempt
            RequestStartShell( );

            // RequestStartShell runs on every registration in this state, not only on the first.
            transitionResult.SetSuccess( );

            ft.Exit( );
        }

        private void RemoteConsoleLoggedOn_OnPowerSuspend(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // CXM-25155
            // Fix bug #CXM-18190
            // CLEANUP SHOULD BE DONE, even if we want to reboot / poweroff the machine
            CleanupSession(EndSessionCaps.All, true);

            transitionResult.SetSuccess();

            ft.Exit();
        }

        private void RemoteConsoleLoggedOn_OnShutdown(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // In this state shutdown performs no cleanup. It only reports success, unlike
            // OnShutdown in the LoggedOut state and OnPowerSuspend here.
            transitionResult.SetSuccess();

            ft.Exit();
        }

        private void RemoteConsoleLoggedOn_OnCtrlAltDel( FsmEvent evt, FsmTransitionResult transitionResult )
        {
            FunctionTrace ft = FunctionTrace.Enter( MethodInfo.GetCurrentMethod( ) );

            // When HandleSasNotification returns true, the handler returns at once. It sets no
            // transition result and skips ft.Exit.
            if ( HandleSasNotification( ) )
            {
                ft.Log( "SaS notification has been handled" );
                return;
            }

            // The disconnecting flag is raised in HotCache before the broker is told and the
            // remote console info is removed.
            Singleton< HotCache >.Instance.IsIcaSessionDisconnecting = true;

            // Update CBR state
            Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(SessionKey, SessionId);

            // Remove Remote Console Information from Registry so we can termiate properly.
            SessionParametersDestroyRemoteConsoleInfo( );

            // reset SessionLocked event before locking the station.
            bool evtreset = SessionLockedEvent.Reset( );
            // A failed reset is only logged. The wait below could then return because of an
            // earlier signal rather than this lock.
            if ( evtreset == false )
            {
                ft.Log( FunctionTraceLevel.Error, "Failed to reset SessionLockedEvent" );
            }
            // The event is reset before the lock is requested, so the wait below can only succeed
            // on a signal that arrives after the reset.
            RequestLockWorkstation( false );
            ft.Log( "Begin to wait up to 5 seconds for session to be locked" );

            // Wait for session to be locked. Time out exists as we do not want to lockup Portica in case the event is never set.
            bool waitlock = SessionLockedEvent.WaitOne( 5 * 1000 );
            // WaitOne(5 * 1000) waits at most 5000 ms. A timeout is only logged, and the handler
            // goes on to inject SAS as if the session were locked.
            if ( !waitlock )
            {
                ft.Log( "Timeout waiting for session to be locked" );
            }
            ft.Log( "Finished to wait for session to be locked" );

            // Inject SaS. At this point, the session should be locked.
            // For consistency in the end result in remote console, SaS notification should be handled before remote console receives Disconnected event. 
            // As far as possible (no guarantee), Portica should simulate as Winstation would normally behave.
            bool sasInjected = SAS.InjectSAS( );
            // A failed injection is only logged; the one-second pause and cleanup still follow.
            if ( !sasInjected )
            {
                ft.Log( FunctionTraceLevel.Error, "SAS.InjectSAS failed" );
            }
            ft.Log( "Begin to wait 1 second for injected SAS to be taken into account" );
            // This is a fixed 1000 ms sleep rather than a wait on a signal. It gives the injected
            // SAS time to take effect before cleanup starts.
            Thread.Sleep( 1000 );
            ft.Log( "Finished to wait for injected SAS to be taken into account" );

            // Clean up the Session.
            CleanupSession( EndSessionCaps.AllWithoutLockWorstation, true );

            // Once the ICA session is disconnected and
            // before remote console is ready to do Generic_PostConsoleConnect, check smartcard state
            // ICA session disconnect may or may not be complete at this point
            try
            {
                // Cleanup just before this uses AllWithoutLockWorstation because the lock was
                // already requested above. Post-connect then runs with the stored Username and
                // Domain. Any exception is only traced, so the result is still set to success.
                Generic_PostConsoleConnect(Username, Domain, true);
            }
            catch(Exception ex)
            {
                ft.Except(ex);
            }

            transitionResult.SetSuccess( );

            ft.Exit( );
        }

        private void RemoteConsoleLoggedOn_OnServiceStop( FsmEvent evt, FsmTransitionResult transitionResult )
        {
            FunctionTrace ft = FunctionTrace.Enter( MethodInfo.GetCurrentMethod( ) );

            // CXM-25155
            // Fix bug #CXM-18190
            CleanupSession( EndSessionCaps.All, true );

            // Service stop in this state performs full fast cleanup, the same as power suspend.
            transitionResult.SetSuccess( );

            ft.Exit( );
        }

        private void RemoteConsoleLoggedOn_OnLogoffUserCmd(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // The shared logoff-command handler does all the work, including setting the
            // transition result.
            Generic_OnLogoffUserCmd(evt, transitionResult);

            ft.Exit();
        }

        private void RemoteConsoleLoggedOn_OnDisconnectUserCmd(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            try
            {
                // The shared handler sets the result. An exception is traced and turns the result
                // into a plain failure, the same pattern as the takeover handler.
                Generic_RemoteConsole_OnDisconnectUserCmd(evt, transitionResult);
            }
            catch (Exception ex)
            {
                ft.Except(ex);
                transitionResult.SetFailure();
            }

            ft.Exit();
        }
    }
}
