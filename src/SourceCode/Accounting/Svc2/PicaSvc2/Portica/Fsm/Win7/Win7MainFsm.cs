/*
 * Runs the step after a user connects, for three kinds of session in a Win7 main state machine:
 * ICA remote console, plain remote session and local console. Each handler tells the print and
 * state managers about the logon. It then publishes session parameters: key, protocol, Active
 * state, user and session info, and the logon time on a first logon only. Last, it reports a logon
 * or reconnect to the broker agent facade under the current SessionKey. The remote console and
 * remote session handlers run checks that throw PorticaException and stop the rest of the handler,
 * while the remote session and console handlers can first swap SessionKey for one returned by
 * broker-agent validation.
 */
namespace Obrotro.Portica
{
    using Obrotro.Ica;
    using Obrotro.ICA;
    using Obrotro.Portica.Base;
    using Obrotro.Portica.EventLog;
    using Obrotro.Portica.ICA;
    using Obrotro.StackControlCallback;
    using Obrotro.Utils.Diagnostics;
    using System;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Threading;

    internal partial class Win7MainFsm : WinBaseFsm
    {
        #region Generic logon

        /// <summary>
        /// Completes an ICA remote console connection. The stack manager gets its connected signal
        /// before any check runs, so a later PorticaException leaves that signal sent. reconnect
        /// picks NotifyReconnect over NotifyLogon plus NotifyLogonComplete and skips the logon
        /// time. reconnectForPrinting only skips the print manager's remote console logon notice.
        /// </summary>
        private void Generic_PostRemoteConsoleConnect(string username, string domain, bool reconnect, bool reconnectForPrinting)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Retrieve what will happen with ACR (for this connection)
            bool isAcrEnabled;
            bool isAcrReconnectInRunonce;
            bool isAcrReconnectInWinlogon;
            // Fills three ACR flags for this connection. isAcrEnabled picks which connected signal
            // is sent, and later gates both the listener shutdown and the ACR user setup.
            // isAcrReconnectInRunonce decides whether RSOP is evaluated in this handler.
            RetrieveAcrDecisionBooleans(out isAcrEnabled, out isAcrReconnectInRunonce, out isAcrReconnectInWinlogon);

            // Signal the event
            if (isAcrEnabled)
            {
                Singleton<StackManager>.Instance.SignalConnectedWithAcrEnabled(true);
            }
            else
            {
                Singleton<StackManager>.Instance.SignalConnected(true);
            }

            // Reject user if she is not allowed to launch this published application
            using (LockedItem<IcaSession> icaSession = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
            {
                // The check applies only to published applications; a desktop session passes
                // whatever domain and username are given.
                if (icaSession.Item.IsPublishedApp && !icaSession.Item.IsUserAllowedToLaunchApp(domain, username))
                {
                    throw new PorticaException("Failed to validate user is allowed to launch this published application.");
                }
            }

            // Evaluate RSOP for user if required
            if (!isAcrReconnectInRunonce)
            {
                // Skipped when the ACR reconnect happens in RunOnce, so RSOP is evaluated here
                // only for the other cases.
                EvaluateResultantSetOfPolicyForUser(UserTokenHandle);
            }

            NotifyUsbServicePoliciesReady();

            if (!reconnectForPrinting)
            {
                // With reconnectForPrinting true, the print manager gets no remote console logon
                // call here. It still receives NotifyRemoteConsoleLaunchShell and
                // NotifyNewRemoteConsoleSession further down.
                Singleton<PrintManager>.Instance.NotifyRemoteConsoleLogon(UserSid);
            }

            Singleton<StateManager>.Instance.NotifyRemoteConsoleLogon(UserSid);

            // Each using block takes the locked IcaSession and disposes it at the block's end, so
            // the session item is held only for the calls inside that block and not between
            // blocks.
            using (LockedItem<IcaSession> icaSession = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
            {
                icaSession.Item.SetDisconnectEventForUser(username, domain);
            }

            bool isCgpUsed = false;

            using (LockedItem<IcaSession> icaSession = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
            {
                icaSession.Item.SetClientDetails(username, domain);

                // isCgpUsed is read under the same lock as SetClientDetails and feeds the listener
                // decision below.
                isCgpUsed = icaSession.Item.IsCgpUsed();
            }

            MSI_RESULTANT_INFO msiSettings = new MSI_RESULTANT_INFO();

            // msiSettings starts as a new struct and EnableMultiStream fills it by reference; only
            // Enabled and Timeout are read afterwards.
            EnableMultiStream(ref msiSettings);

            trace.Log(FunctionTraceLevel.Info, "MsiEnabled: {0} Timeout: {1}", msiSettings.Enabled, msiSettings.Timeout);

            HdxDataTransportEnum hdxDataTransportOverUDP = new ICAPoliciesAccessors(Obrotro.GroupPolicy.Accessors.LockSetting.Unlocked).HDXAdaptiveTransport;

            trace.Log(FunctionTraceLevel.Info, "HDX Enlightened Data Transport over UDP = {0}", hdxDataTransportOverUDP);

            // Listeners are stopped only when all three hold: no CGP, no ACR, and HDX UDP
            // transport set to Disabled. Any one of them failing keeps the listeners running.
            if ((!isCgpUsed) && (!isAcrEnabled) && (hdxDataTransportOverUDP == HdxDataTransportEnum.Disabled))
            {
                trace.Log(FunctionTraceLevel.Info, "Non-CGP/Non-SR connection, ACR is not enabled, and HDX Enlightened Data Transport over UDP is not enabled => stop listener(s) MsiEnabled: {0} Timeout: {1}", msiSettings.Enabled, (uint)(msiSettings.Timeout != 0 ? (int)msiSettings.Timeout : 7));
                // Picks the delay. A nonzero Enabled passes msiSettings.Timeout unchanged, so
                // Enabled 1 with Timeout 30 gives StopListenersWithDelay(30, true). Enabled 0
                // always passes 7, whatever Timeout holds.
                if (msiSettings.Enabled != 0)
                {
                    Singleton<StackManager>.Instance.StopListenersWithDelay(msiSettings.Timeout, true);
                }
                else
                {
                    Singleton<StackManager>.Instance.StopListenersWithDelay(7, true);
                }
            }

            if (PorticaService.IsAgentOperationalModeBrokered)
            {
                // A null or empty brokered SID leaves nothing to compare, so the session is
                // allowed. Only a nonempty SID that differs from UserSid rejects it.
                if (!string.IsNullOrEmpty(this._lastBrokeredUserSid) && this._lastBrokeredUserSid != UserSid)
                {
                    trace.Log(FunctionTraceLevel.Error, "Brokered UserSid: {0} is different from (logged on) UserSid: {1} => logoff session", this._lastBrokeredUserSid, UserSid);

                    ObrotroProvider.EventWriteErrorBrokeredUserNotLoggedOnUser(this._lastBrokeredUserSid, UserSid);

                    // The event is written and the reason dialog shown before the throw, so the
                    // user sees why the session ends.
                    DisplayCancelReasonModalDialogToUser(ModalDialogTopic.BrokeredUserNotLoggedOnUser, DisplayCancelReasonModalDialogTimeout);

                    throw new PorticaException("Brokered UserSid is different from (logged on) UserSid");
                }
                else
                {
                    trace.Log(FunctionTraceLevel.Info, "Brokered UserSid is the same as (logged on) UserSid => allow session");
                }
            }

            // Check client encryption & license
            bool isCltEncrOk = IsEncryptionLevelOk(SessionId);

            // The encryption and license checks run after the brokered-user check. Each one logs,
            // writes an event, shows a modal reason dialog for
            // DisplayCancelReasonModalDialogTimeout and throws, so nothing after it runs.
            if (!isCltEncrOk)
            {
                trace.Log(FunctionTraceLevel.Error, "Client encryption level is too low");

                ObrotroProvider.EventWriteErrorEncryptionLevelTooLow("");

                DisplayCancelReasonModalDialogToUser(ModalDialogTopic.EncryptionLevelTooLow, DisplayCancelReasonModalDialogTimeout);

                throw new PorticaException("Client encryption level is too low");
            }

            // Any result other than LICENSE_RESULT_LICENSED rejects the session. The dialog shows
            // the message and title kept from the last license check.
            if (_lastLicenseResult != LICENSE_RESULT.LICENSE_RESULT_LICENSED)
            {
                trace.Log(FunctionTraceLevel.Error, "No license available");

                ObrotroProvider.EventWriteErrorNoLicenseAvailable("");

                DisplayCancelReasonModalDialogToUser(ModalDialogTopic.LicensingError, DisplayCancelReasonModalDialogTimeout, this._lastLicenseMessage, this._lastLicenseMessageTitle);

                throw new PorticaException("No license available");
            }

            // Dvc is alive
            DisplayManager dvcManager = Singleton<SessionManager>.Instance.GetDisplayManager();

            // A missing display manager is only logged; logon goes on without the logon notice.
            if (dvcManager != null)
            {
                dvcManager.NotifyLogon();
            }
            else
            {
                trace.Log(FunctionTraceLevel.Error, "Display Manager is not available");
            }

            PicaSessionParametersAccessors picaSessionSettings = new PicaSessionParametersAccessors(Obrotro.GroupPolicy.Accessors.LockSetting.Unlocked);

            trace.Log(FunctionTraceLevel.Info, "picaSessionSettings.IsPublishedApp: {0}", picaSessionSettings.IsPublishedApp);

            if (isAcrEnabled)
            {
                // ACR is set up for the user only after every rejection check has passed.
                Singleton<StackManager>.Instance.Acr.SetupForUser(Domain, Username);
            }

            using (LockedItem<IcaSession> icaSession = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
            {
                icaSession.Item.RefreshCdmPolicies((uint)SessionId);
            }

            Singleton<PrintManager>.Instance.NotifyRemoteConsoleLaunchShell();

            // The shell start is requested here only when the user agent is already registered for
            // SessionId; otherwise this handler does not request it.
            if (Singleton<CommunicationChannelsFacade>.Instance.UserAgentIsRegistered(SessionId))
            {
                RequestStartShell();
            }

            using (LockedItem<IcaSession> icaSession = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
            {
                icaSession.Item.UpdateHotCache();
            }

            using (LockedItem<IcaSession> icaSession = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
            {
                // Marked fully initialized after the hot cache update and before NotifyNewSession.
                icaSession.Item.SetSessionFullyInitialized();
            }

            SetUsernameDomainInConfigurationManager(username, domain);

            using (LockedItem<IcaSession> icaSession = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
            {
                icaSession.Item.NotifyNewSession((uint)SessionId);
            }

            Singleton<PrintManager>.Instance.NotifyNewRemoteConsoleSession(SessionId);

            // Session parameters are published only once SessionKey is final. Protocol is Ica,
            // state is Active, and the logon time is set only on a fresh logon.
            SessionParametersSetSessionKey();
            SessionParametersSetProtocol(Obrotro.Ica.Protocol.Ica);
            SessionParametersSetSessionState(Obrotro.Ica.Session_State.Active);
            SessionParametersSetUserInfo();
            SessionParametersSetRemoteConsoleInfo();
            if (!reconnect)
            {
                SessionParametersSetUserLogonTime();
            }

            using (LockedItem<IcaSession> icaSession = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
            {
                icaSession.Item.SetCtxSrSessionID();
            }

            // A reconnect sends a single NotifyReconnect. A fresh logon sends NotifyLogon and then
            // NotifyLogonComplete, both under the SessionKey just published.
            if (reconnect)
            {
                Singleton<BrokerAgentFacade>.Instance.NotifyReconnect(SessionKey, SessionId);
            }
            else
            {
                Singleton<BrokerAgentFacade>.Instance.NotifyLogon(SessionKey, SessionId);
                Singleton<BrokerAgentFacade>.Instance.NotifyLogonComplete(SessionKey, SessionId);
            }

            // Timers start last, after every check passed and the broker was notified.
            StartConnectionAndIdleTimers();

            trace.Exit();
        }

        /// <summary>
        /// Completes a plain remote session logon. The configuration, print and state notices and
        /// the broker notification all happen before the brokered checks. That is why those checks
        /// undo the published session state themselves before throwing.
        /// </summary>
        private void Generic_PostRemoteSessionConnect(string username, string domain, bool reconnect)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            SetUsernameDomainInConfigurationManager(username, domain);


            bool isBrokered = false;

            if (PorticaService.IsAgentOperationalModeBrokered)
            {
                // isBrokered becomes true only in brokered mode, and only when the last validate
                // status came from the brokered ticket event, with success or failure. Any other
                // status leaves the session treated as unbrokered here.
                if (_lastRemoteSessionValidateConnectionStatus == RemoteSessionValidateConnectionStatus.CalledFromBrokeredTicketEventWithSuccess || _lastRemoteSessionValidateConnectionStatus == RemoteSessionValidateConnectionStatus.CalledFromBrokeredTicketEventWithFailure)
                {
                    // We know for sure the connection is brokered
                    // because EventBrokeredRemoteSessionTicket has been received before
                    // and means that remote session belongs to Broker VDA
                    trace.Log(FunctionTraceLevel.Info, "EventBrokeredRemoteSessionTicket processed before => Brokered RemoteSession");

                    isBrokered = true;
                }
            }

            Singleton<PrintManager>.Instance.NotifyUserLogon(SessionId, UserTokenHandle);
            Singleton<PrintManager>.Instance.NotifyRemoteSessionLogon(UserSid);
            Singleton<StateManager>.Instance.NotifyRemoteSessionLogon(UserSid);

            if (!isBrokered)
            {
                // Note: if not brokered, the validation of connection is done via other means and no point in doing it twice
                ConnectionDetails connectionDetails = BuildRemoteSessionConnectionDetails();

                ValidationResult3 brokerAgentValidationResult = new ValidationResult3();

                // A thrown validation is logged and swallowed. The connection goes on with
                // brokerAgentValidationResult still holding the freshly constructed value.
                try
                {
                    brokerAgentValidationResult = Singleton<BrokerAgentFacade>.Instance.BrokerAgentValidateConnection(connectionDetails);
                }
                catch (COMException ex)
                {
                    trace.Except(ex);

                    // The two COM branches differ only in log text; whatever the HRESULT, the
                    // connection is allowed.
                    if (ex.ErrorCode == unchecked((int)0x8000900B))
                    {
                        trace.Log(FunctionTraceLevel.Error, "BrokerAgent ValidateConnection failed with deny (HRESULT: E_EXCHANGE_FAILED) => direct (unbrokered) remote session => do nothing and allow connection");
                    }
                    else
                    {
                        trace.Log(FunctionTraceLevel.Error, "BrokerAgent ValidateConnection failed with HRESULT: 0x{0} => direct (unbrokered) remote session => do nothing and allow connection", ex.ErrorCode.ToString("X8"));
                    }
                }
                catch (Exception ex)
                {
                    trace.Except(ex);

                    trace.Log(FunctionTraceLevel.Error, "BrokerAgent ValidateConnection failed with generic exception  => direct (unbrokered) remote session => do nothing and allow connection");
                }

                // SessionKey is replaced only when the returned SessionKey differs from ZeroGuid.
                // Otherwise it is kept, and the miss is logged as an error unless auto-listen
                // debug mode is selected.
                bool hasBrokerAgentOverrideSessionKey = (brokerAgentValidationResult.SessionKey != ZeroGuid);

                if (hasBrokerAgentOverrideSessionKey)
                {
                    trace.Log(FunctionTraceLevel.Info, "After BrokerAgent ValidateConnection SessionKey override => previous SessionKey: {0} new SessionKey: {1}", SessionKey, brokerAgentValidationResult.SessionKey);

                    SessionKey = brokerAgentValidationResult.SessionKey;
                }
                else if (!PorticaService.IsAutoListenDebugModeSelected)
                {
                    trace.Log(FunctionTraceLevel.Error, "BrokerAgent ValidateConnection failed to return valid SessionKey => SessionKey override not done");
                }
            }

            SessionParametersSetSessionKey();
            // Remote sessions publish Protocol.Remote and remote session info, and get the logon
            // time only when reconnect is false.
            SessionParametersSetProtocol(Obrotro.Ica.Protocol.Remote);
            SessionParametersSetSessionState(Obrotro.Ica.Session_State.Active);

            SessionParametersSetUserInfo();
            SessionParametersSetRemoteSessionInfo();
            if (!reconnect)
            {
                SessionParametersSetUserLogonTime();
            }

            // The broker hears of the logon or reconnect before the brokered checks below. Each
            // failure path there therefore removes the remote session info and resets protocol and
            // state itself.
            if (reconnect)
            {
                Singleton<BrokerAgentFacade>.Instance.NotifyReconnect(SessionKey, SessionId);
            }
            else
            {
                Singleton<BrokerAgentFacade>.Instance.NotifyLogon(SessionKey, SessionId);
                Singleton<BrokerAgentFacade>.Instance.NotifyLogonComplete(SessionKey, SessionId);
            }

            if (isBrokered)
            {
                if (PorticaService.IsAgentOperationalModeBrokered)
                {
                    // Same user comparison as the remote console handler: only a nonempty brokered
                    // SID that differs from UserSid rejects the session.
                    if (!string.IsNullOrEmpty(this._lastBrokeredUserSid) && this._lastBrokeredUserSid != UserSid)
                    {
                        trace.Log(FunctionTraceLevel.Error, "Brokered UserSid: {0} is different from (logged on) UserSid: {1} => logoff session", this._lastBrokeredUserSid, UserSid);

                        DisplayCancelReasonModalDialogToUser(ModalDialogTopic.BrokeredUserNotLoggedOnUser, DisplayCancelReasonModalDialogTimeout);

                        // This goes to VDA announcement code path
                        SessionParametersSetSessionState(Obrotro.Ica.Session_State.Disconnected);
                        // Tear-down order is: state Disconnected, logoff triggered, remote session
                        // info removed, protocol None, and state Disconnected once more before the
                        // throw.
                        TriggerSessionLogoff();
                        SessionParametersDestroyRemoteSessionInfo();
                        SessionParametersSetProtocol(Obrotro.Ica.Protocol.None);
                        SessionParametersSetSessionState(Obrotro.Ica.Session_State.Disconnected);

                        throw new PorticaException("Brokered UserSid is different from (logged on) UserSid");
                    }
                    else
                    {
                        trace.Log(FunctionTraceLevel.Info, "Brokered UserSid is the same as (logged on) UserSid => allow session");

                        // For remote sessions the license result is checked only on the brokered
                        // path, after the user match. An unbrokered remote session gets no license
                        // check in this handler.
                        if (_lastLicenseResult != LICENSE_RESULT.LICENSE_RESULT_LICENSED)
                        {
                            DisplayCancelReasonModalDialogToUser(ModalDialogTopic.LicensingError, DisplayCancelReasonModalDialogTimeout, this._lastLicenseMessage, this._lastLicenseMessageTitle);

                            SessionParametersDestroyRemoteSessionInfo();
                            SessionParametersSetProtocol(Obrotro.Ica.Protocol.None);
                            // _lastIsReconnect, kept from the earlier validation result and not
                            // the reconnect parameter, picks the tear-down. True sets LoggedOff
                            // and sends NotifyDisconnect; false sets Disconnected and triggers a
                            // logoff.
                            if (this._lastIsReconnect)
                            {
                                trace.Log("Previous ValidationResult IsReconnect was true => existing session => disconnect");

                                SessionParametersSetSessionState(Obrotro.Ica.Session_State.LoggedOff);
                                Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(SessionKey, SessionId, SESSION_EVENT_REASON.SESSION_EVENT_REASON_NONE);

                                throw new PorticaException("No license available");
                            }
                            else
                            {
                                trace.Log("Previous ValidationResult IsReconnect was false => new session => disconnect then logoff");

                                SessionParametersSetSessionState(Obrotro.Ica.Session_State.Disconnected);
                                TriggerSessionLogoff();

                                throw new PorticaException("No license available");
                            }
                        }
                    }
                }

                if (isBrokered && PorticaService.IsAgentOperationalModeBrokered)
                {
                    // A ticket-event status of failure rejects the session only after the user and
                    // license checks passed. It shows NoSlotAvailable with an empty message and
                    // title, then tears down the same way as the license path.
                    if (_lastRemoteSessionValidateConnectionStatus == RemoteSessionValidateConnectionStatus.CalledFromBrokeredTicketEventWithFailure)
                    {
                        ObrotroProvider.EventWriteErrorBrokeragentFailedToValidateConnection("Generic Exception");

                        DisplayCancelReasonModalDialogToUser(ModalDialogTopic.NoSlotAvailable, DisplayCancelReasonModalDialogTimeout, "", "");

                        SessionParametersDestroyRemoteSessionInfo();
                        SessionParametersSetProtocol(Obrotro.Ica.Protocol.None);
                        if (this._lastIsReconnect)
                        {
                            trace.Log("Previous ValidationResult IsReconnect was true => existing session => disconnect");

                            SessionParametersSetSessionState(Obrotro.Ica.Session_State.LoggedOff);
                            Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(SessionKey, SessionId, SESSION_EVENT_REASON.SESSION_EVENT_REASON_NONE);

                            throw new PorticaException("ValidateConnection failure");
                        }
                        else
                        {
                            trace.Log("Previous ValidationResult IsReconnect was false => new session => disconnect then logoff");

                            SessionParametersSetSessionState(Obrotro.Ica.Session_State.Disconnected);
                            TriggerSessionLogoff();

                            throw new PorticaException("ValidateConnection failure");
                        }
                    }
                }
            }

            // The group check applies to unbrokered sessions in any mode except standalone.
            if (!isBrokered && !PorticaService.IsAgentOperationalModeStandalone)
            {
                // A zero token cannot be checked for group membership, so the connection is
                // allowed and the case is logged as an error.
                if (UserTokenHandle == IntPtr.Zero)
                {
                    trace.Log(FunctionTraceLevel.Error, "User with UserSid: {0} (UserTokenHandle == IntPtr.Zero) is true => allow connection (by default)", UserSid);
                }
                else if (IsUserPartOfAdministratorsGroup(UserTokenHandle))
                {
                    trace.Log(FunctionTraceLevel.Info, "User with UserSid: {0} belongs to Administrators Group => allow connection", UserSid);
                }
                else if (IsUserPartOfDirectAccessUsersGroup(UserTokenHandle))
                {
                    trace.Log(FunctionTraceLevel.Info, "User with UserSid: {0} belongs to DirectAccessUsers Group => allow connection", UserSid);
                }
                else
                {
                    trace.Log(FunctionTraceLevel.Info, "User with UserSid: {0} does not belong to DirectAccessUsers Group => deny connection", UserSid);

                    // Send the event message through south bridge (syslog)
                    ObrotroProvider.EventWriteErrorUnbrokeredRdpDisconnected("");

                    DisplayCancelReasonModalDialogToUser(ModalDialogTopic.DirectAccessUsersGroupNotMember, DisplayCancelReasonModalDialogTimeout);

                    // Here the reconnect parameter, not _lastIsReconnect, picks the tear-down. A
                    // reconnect removes the info, sets LoggedOff and sends NotifyDisconnect. A
                    // fresh logon sets Disconnected, triggers a logoff, removes the info and sets
                    // Disconnected again.
                    if (reconnect)
                    {
                        // This goes to VDA announcement code path
                        SessionParametersDestroyRemoteSessionInfo();
                        SessionParametersSetProtocol(Obrotro.Ica.Protocol.None);
                        SessionParametersSetSessionState(Obrotro.Ica.Session_State.LoggedOff);
                        Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(SessionKey, SessionId, SESSION_EVENT_REASON.SESSION_EVENT_REASON_NONE);

                        throw new PorticaException("User does not belong to DirectAccessUsers Group");
                    }
                    else
                    {
                        // This goes to VDA announcement code path
                        SessionParametersSetSessionState(Obrotro.Ica.Session_State.Disconnected);
                        TriggerSessionLogoff();
                        SessionParametersDestroyRemoteSessionInfo();
                        SessionParametersSetProtocol(Obrotro.Ica.Protocol.None);
                        SessionParametersSetSessionState(Obrotro.Ica.Session_State.Disconnected);

                        throw new PorticaException("User does not belong to DirectAccessUsers Group");
                    }
                }
            }

            trace.Exit();
        }

        /// <summary>
        /// Completes a local console logon. Broker-agent validation always runs here, whatever the
        /// operational mode, and its failures never reject the logon. No check in this handler
        /// throws.
        /// </summary>
        private void Generic_PostConsoleConnect(string username, string domain, bool reconnect)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            SetUsernameDomainInConfigurationManager(username, domain);

            Singleton<PrintManager>.Instance.NotifyConsoleLogon(UserSid);
            Singleton<PrintManager>.Instance.NotifyUserLogon(SessionId, UserTokenHandle);

            Singleton<StateManager>.Instance.NotifyConsoleLogon(UserSid);
            // The console ready event is set before validation, so it is signalled whatever the
            // broker outcome.
            Singleton<SessionManager>.Instance.SetConsoleSessionReadyEvent();

            ConnectionDetails connectionDetails = this.BuildConsoleConnectionDetails();

            ValidationResult3 brokerAgentValidationResult = new ValidationResult3();

            try
            {
                // A thrown validation is logged and swallowed, leaving brokerAgentValidationResult
                // as the freshly constructed value.
                brokerAgentValidationResult = Singleton<BrokerAgentFacade>.Instance.BrokerAgentValidateConnection(connectionDetails);
            }
            catch (COMException ex)
            {
                trace.Except(ex);
                
                // Both COM branches differ only in log text; whatever the HRESULT, the logon goes
                // on.
                if (ex.ErrorCode == unchecked((int)0x8000900B))
                {
                    trace.Log(FunctionTraceLevel.Error, "BrokerAgent ValidateConnection failed with deny (HRESULT: E_EXCHANGE_FAILED) => console session => do nothing and allow logon");
                }
                else
                {
                    trace.Log(FunctionTraceLevel.Error, "BrokerAgent ValidateConnection failed with HRESULT: 0x{0} => console session => do nothing and allow logon", ex.ErrorCode.ToString("X8"));
                }
            }
            catch (Exception ex)
            {
                trace.Except(ex);
                
                trace.Log(FunctionTraceLevel.Error, "BrokerAgent ValidateConnection failed with generic exception  => console session => do nothing and allow logon");
            }

            // Same override rule as remote sessions: the returned key replaces SessionKey only
            // when it differs from ZeroGuid, and the miss is logged unless auto-listen debug mode
            // is selected.
            bool hasBrokerAgentOverrideSessionKey = (brokerAgentValidationResult.SessionKey != ZeroGuid);

            if (hasBrokerAgentOverrideSessionKey)
            {
                trace.Log(FunctionTraceLevel.Info, "After BrokerAgent ValidateConnection SessionKey override => previous SessionKey: {0} new SessionKey: {1}", SessionKey, brokerAgentValidationResult.SessionKey);

                SessionKey = brokerAgentValidationResult.SessionKey;
            }
            else if (!PorticaService.IsAutoListenDebugModeSelected)
            {
                trace.Log(FunctionTraceLevel.Error, "BrokerAgent ValidateConnection failed to return valid SessionKey => SessionKey override not done");
            }

            SessionParametersSetSessionKey();
            // Console sessions publish Protocol.ConsoleIca with console info, after SessionKey has
            // taken any override.
            SessionParametersSetProtocol(Obrotro.Ica.Protocol.ConsoleIca);
            SessionParametersSetSessionState(Obrotro.Ica.Session_State.Active);

            SessionParametersSetUserInfo();
            SessionParametersSetConsoleInfo();
            if (!reconnect)
            {
                SessionParametersSetUserLogonTime();
            }

            // Same broker reporting as the other handlers: NotifyReconnect alone on reconnect,
            // otherwise NotifyLogon followed by NotifyLogonComplete.
            if (reconnect)
            {
                Singleton<BrokerAgentFacade>.Instance.NotifyReconnect(SessionKey, SessionId);
            }
            else
            {
                Singleton<BrokerAgentFacade>.Instance.NotifyLogon(SessionKey, SessionId);
                Singleton<BrokerAgentFacade>.Instance.NotifyLogonComplete(SessionKey, SessionId);
            }

            trace.Exit();
        }

        #endregion
    }
}
