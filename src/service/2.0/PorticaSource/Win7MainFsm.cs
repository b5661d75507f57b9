/*
 * Handles the events that move a Win7MainFsm session out of its locked remote-console states, the
 * RDP-style RemoteConsoleLocked state and the RemoteConsoleReconnectLocked state, and runs the
 * entry and leave steps of the disconnected, logged-out state. Each transition handler takes the
 * event and a FsmTransitionResult, does its side effects, and reports success or failure through
 * that result; entry and exit are traced with FunctionTrace. Most teardown paths follow the same
 * order: tell the BrokerAgentFacade singleton about the disconnect, drop the remote console info
 * held in SessionParameters, then call CleanupSession with a set of EndSessionCaps. Logoff paths
 * remove SessionParameters, the session key and finally the WinFsm itself, so nothing may touch
 * them afterwards. Console-grab paths end with Generic_PostConsoleConnect in its own try block, so
 * that a failure there never changes the transition's outcome.
 */
using System;
using System.Reflection;
using System.ServiceProcess;
using System.Management;
using System.Threading;

using Obrotro.Utils.IcaIface;
using Obrotro.Utils.IcaIface.ICAPolicies;
using Obrotro.Utils.IcaIface.WinstationSettings;
using Obrotro.Utils.IcaIface.CDMSettings;
using Obrotro.Utils.IcaIface.IOSettings;
using Obrotro.Utils.IcaIface.IcaCdeStressSettings;
using Obrotro.Utils.IcaIface.CDMPolicies;
using Obrotro.Utils.IcaIface.GraphicsPolicies;
using Obrotro.Utils.IcaIface.CSSessionParameters;
using Obrotro.Utils.IcaIface.VCPolicies;
using Obrotro.Utils.IcaIface.PicaSessionParameters;
using Obrotro.Utils.IcaIface.WDsettings;

using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;
using Obrotro.Diagnostics.Eum;
using Obrotro.Diagnostics.Eum.Extensions;
using Obrotro.Diagnostics.Eum.Enums;
using Obrotro.Ica;
using Obrotro.Portica.Base;
using Obrotro.StackControlCallback;

namespace Obrotro.Portica
{
    internal partial class Win7MainFsm : WinBaseFsm
    {
        #region IndividualMemberDefinitions
        /// <summary>
        /// Take-control in the logged-on remote console state: the shared RDP/RemotePC handler
        /// decides success first, and only then is the broker told of a disconnect, remote console
        /// info dropped, the session cleaned up with all caps and a console logon started. An
        /// exception in that sequence, outside the inner try, is logged and turns the result into a
        /// failure.
        /// </summary>
        private void RemoteConsoleLoggedOn_OnRemotePCTakeoverControl(
            FsmEvent evt, FsmTransitionResult transitionResult)
        {
            // The trace object records entry here; every exit path below ends with m.Exit, and
            // caught exceptions are logged through m.Except.
            FunctionTrace m = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                /////////////////
                // Common handling between RDP and RemotePC transitions

                Generic_RemoteConsole_OnRemotePCTakeoverControl(evt, transitionResult);

                // The shared handler reports through transitionResult. When it fails, no teardown
                // happens and the session is left as it was.
                if (transitionResult.IsSuccess)
                {
                    ////////////////
                    // Remote PC take-control-handling for remote PC is similar to
                    // a disconnect, where we disconnect and logon at the console.

                    ////////////////
                    // Update/free session

                    // Release the remote session for disconnect
                    Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(SessionKey, SessionId);

                    // Destory remote console info so we pick the next connection.
                    SessionParametersDestroyRemoteConsoleInfo();

                    // Terminate remote session
                    CleanupSession(EndSessionCaps.All, true);

                    // This inner try swallows any exception from the console logon after logging
                    // it, so the result set by the shared handler stays as it is.
                    try
                    {
                        Generic_PostConsoleConnect(Username, Domain, true);
                    }
                    catch (Exception e)
                    {
                        m.Except(e);

                        // Don't let failure to enable console connect affect
                        // the remote PC connection.
                    }
                }
            }
            catch (Exception e)
            {
                m.Except(e);
                // This overrides any success the shared handler already set if a later step, such
                // as the broker call or cleanup, throws.
                transitionResult.SetFailure();
            }

            m.Exit();
        }

        //
        // This state matches the NON RA case, ie RDP
        //
        private void RemoteConsoleLocked_OnPreLogoff(
            FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace m = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Pre-logoff only notifies the print manager, with the user token, and EUEM. Broker
            // release, cleanup and SessionParameters teardown are left to the logoff handler.
            Singleton<PrintManager>.Instance.NotifyUserLogoff(SessionId, UserTokenHandle);
            Singleton<Euem>.Instance.RecordLogOff(SessionId);

            transitionResult.SetSuccess();

            m.Exit();
        }


        /// <summary>
        /// Logoff from the locked RDP-style state. The order matters: the pre-logoff flag and
        /// broker notifications come first, then cleanup and logging, then print/state
        /// notifications, then, unless delayed logoff notification is on, destruction of all
        /// SessionParameters and of this FSM, and finally removal of the user's channel access
        /// rights.
        /// </summary>
        private void RemoteConsoleLocked_OnLogoff(
            FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace m = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // The pre-logoff flag is written to SessionParameters while they still exist. Later in
            // this method they may be destroyed.
            SessionParametersSetSessionInPreLogoff(true);

            // Release the remote session for logoff
            Singleton<BrokerAgentFacade>.Instance.NotifyPreLogoff(SessionKey, SessionId);

            // Release the remote session for logoff if it is required to skip
            // the delay logoff notification
            if (!PorticaService.IsDelayLogoffNotificationEnabled)
            {
                // With delayed logoff notification enabled, the broker gets only NotifyPreLogoff
                // here, and the final logoff notice is left to run elsewhere.
                Singleton<BrokerAgentFacade>.Instance.NotifyLogoff(SessionKey, SessionId);
            }

            ////////////////
            // Update/free session

            // Terminate remote session
            CleanupSession(EndSessionCaps.All,
                true);

            // Log the session termination event
            CeipLogSessionTerminateEvent();

            // Notify to handle both user and console logoff
            Singleton<PrintManager>.Instance.NotifyRemoteConsoleLogoff(UserSid);
            // Both managers get the user SID, not the session id, so they can handle the user
            // logoff and the console logoff together.
            Singleton<StateManager>.Instance.NotifyRemoteConsoleLogoff(UserSid);

            // This is the same flag as above. When delay is enabled, SessionParameters and this
            // WinFsm outlive the handler.
            if (!PorticaService.IsDelayLogoffNotificationEnabled)
            {
                ////////////////
                // Destroy Win FSM
                // Do not write anything to SessionParameters after this
                SessionParametersDestroyAllExceptSessionKey();
                // The session key is removed separately, after every other parameter, and
                // DestroyWinFsm runs last, once this session's parameters are gone.
                SessionParametersDestroySessionKey();
                Singleton<SessionManager>.Instance.DestroyWinFsm(SessionId);
            }

            // Access rights for the user agent, FUS choice dialog and ICA interface channels are
            // removed whether or not the FSM was destroyed above, using this object's UserSid.
            RemoveUserAccessRightsFromCommunicationChannelUserAgent(UserSid);
            RemoveUserAccessRightsFromCommunicationChannelFusChoiceDialog(UserSid);
            RemoveUserAccessRightsFromCommunicationChannelIcaIface(UserSid);

            // Success is unconditional. This handler has no try/catch, so any exception from the
            // calls above reaches the caller instead of a failure result.
            transitionResult.SetSuccess();

            m.Exit();
        }


        /// <summary>
        /// Unlock needs no session change. It only passes the user token to the print manager and
        /// the user SID to the print and state managers.
        /// </summary>
        private void RemoteConsoleLocked_OnUnlock(
            FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace m = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Notify to handle both user and console unlock
            Singleton<PrintManager>.Instance.NotifyUserUnlock(SessionId, UserTokenHandle);
            Singleton<PrintManager>.Instance.NotifyRemoteConsoleUnlock(UserSid);
            Singleton<StateManager>.Instance.NotifyRemoteConsoleUnlock(UserSid);

            transitionResult.SetSuccess();

            m.Exit();
        }


        /// <summary>
        /// A remote console disconnect in the RDP-style locked state: stop the shell, clear the
        /// remote console info, record protocol None and state Disconnected, release the broker
        /// session, then clean up using the disconnect reason carried by the event.
        /// </summary>
        private void RemoteConsoleLocked_OnRemoteConsoleDisconnect(
            FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace m = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // The reason is read from this cast result when CleanupSession is called below.
            FsmEventRemoteConsoleDisconnect eventRemoteConsoleDisconnect =
                evt as FsmEventRemoteConsoleDisconnect;

            // This is passed as CleanupSession's second argument, where most handlers here pass
            // true. It is true only when RemotePc.IsEnabled. For example, with RemotePC disabled
            // the call becomes CleanupSession(All, false, reason).
            bool logoffNonRemotePcSessionOnAbnormalTimeSyncDisconnect = false;

            ////////////////////
            // Stop remote console shell

            RequestStopShell();

            ////////////////////
            // Destroy remote console info

            SessionParametersDestroyRemoteConsoleInfo();

            // Protocol and state are updated before the broker is told, so SessionParameters
            // already show Disconnected when the broker call happens.
            SessionParametersSetProtocol(Protocol.None);
            SessionParametersSetSessionState(Session_State.Disconnected);

            // Release the remote session for disconnect
            Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(SessionKey, SessionId);

            if (RemotePc.IsEnabled)
            {
                logoffNonRemotePcSessionOnAbnormalTimeSyncDisconnect = true;
            }

            CleanupSession(EndSessionCaps.All,
                logoffNonRemotePcSessionOnAbnormalTimeSyncDisconnect,
                eventRemoteConsoleDisconnect.Reason);

            transitionResult.SetSuccess();

            m.Exit();
        }



        /// <summary>
        /// Another session is taking over the console: clear the remote console info and mark this
        /// session disconnected with no protocol, then release it with the broker and clean up.
        /// </summary>
        private void RemoteConsoleLocked_OnSwitchToRemoteSession(
            FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace m = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            FsmEventSwitchToRemoteSession eventRemoteSession =
                evt as FsmEventSwitchToRemoteSession;

            // SessionId and UserSid here come from the event, the session being switched to, not
            // from this FSM's own SessionId.
            m.Log("SwitchToRemoteSession from SessionId: {0} UserSid: {1}",
                eventRemoteSession.SessionId, eventRemoteSession.UserSid);


            // Remote session available

            // Destroy remote console info
            SessionParametersDestroyRemoteConsoleInfo();

            SessionParametersSetProtocol(Protocol.None);
            SessionParametersSetSessionState(Session_State.Disconnected);

            // Release the remote session for disconnect
            Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(SessionKey, SessionId);

            // Update
            CleanupSession(EndSessionCaps.All, true);

            transitionResult.SetSuccess();

            m.Exit();
        }


        /// <summary>
        /// FUS notice in the RDP-style locked state. Unlike the plain switch handler, it leaves the
        /// remote console info, protocol and state untouched and only stops the SAS warning,
        /// releases the broker session and cleans up.
        /// </summary>
        private void RemoteConsoleLocked_OnSwitchToRemoteSessionFusNotice(
            FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace m = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            FsmEventSwitchToRemoteSessionFusNotice eventSwitchToRemoteSessionFusNotice =
                evt as FsmEventSwitchToRemoteSessionFusNotice;

            // Stop local SAS warning as another remote console is about to be
            // displayed
            StopSasWarning();

            m.Log(Obrotro.Utils.Diagnostics.FunctionTraceLevel.TRACE_INFO,
                "UserSid: {0}", eventSwitchToRemoteSessionFusNotice.UserSid);

            // Release the remote session for disconnect
            Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(SessionKey, SessionId);

            // Update
            CleanupSession(EndSessionCaps.All, true);

            transitionResult.SetSuccess();

            m.Exit();
        }


        /// <summary>
        /// Once the FUS switch is accepted, this state only needs to release the broker session and
        /// clean up.
        /// </summary>
        private void RemoteConsoleLocked_OnSwitchToRemoteSessionFusAccept(
            FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace m = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Release the remote session for disconnect
            Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(SessionKey, SessionId);

            // Update
            CleanupSession(EndSessionCaps.All, true);

            transitionResult.SetSuccess();

            m.Exit();
        }

        /// <summary>
        /// The console reconnected: the display is switched back to the remote console first, then
        /// SessionParameters are set to Active with no protocol, then the broker is told about the
        /// reconnect.
        /// </summary>
        private void RemoteConsoleLocked_OnConsoleConnect(
            FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace m = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            SwitchToRemoteConsoleDisplay(40, 200);

            SessionParametersSetProtocol(Protocol.None);
            SessionParametersSetSessionState(Session_State.Active);

            // Let broker know that remote console reconnected to this machine
            Singleton<BrokerAgentFacade>.Instance.NotifyReconnect(SessionKey, SessionId);

            transitionResult.SetSuccess();
            m.Exit();
        }


        /// <summary>
        /// A console disconnect, and a power suspend below, need only a full CleanupSession in this
        /// state. No broker notice or parameter change is made.
        /// </summary>
        private void RemoteConsoleLocked_OnConsoleDisconnect(
            FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace m = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            CleanupSession(EndSessionCaps.All, true);

            transitionResult.SetSuccess();
            m.Exit();
        }


        private void RemoteConsoleLocked_OnPowerSuspend(
            FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace m = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            CleanupSession(EndSessionCaps.All, true);

            transitionResult.SetSuccess();
            m.Exit();
        }


        /// <summary>
        /// Shutdown does nothing in this state but report success.
        /// </summary>
        private void RemoteConsoleLocked_OnShutdown(
            FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace m = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();
            m.Exit();
        }


        /// <summary>
        /// Ctrl+Alt+Del in the RDP-style locked state. Unless a pending SAS notification absorbs
        /// it, the session is released and cleaned up along one of two paths. Recent user input
        /// leads to cleanup without locking plus a WTS disconnect; otherwise, or if last input
        /// cannot be read, a SAS is injected, the handler waits a second and then cleans up. Both
        /// paths end with a console logon.
        /// </summary>
        private void RemoteConsoleLocked_OnCtrlAltDel(
            FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace m = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // When the SAS notification handler takes the event, this returns at once:
            // transitionResult is not set and no broker notice or cleanup happens.
            if (HandleSasNotification())
            {
                m.Log("SaS notification has been handled");

                return;
            }

            // This stays false unless the last-input time is read and is within the timeout, which
            // selects the SAS injection path.
            bool logoffUserInsteadOfDisconnect = false;

            // Determine if idle condition is present.
            uint lastInputTime;

            bool bRetVal = GetLastInputInfo(out lastInputTime);
            if (bRetVal)
            {
                // The elapsed time runs from the last input tick to the current tick count, both
                // as uint. With a 30 second ConsoleDisconnectOnCADTimeout and input 10 seconds
                // ago, difference is 10 s and is at most 30 s, so the flag becomes true; with
                // input 45 seconds ago it stays false.
                TimeSpan difference = Utilities.ElapsedTimeSpan(lastInputTime, (uint)Environment.TickCount);
                // The timeout is a count of seconds and is cast to int for the TimeSpan
                // constructor.
                TimeSpan thresholdValue = new TimeSpan(0, 0,
                    (int)PorticaService.ConsoleDisconnectOnCADTimeout);

                m.Log("ElapsedTimeSpan: {0} ConsoleDisconnectOnCADTimeout: {1}",
                    difference, thresholdValue);

                if (difference <= thresholdValue)
                {
                    logoffUserInsteadOfDisconnect = true;
                }
            }
            else
            {
                // A failed lookup is only logged. The flag stays false and the SAS injection
                // branch runs.
                m.Log(Obrotro.Utils.Diagnostics.FunctionTraceLevel.TRACE_ERROR,
                    "Unable to retrieve LastInputInfo sessionId: {0}",
                    SessionId);
            }

            // Release the remote session for disconnect
            Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(SessionKey, SessionId);

            ////////////
            // Remote session going away
            SessionParametersDestroyRemoteConsoleInfo();

            // Both branches clean up without locking the workstation. This one also asks WTS to
            // disconnect this session instead of injecting a SAS.
            if (logoffUserInsteadOfDisconnect)
            {
                ///////////////
                // Update/free session
                CleanupSession(EndSessionCaps.AllWithoutLockWorstation, true);

                RequestWtsDisconnectSession(SessionId, true);
            }
            else
            {
                // inject CAD now
                if (!SAS.InjectSAS())
                {
                    m.Log(FunctionTraceLevel.TRACE_ERROR, "SAS.InjectSAS failed");
                }

                m.Log("Begin to wait 1 second for injected SAS to be taken into account");

                // This blocks the calling thread for 1000 ms so the injected SAS is processed
                // before the session is cleaned up.
                System.Threading.Thread.Sleep(1000);

                m.Log("Finished to wait for injected SAS to be taken into account");

                ///////////////
                // Update/free session

                // Terminate remote session
                CleanupSession(EndSessionCaps.AllWithoutLockWorstation, true);
            }

            // Both branches fall through to the console logon. Its failure is logged and does not
            // affect the result.
            try
            {
                Generic_PostConsoleConnect(Username, Domain, true);
            }
            catch (Exception e)
            {
                m.Except(e);

                // Don't let failure to enable console connect affect
                // the remote connection.
            }
            // Success is reported whether the last-input lookup or SAS injection worked or not.
            transitionResult.SetSuccess();
            m.Exit();
        }


        /// <summary>
        /// Service stop only cleans up the session. The broker and SessionParameters are not
        /// touched here.
        /// </summary>
        private void RemoteConsoleLocked_OnServiceStop(
            FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace m = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            ////////////////
            // Update/free session

            // Terminate remote session
            CleanupSession(EndSessionCaps.All, true);

            transitionResult.SetSuccess();
            m.Exit();
        }


        /// <summary>
        /// Logoff command handling is entirely shared. The generic handler sets transitionResult
        /// itself.
        /// </summary>
        private void RemoteConsoleLocked_OnLogoffUserCmd(
            FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace m = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            Generic_OnLogoffUserCmd(evt, transitionResult);

            m.Exit();
        }


        /// <summary>
        /// The shared disconnect handler sets the result. Any exception it throws is logged and
        /// becomes a failure here.
        /// </summary>
        private void RemoteConsoleLocked_OnDisconnectUserCmd(
            FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace m = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                /////////////////
                // Common handling between RDP and RemotePC transitions

                Generic_RemoteConsole_OnDisconnectUserCmd(evt, transitionResult);
            }
            catch (Exception e)
            {
                m.Except(e);
                transitionResult.SetFailure();
            }

            m.Exit();
        }


        /// <summary>
        /// Take-control in the RDP-style locked state works like the logged-on version, except that
        /// cleanup does not lock the workstation. An error outside the inner try becomes a failure.
        /// </summary>
        private void RemoteConsoleLocked_OnRemotePCTakeoverControl(
            FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace m = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                /////////////////
                // Common handling between RDP and RemotePC transitions

                Generic_RemoteConsole_OnRemotePCTakeoverControl(evt, transitionResult);

                if (transitionResult.IsSuccess)
                {
                    ////////////////
                    // Remote PC take-control-handling for remote PC is similar to
                    // a disconnect, where we disconnect and logon at the console.

                    // Release the remote session for disconnect
                    Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(SessionKey, SessionId);

                    // Destroy remote console info so we pick the next connection.
                    SessionParametersDestroyRemoteConsoleInfo();

                    // Terminate and relabel remote session
                    CleanupSession(EndSessionCaps.AllWithoutLockWorstation, true);

                    try
                    {
                        Generic_PostConsoleConnect(Username, Domain, true);
                    }
                    catch (Exception e)
                    {
                        m.Except(e);

                        // Don't let failure to enable console connect affect
                        // the remote PC connection anymore.
                    }
                }
            }
            catch (Exception e)
            {
                m.Except(e);
                transitionResult.SetFailure();
            }

            m.Exit();
        }

        /// <summary>
        /// Once the user agent registers in this state, the shell is started. No other state
        /// changes.
        /// </summary>
        private void RemoteConsoleLocked_OnUserAgentRegistered(
            FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace m = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Spawn shell
            RequestStartShell();

            transitionResult.SetSuccess();
            m.Exit();
        }
        #endregion

        #region IndividualMemberDefinitions

        //
        // This state matches the RA case, ie RemoteConsoleReconnectLocked
        //

        private void RemoteConsoleReconnectLocked_OnPreLogoff(
            FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace m = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Same as the RDP-style pre-logoff: it only notifies the print manager and EUEM, and
            // teardown waits for the logoff event.
            Singleton<PrintManager>.Instance.NotifyUserLogoff(SessionId, UserTokenHandle);
            Singleton<Euem>.Instance.RecordLogOff(SessionId);

            transitionResult.SetSuccess();

            m.Exit();
        }


        /// <summary>
        /// Logoff from the reconnect-locked state uses the same order as the RDP-style logoff:
        /// pre-logoff flag and broker notices, cleanup, print/state notifications, optional
        /// destruction of SessionParameters and the WinFsm, then removal of channel access rights.
        /// </summary>
        private void RemoteConsoleReconnectLocked_OnLogoff(
            FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace m = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            SessionParametersSetSessionInPreLogoff(true);

            // Release the remote session for logoff
            Singleton<BrokerAgentFacade>.Instance.NotifyPreLogoff(SessionKey, SessionId);

            // Release the remote session for logoff if it is required to skip
            // the delay logoff notification
            if (!PorticaService.IsDelayLogoffNotificationEnabled)
            {
                // This is skipped when delayed logoff notification is enabled, so the broker then
                // receives only the pre-logoff notice from this handler.
                Singleton<BrokerAgentFacade>.Instance.NotifyLogoff(SessionKey, SessionId);
            }

            ////////////////
            // Update/free session

            // Terminate remote session
            CleanupSession(EndSessionCaps.All, true);

            // Log the session termination event
            CeipLogSessionTerminateEvent();

            // Notify to handle both user and console logoff
            Singleton<PrintManager>.Instance.NotifyRemoteConsoleLogoff(UserSid);
            Singleton<StateManager>.Instance.NotifyRemoteConsoleLogoff(UserSid);

            // With delay enabled, SessionParameters and this FSM are kept. Otherwise they are
            // destroyed, key last, before the FSM.
            if (!PorticaService.IsDelayLogoffNotificationEnabled)
            {
                ////////////////
                // Destroy Win FSM
                // Do not write anything to SessionParameters after this
                SessionParametersDestroyAllExceptSessionKey();
                SessionParametersDestroySessionKey();
                Singleton<SessionManager>.Instance.DestroyWinFsm(SessionId);
            }

            // Channel access rights are removed on both delay settings.
            RemoveUserAccessRightsFromCommunicationChannelUserAgent(UserSid);
            RemoveUserAccessRightsFromCommunicationChannelFusChoiceDialog(UserSid);
            RemoveUserAccessRightsFromCommunicationChannelIcaIface(UserSid);

            transitionResult.SetSuccess();

            m.Exit();
        }


        /// <summary>
        /// A password authenticator registered: if credentials are valid and no smart card is in
        /// use, SSO credentials may be sent according to the ACR decision flags, and the
        /// credentials may be cleared. Success is always reported.
        /// </summary>
        private void RemoteConsoleReconnectLocked_OnAuthenticatorRegistered(
            FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace m = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // This handler and the smart-card one are exclusive through IsSmartCard, so for one
            // set of valid credentials only one of them acts.
            if (ValidCredentials == true && !Singleton<HotCache>.Instance.IsSmartCard)
            {
                bool fPostConsoleConnectCleanup = false;
                bool fPasswordMatchThenSSO = false;
                bool fPasswordMatchThenConsoleGrab = false;

                RetrieveAcrDecisionBooleans(out fPostConsoleConnectCleanup, out fPasswordMatchThenSSO, out fPasswordMatchThenConsoleGrab);

                // This reduces to "not (SSO and ConsoleGrab)". With SSO=true and ConsoleGrab=true
                // nothing is sent. With SSO=false, or SSO=true and ConsoleGrab=false, credentials
                // are sent unless always-prompt is on.
                if (!fPasswordMatchThenSSO || (fPasswordMatchThenSSO == true && fPasswordMatchThenConsoleGrab == false))
                {
                    if (AlwaysPromptForCredentials() == false)
                    {
                       // Start tracking Logon Credential detection time for EUEM
                        _euemData.CredentialAuthentication.DurationStart();
                        SendSSOnCredentials();
                    }
                }

                // Credentials are kept only when post-console-connect cleanup is requested.
                // Otherwise they are cleared here, whether SSO was sent or not.
                if (!fPostConsoleConnectCleanup)
                {
                    ClearCredentials();
                }
            }

            transitionResult.SetSuccess();

            m.Exit();
        }

        /// <summary>
        /// This is the smart-card counterpart of the handler above. It runs only when IsSmartCard
        /// is set, uses the same ACR decision, and sends smart-card credentials.
        /// </summary>
        private void RemoteConsoleReconnectLocked_OnSCardAuthenticatorRegistered(
            FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace m = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            if (ValidCredentials == true && Singleton<HotCache>.Instance.IsSmartCard)
            {
                bool fPostConsoleConnectCleanup = false;
                bool fPasswordMatchThenSSO = false;
                bool fPasswordMatchThenConsoleGrab = false;

                RetrieveAcrDecisionBooleans(out fPostConsoleConnectCleanup, out fPasswordMatchThenSSO, out fPasswordMatchThenConsoleGrab);

                // As above, smart-card SSO is skipped only when both SSO and ConsoleGrab flags are
                // true, or when always-prompt is on.
                if (!fPasswordMatchThenSSO || (fPasswordMatchThenSSO == true && fPasswordMatchThenConsoleGrab == false))
                {
                    if (AlwaysPromptForCredentials() == false)
                    {
                       // Start tracking Logon Credential detection time for EUEM
                        _euemData.CredentialAuthentication.DurationStart();
                        SendSSOnSCardCredentials();
                    }
                }

                // Without post-console-connect cleanup, credentials are cleared whether or not
                // they were sent.
                if (!fPostConsoleConnectCleanup)
                {
                    ClearCredentials();
                }
            }

            transitionResult.SetSuccess();
            m.Exit();
        }


        /// <summary>
        /// A lock event in the reconnect-locked state only records the locked state. No broker or
        /// cleanup work happens.
        /// </summary>
        private void RemoteConsoleReconnectLocked_OnLock(
            FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace m = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            SetSessionInLockedStateEvent();

            transitionResult.SetSuccess();

            m.Exit();
        }



        /// <summary>
        /// Unlock only notifies the print and state managers, as in the RDP-style state.
        /// </summary>
        private void RemoteConsoleReconnectLocked_OnUnlock(
            FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace m = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Notify to handle both user and console unlock
            Singleton<PrintManager>.Instance.NotifyUserUnlock(SessionId, UserTokenHandle);
            Singleton<PrintManager>.Instance.NotifyRemoteConsoleUnlock(UserSid);
            Singleton<StateManager>.Instance.NotifyRemoteConsoleUnlock(UserSid);

            transitionResult.SetSuccess();

            m.Exit();
        }


        /// <summary>
        /// A remote console disconnect in the reconnect-locked state matches the RDP-style handler,
        /// except that CleanupSession always receives true as its second argument and there is no
        /// RemotePC check.
        /// </summary>
        private void RemoteConsoleReconnectLocked_OnRemoteConsoleDisconnect(
            FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace m = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            FsmEventRemoteConsoleDisconnect eventRemoteConsoleDisconnect =
                evt as FsmEventRemoteConsoleDisconnect;

            ////////////////////
            // Stop remote console shell

            RequestStopShell();

            ////////////////////
            // Destroy remote console info

            SessionParametersDestroyRemoteConsoleInfo();

            SessionParametersSetProtocol(Protocol.None);
            SessionParametersSetSessionState(Session_State.Disconnected);

            Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(SessionKey, SessionId);

            CleanupSession(EndSessionCaps.All, true,
                eventRemoteConsoleDisconnect.Reason);

            transitionResult.SetSuccess();

            m.Exit();
        }

        /// <summary>
        /// Unlike the RDP-style switch, remote console info, protocol and state are left as they
        /// are. The session is only released with the broker and cleaned up.
        /// </summary>
        private void RemoteConsoleReconnectLocked_OnSwitchToRemoteSession(
            FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace m = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Release the remote session for disconnect
            Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(SessionKey, SessionId);

            // Update
            CleanupSession(EndSessionCaps.All, true);

            transitionResult.SetSuccess();

            m.Exit();
        }


        /// <summary>
        /// In this state the FUS notice only stops the local SAS warning and logs the incoming
        /// user. Broker release and cleanup wait for the accept event.
        /// </summary>
        private void RemoteConsoleReconnectLocked_OnSwitchToRemoteSessionFusNotice(
            FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace m = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            FsmEventSwitchToRemoteSessionFusNotice eventSwitchToRemoteSessionFusNotice =
                evt as FsmEventSwitchToRemoteSessionFusNotice;

            // Stop local SAS warning as another remote console is about to be
            // displayed
            StopSasWarning();

            m.Log(Obrotro.Utils.Diagnostics.FunctionTraceLevel.TRACE_INFO,
                "UserSid: {0}", eventSwitchToRemoteSessionFusNotice.UserSid);

            transitionResult.SetSuccess();

            m.Exit();
        }


        /// <summary>
        /// The accept event does the broker release and cleanup that the notice left out in this
        /// state.
        /// </summary>
        private void RemoteConsoleReconnectLocked_OnSwitchToRemoteSessionFusAccept(
            FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace m = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Release the remote session for disconnect
            Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(SessionKey, SessionId);

            // Update
            CleanupSession(EndSessionCaps.All, true);

            transitionResult.SetSuccess();

            m.Exit();
        }


        /// <summary>
        /// Power suspend and service stop in this state only run a full cleanup, and shutdown only
        /// reports success.
        /// </summary>
        private void RemoteConsoleReconnectLocked_OnPowerSuspend(
            FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace m = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            CleanupSession(EndSessionCaps.All, true);

            transitionResult.SetSuccess();
            m.Exit();
        }


        private void RemoteConsoleReconnectLocked_OnShutdown(
            FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace m = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();
            m.Exit();
        }


        /// <summary>
        /// Ctrl+Alt+Del in the reconnect-locked state has no SAS-notification or idle check. The
        /// session is always released, its remote console info dropped, fully cleaned up and
        /// disconnected through WTS, and then a console logon is attempted.
        /// </summary>
        private void RemoteConsoleReconnectLocked_OnCtrlAltDel(
            FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace m = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            ////////////
            // Release the remote session for disconnect
            Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(SessionKey, SessionId);

            ////////////
            // Remote session going away
            SessionParametersDestroyRemoteConsoleInfo();

            ////////////
            // Update/free session

            // Terminate remote session
            CleanupSession(EndSessionCaps.All, true);

            // The WTS disconnect comes after cleanup, as in the idle branch of the RDP-style
            // Ctrl+Alt+Del handler.
            RequestWtsDisconnectSession(SessionId, true);

            try
            {
                // A console logon failure is logged only, and the transition still succeeds.
                Generic_PostConsoleConnect(Username, Domain, true);
            }
            catch (Exception e)
            {
                m.Except(e);

                // Don't let failure to enable console connect affect
                // the remote connection.
            }

            transitionResult.SetSuccess();
            m.Exit();
        }


        private void RemoteConsoleReconnectLocked_OnServiceStop(
            FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace m = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Update
            CleanupSession(EndSessionCaps.All, true);

            transitionResult.SetSuccess();
            m.Exit();
        }


        /// <summary>
        /// Logoff and disconnect commands delegate to the same generic handlers as the RDP-style
        /// state.
        /// </summary>
        private void RemoteConsoleReconnectLocked_OnLogoffUserCmd(
            FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace m = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            Generic_OnLogoffUserCmd(evt, transitionResult);

            m.Exit();
        }


        private void RemoteConsoleReconnectLocked_OnDisconnectUserCmd(
            FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace m = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // An exception from the shared disconnect handler becomes a failure result.
            try
            {
                /////////////////
                // Common handling between RDP and RemotePC transitions

                Generic_RemoteConsole_OnDisconnectUserCmd(evt, transitionResult);
            }
            catch (Exception e)
            {
                m.Except(e);
                transitionResult.SetFailure();
            }

            m.Exit();
        }


        /// <summary>
        /// Take-control in the reconnect-locked state: after the shared handler succeeds, the
        /// session is released, cleaned up with all caps and disconnected through WTS before the
        /// console logon. The RDP-style version does not issue a WTS disconnect.
        /// </summary>
        private void RemoteConsoleReconnectedLocked_OnRemotePCTakeoverControl(
            FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace m = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                /////////////////
                // Common handling between RDP and RemotePC transitions

                Generic_RemoteConsole_OnRemotePCTakeoverControl(evt, transitionResult);

                // Teardown runs only if the shared handler reported success.
                if (transitionResult.IsSuccess)
                {
                    ////////////////
                    // Remote PC take-control-handling for remote PC is similar to
                    // a disconnect, where we disconnect and logon at the console.

                    ////////////////
                    // Update/free session

                    // Release the remote session for disconnect
                    Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(SessionKey, SessionId);

                    // Destroy remote console info so we pick the next connection.
                    SessionParametersDestroyRemoteConsoleInfo();

                    // Terminate/relabel remote session
                    CleanupSession(EndSessionCaps.All, true);

                    RequestWtsDisconnectSession(SessionId, true);

                    try
                    {
                        Generic_PostConsoleConnect(Username, Domain, true);
                    }
                    catch (Exception e)
                    {
                        m.Except(e);

                        // Don't let failure to enable console connect affect
                        // the remote PC connection.
                    }
                }

            }
            catch (Exception e)
            {
                // This also overrides a success already set when a later step throws.
                m.Except(e);
                transitionResult.SetFailure();
            }

            m.Exit();
        }


        /// <summary>
        /// Starts the shell once the user agent registers, as in the RDP-style state.
        /// </summary>
        private void RemoteConsoleReconnectLocked_OnUserAgentRegistered(
            FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace m = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Spawn shell
            RequestStartShell();

            transitionResult.SetSuccess();
            m.Exit();
        }
        #endregion

        #region Entries

        /// <summary>
        /// On entering the disconnected, logged-out state, the workstation lock is requested first
        /// and then a session logoff is triggered.
        /// </summary>
        private void RemoteConsoleDisconnectedLoggedOut_EntryHandler(
            FsmEvent evt, FsmState previousState)
        {
            FunctionTrace m = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            RequestLockWorkstation(false);

            // Trigger a logoff instead of a disconnect.
            TriggerSessionLogoff();

            m.Exit();
        }


        /// <summary>
        /// On leaving that state, the broker is told the session ended for a connection failure.
        /// Then every SessionParameter, then the session key, and last this WinFsm are destroyed,
        /// the same order the logoff handlers use.
        /// </summary>
        private void RemoteConsoleDisconnectedLoggedOut_LeaveHandler(
            FsmEvent evt, FsmState previousState)
        {
            FunctionTrace m = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            Singleton<BrokerAgentFacade>.Instance.NotifyTerminate(SessionKey, SessionId,
                SESSION_EVENT_REASON.SESSION_EVENT_REASON_CONNECTION_FAILURE);

            // Flush all console and remote console session parameters
            SessionParametersDestroyAllExceptSessionKey();
            SessionParametersDestroySessionKey();

            // Destroy Win FSM
            Singleton<SessionManager>.Instance.DestroyWinFsm(SessionId);

            m.Exit();
        }
        #endregion
    }
}
