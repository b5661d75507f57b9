using System;
using System.Diagnostics;
using System.Threading;
using System.Management;
using System.Reflection;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.ServiceProcess;
using Obrotro.Diagnostics;
using Obrotro.Ica;
using Obrotro.StackControlCallback;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;

using Obrotro.Portica.Base;
using Obrotro.Portica.Interop;
using Obrotro.Portica.EventLog;

namespace Obrotro.Portica
{
    internal partial class Win7MainFsm : WinBaseFsm
    {
        public override void SetInitialStateExistingSession(WTS_SESSION_INFO sessionInfo)
        {
            FunctionTrace tr = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            string upperWinStationName = sessionInfo.WinStationName == null? string.Empty : sessionInfo.WinStationName.ToUpper();

            if (upperWinStationName == "CONSOLE")
            {
                if (sessionInfo.State == WTS_CONNECTSTATE_CLASS.WTSActive)
                {
                    tr.Log(FunctionTraceLevel.Warning, "SessionId: {0} InitialState: ConsoleLoggedOn", sessionInfo.SessionId);
                    SetInitialState(StateIds.ConsoleLoggedOn);
                }
                else
                {
                    tr.Log(FunctionTraceLevel.Warning, "SessionId: {0} InitialState: ConsoleLoggedOut", sessionInfo.SessionId);
                    SetInitialState(StateIds.ConsoleLoggedOut);
                }
            }
            else if (upperWinStationName.StartsWith("RDP"))
            {
                if (sessionInfo.State == WTS_CONNECTSTATE_CLASS.WTSActive)
                {
                    tr.Log(FunctionTraceLevel.Warning, "SessionId: {0} Initial state: RemoteSessionLoggedOn", sessionInfo.SessionId);
                    SetInitialState(StateIds.RemoteSessionLoggedOn);
                }
                else
                {
                    tr.Log(FunctionTraceLevel.Warning, "SessionId: {0} Initial state: RemoteSessionLoggedOut", sessionInfo.SessionId);
                    SetInitialState(StateIds.RemoteSessionLoggedOut);
                }
            }
            else
            {
                tr.Log(FunctionTraceLevel.Error, "Failed to deduce initial existing FSM state => assume ConsoleLoggedOut");
                tr.Log(FunctionTraceLevel.Warning, "SessionId: {0} Initial state: ConsoleLoggedOut", sessionInfo.SessionId);
                SetInitialState(StateIds.ConsoleLoggedOut);
            }

            tr.Exit();
        }

        // Called when processing an existing, logged-on winstation at PorticaService startup
        public override void InitializeLoggedOnExistingSession()
        {
            FunctionTrace tr = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                // We cannot control whether SessionAgent registration has already completed at this point.
                // We deal with this by waiting for SessionAgent registration to complete by blocking on a WaitHandle of exactly that condition.
                if( !(Singleton<CommunicationChannelsFacade>.Instance.SessionAgentIsRegistered(this.SessionId)) ) {
                    tr.Log(FunctionTraceLevel.Warning, "SessionAgent is not registered for sessionId: {0} => begin to wait 5 seconds for SessionAgent to register", this.SessionId);
                    var handle = Singleton<CommunicationChannelsFacade>.Instance.SessionAgentGetRegisteredWaitHandle(this.SessionId);
                    bool bSignalled = handle.WaitOne(5000);
                    if( !bSignalled ) {
                        tr.Log(FunctionTraceLevel.Warning, "Timeout while waiting for SessionAgent to be registered for sessionId: {0} => give up initializing logged on exisiting session", this.SessionId);
                    }
                    else {
                        tr.Log(FunctionTraceLevel.Warning, "Finished to wait for SessionAgent to be registered for sessionId: {0}", this.SessionId);
                    }
                }

                if (Singleton<CommunicationChannelsFacade>.Instance.SessionAgentIsRegistered(this.SessionId)) {
                    // For existing sessions we need to retrieve the user token handle here...
                    this.InitializeUserTokenHandle();

                    using (var windowsIdentity = new WindowsIdentity(this.UserTokenHandle))
                    {
                        this.UserSid = windowsIdentity.User.ToString();
                    }
                    tr.Log("Retrieved UserSid (from UserTokenHandle): {0}", this.UserSid);

                    // For existing sessions retrieve username / domain for this use here...
                    string wtsUserName = string.Empty;
                    string wtsDomainName = string.Empty;
                    int wtsUserNameLastError = 0;
                    int wtsDomainNameLastError = 0;

                    bool queryUserNameSucceeded = Wtsapi32.WTSQuerySessionUsername(Wtsapi32.WTS_CURRENT_SERVER_HANDLE, (uint)this.SessionId, out wtsUserName);
                    if( !queryUserNameSucceeded ) {
                        wtsUserNameLastError = Marshal.GetLastWin32Error();
                        tr.Log(FunctionTraceLevel.Error, "WTSQuerySessionUsername failed with last error: {0}", wtsUserNameLastError);
                        wtsUserName = "??unknown??";
                    }

                    bool queryDomainSucceeded = Wtsapi32.WTSQuerySessionDomain(Wtsapi32.WTS_CURRENT_SERVER_HANDLE, (uint)this.SessionId, out wtsDomainName);
                    if( !queryDomainSucceeded ) {
                        wtsDomainNameLastError = Marshal.GetLastWin32Error();
                        tr.Log(FunctionTraceLevel.Error, "WTSQuerySessionDomain failed with last error: {0}", wtsDomainNameLastError);
                        wtsDomainName = "??unknown??";
                    }

                    tr.Log(FunctionTraceLevel.High, "Retrieved from WTS API Username: {0} Domain: {1}", wtsUserName, wtsDomainName);

                    base.Username = wtsUserName;
                    base.Domain   = wtsDomainName;

                    // Complete session parameters after logon, see comment on WCS-5026
                    base.SessionParametersSetUserInfo();

                    // Set Logged on state ready
                    base.SessionParametersSetSessionState(Session_State.LoggedOn);

                    AddUserAccessRightsToCommunicationChannelUserAgent(this.UserSid);
                    AddUserAccessRightsToCommunicationChannelFusChoiceDialog(this.UserSid);
                    AddUserAccessRightsToCommunicationChannelIcaIface(this.UserSid);
                }
            }
            catch (Exception except)
            {
                tr.Except(except);
            }

            tr.Exit();
        }

		private void Generic_AnyStateEntryHandler(FsmEvent evt, FsmState currentState, FsmState previousState)
		{
			FunctionTrace tr = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			tr.Log("Current state name is: {0}", this.CurrentStateName);			

			// Possibly update WMI with current state
			this.UpdateWMI();

			tr.Exit();
		}

		// --------------------
		// Default Transitions
		// --------------------

		private void Generic_OnDefaultTransition(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			FunctionTrace tr = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Medium, "Event: {0} CurrentState: {1}", evt, this.CurrentStateName);

			tr.Log("{0} default transition => do nothing...", this.CurrentStateName);
			transitionResult.SetSuccess();

			tr.Exit();
		}

        private LICENSE_RESULT ConvertValidateResultToLicenseResult(VALIDATE_RESULT validateResult)
        {
            switch (validateResult)
            {
                case (VALIDATE_RESULT.ALLOWED_ANONYMOUS):
                    return (LICENSE_RESULT.LICENSE_RESULT_ANONYMOUS);
                case (VALIDATE_RESULT.DENIED):
                    return (LICENSE_RESULT.LICENSE_RESULT_OUT_OF_LICENSES);
                case (VALIDATE_RESULT.DENIED_UNLICENSED):
                    return (LICENSE_RESULT.LICENSE_RESULT_NO_LICENSES_FOUND);
                case (VALIDATE_RESULT.ALLOW):
                    return (LICENSE_RESULT.LICENSE_RESULT_LICENSED);
            }
            return (LICENSE_RESULT.LICENSE_RESULT_LICENSED);
        }


		/// <summary>
		/// Win7MainFsm event handler for RemoteConsoleConnectEvent.
		/// </summary>
		/// <param name="evt">The FsmEvent causing the transition.</param>
		/// <param name="transitionResult">The FsmTransitionResult continuing the transition.</param>
		private void Generic_OnRemoteConsoleConnect( FsmEvent evt, FsmTransitionResult transitionResult)
		{
			FunctionTrace tr = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bool stackRunning = false;
			bool takenOwnershipOfCredentials = false;
            bool monitorHandKind               = false;

			FsmEventRemoteConsoleConnect remoteConsoleConnectEvent = evt as FsmEventRemoteConsoleConnect;
			
			try
			{
				// Euem business logic for session creation duration start
				_euemData.SessionCreation.DurationStart();

				// Possibly bring local sesion out of lock screen (for power button scenarios which haven't yet dismissed screen saver windows)
				tr.Log(FunctionTraceLevel.Medium, "Session Checkpoint: Request dismiss screen saver (if any)");
				RequestDismissScreenSaver();

				/////////////////////////////////////////////////
				//
				// CREATE SESSION
				//
				/////////////////////////////////////////////////
                tr.Log(FunctionTraceLevel.Medium, "Session Checkpoint: Creating session");
                if (!Singleton<StackManager>.Instance.CreateIcaSession(this.DisplayManager, remoteConsoleConnectEvent.Connection, remoteConsoleConnectEvent.Stack, remoteConsoleConnectEvent.RemoteIPAddress, this.SessionId, remoteConsoleConnectEvent.ConnectionAlreadyAccepted))
                {
                    tr.Log(FunctionTraceLevel.Error,"Session Checkpoint: StackManager.CreateIcaSession failed");
                    this.DisplayManager.SwitchDisplayToLocal(true);
                    Singleton<KVMControl>.Instance.SessionEnd();
                    this.EnableDisableHIDDigitizerInputDevices(true);
                    transitionResult.SetFailure();
                    throw new PorticaException("Session Checkpoint: StackManager.CreateIcaSession failed");
                }
                else
                {
                    // The stack is now running...
                    stackRunning = true;
                }
                remoteConsoleConnectEvent.Result = true;
     
                
				// Euem business logic for session creation duration end
				_euemData.SessionCreation.DurationEnd();
				Singleton<Euem>.Instance.RecordSessionCreationDurationEnd(this.SessionId, _euemData.SessionCreation.End.ToString());

                // Let the Keyboard manager know a new session has started.
                Singleton<KVMControl>.Instance.SessionStart();
                EnableDisableHIDDigitizerInputDevices(false);

                // Get the smart card logon setting and update the cache so that it can be had from
                // c# land. Can not do when creating the logon as no access to the Client Configuration.
                //
                using (LockedItem<IcaSession> li = Singleton<LockedContainer<IcaSession >>.Instance.GetLockedItem())
                {
                    Singleton<HotCache>.Instance.IsSmartCard = li.Item.ClientConfig.IsSmartCard;
                    monitorHandKind = li.Item.ClientConfig.IsSmartCard;
                }

                // The HotCache IsIcaSessionRunning must now be TRUE
                Singleton<HotCache>.Instance.SetIsIcaSessionRunning(true, this.SessionId);

                // Ensure that SessionKey is set BEFORE calling BrokerAgentValidateConnection - will be returned as a new value (if different) after successful validation, see CTX126359
                SessionParametersSetSessionKey();

                // Ensure that Protocol is set BEFORE calling BrokerAgentValidateConnection - will be needed there
                SessionParametersSetProtocol(Protocol.Ica);

                // Set state connected
                SessionParametersSetSessionState(Session_State.Connect);

                // Notify connected
                Singleton<BrokerAgentFacade>.Instance.NotifyConnected(this.SessionKey, this.SessionId);

                // If the alternate computer name MCS image feature is enabled, the following must NOT be done now (alternate computer name not available yet) but later at SessionLogon...
                InitializeAcrDecisionBooleans();
                Boolean isAcr = false;
                Boolean isAlternateComputerNameSwitch = false;
                Boolean skipAcrPolicyCredentials = false;
                RetrieveAcrDecisionBooleans(out isAcr, out isAlternateComputerNameSwitch, out skipAcrPolicyCredentials);
                
                if (!isAlternateComputerNameSwitch)
                {
                    /////////////////////////////////////////////////
                    //
                    // TAKE OWNERSHIP OF CREDENTIALS
                    //
                    /////////////////////////////////////////////////
                    // If the broker passes a Ctx_Credential_Package, these contain encrypted credentials...take ownership of them before calling ValidateConnection below
                    TakeOwnershipOfCredentials();
                    takenOwnershipOfCredentials = true;

                    // Build the remote console connection details
                    ConnectionDetails remoteConsoleConnDetails = BuildRemoteConsoleConnectionDetails();

                    // ValidateConnection...
                    ValidationResult3 validationResult3 = new ValidationResult3();
                    try
                    {
                        validationResult3 = Singleton<BrokerAgentFacade>.Instance.BrokerAgentValidateConnection(remoteConsoleConnDetails);
                    }
                    catch (COMException comExcept)
                    {
                        tr.Except(comExcept);
                        if (comExcept.ErrorCode == unchecked((int)0x8000900B)) // E_EXCHANGE_FAILED
                        {
                            tr.Log(FunctionTraceLevel.Error, "BrokerAgent ValidateConnection failed with deny (HRESULT: E_EXCHANGE_FAILED) => disconnect remote console session immediately");
                            ObrotroProvider.EventWriteErrorBrokeragentFailedToValidateConnection("E_EXCHANGE_FAILED");
                        }
                        else
                        {
                            string hresultString = "0x" + comExcept.ErrorCode.ToString("X8");
                            tr.Log(FunctionTraceLevel.Error, "BrokerAgent ValidateConnection failed with HRESULT: {0} => disconnect remote console session immediately", hresultString);
                            ObrotroProvider.EventWriteErrorBrokeragentFailedToValidateConnection(hresultString);
                        }
                        throw;
                    }
                    catch (Exception except)
                    {
                        tr.Except(except);
                        tr.Log(FunctionTraceLevel.Error, "BrokerAgent ValidateConnection failed with generic exception => disconnect remote console session immediately");
                        ObrotroProvider.EventWriteErrorBrokeragentFailedToValidateConnection("Generic Exception");
                        throw;
                    }
                    // At this point the remote console connection is allowed since no exception was caught in ValidateConnection...

                    bool foundDomain = !string.IsNullOrEmpty(validationResult3.Domain);
                    bool foundUserName = !string.IsNullOrEmpty(validationResult3.UserName);
                    bool foundEncryptedPassword = validationResult3.EncryptedPassword != null && (validationResult3.EncryptedPassword.GetLength(0) > 0);
                    bool foundSessionKey = (validationResult3.SessionKey != Win7MainFsm.ZeroGuid);

                    // Update SessionKey in case BrokerAgentValidateConnection returned a different SessionKey (such as for reconecnt), see CTX126359
                    if (foundSessionKey)
                    {
                        // Update SessionKey to value (possibly preexisting for reconnect) returned by blocking ValidateConnection SessionKey, see comment on CTX126359
                        tr.Log(FunctionTraceLevel.Warning, "After BrokerAgent ValidateConnection SessionKey override => previous SessionKey: {0} new SessionKey: {1}", this.SessionKey, validationResult3.SessionKey);
                        this.SessionKey = validationResult3.SessionKey;
                    }
                    // Prevent empty SessionKey from NetScaler overriding non-empty override due to Auto Listen Debug settings
                    else if (!PorticaService.IsAutoListenDebugModeSelected)
                    {
                        tr.Log(FunctionTraceLevel.Error, "BrokerAgent ValidateConnection failed to return valid SessionKey => SessionKey override not done");
                    }

                    // Proceed with credentials if valid...
                    if (foundUserName && foundDomain && foundEncryptedPassword)
                    {
                        /////////////////////////////////////////////////
                        //
                        // SET CREDENTIALS
                        //
                        /////////////////////////////////////////////////
                        {
                            tr.Log(FunctionTraceLevel.Verbose, "BrokerAgent ValidateConnection returned: Username: {0} Domain: {1}", validationResult3.UserName, validationResult3.Domain);
                            SetCredentialsFromValidationResult(validationResult3, base.Ticket);
                        }
                    }
                    // Prevent failure to return valid credentials from NetScaler overriding useful logging in case of Auto Listen Debug settings
                    else if (!PorticaService.IsAutoListenDebugModeSelected)
                    {
                        tr.Log(FunctionTraceLevel.Medium, "BrokerAgent ValidateConnection did not return valid Username/Domain/EncryptedPassword (possible SSOn/Passthrough scenario) => setting credentials not done. Username: {0} Domain: {1} EncryptedPassword: {2}",
                            foundUserName? "Valid" : "Invalid", foundDomain? "Valid" : "Invalid", foundEncryptedPassword? "Valid" : "Invalid");
                    }

                    _lastIsReconnect = (validationResult3.IsReconnect != 0);
                    _lastEncryptionLevel = validationResult3.EncryptionLevel;
                    _lastLicenseResult = ConvertValidateResultToLicenseResult(validationResult3.ValidateResult);
                    _lastLicenseMessage = validationResult3.LicenseMessage;
                    _lastLicenseMessageTitle = validationResult3.LicenseMessageTitle;
                    _lastBrokeredUserSid = validationResult3.BrokeredUserSid;
                    tr.Log(FunctionTraceLevel.Medium, "IsReconnect: {0} EncryptionLevel: {1} LicenseResult: {2} BrokeredUserSid: {3}", this._lastIsReconnect, this._lastEncryptionLevel, this._lastLicenseResult, this._lastBrokeredUserSid);
                }

                bool isClientCredentialsPasswordBased = (string.IsNullOrWhiteSpace(Credentials.CredentialsType) || "Password".Equals(Credentials.CredentialsType, StringComparison.InvariantCultureIgnoreCase));
                if (!isAlternateComputerNameSwitch && !monitorHandKind)
                {
                    if (isClientCredentialsPasswordBased)
                    {
                        // VerifyClientCredentials...
                        VerifyClientCredentials();
                        if (!ValidateEnforceAutoLogon())
                        {
                            tr.Log(FunctionTraceLevel.Warning, "EnforceAutoLogon: failed to validate ClientCredentials => cancel RemoteConsole session");
                            ObrotroProvider.EventWriteErrorEnforceAutoLogon("");
                            // Throw a PorticaException to abort the remote console connect attempt
                            throw new PorticaException("EnforceAutoLogon: failed to validate ClientCredentials => cancel RemoteConsole session");
                        }
                    }
                }

                // Send SAS Ctrl-Alt-Del before authenticator...
                bool sasInjected = SAS.InjectSAS();
                if (!sasInjected)
                {
                    tr.Log(FunctionTraceLevel.Error, "SAS.InjectSAS failed");
                }

                // Only if an SSOn authenticator is present (i.e. SmartLogon / RemoteLogon), allow the SSOn process to provide initial credentials...
                if (this.AuthenticatorIsRegistered && (!Singleton<HotCache>.Instance.IsSmartCard))
                {
                    if (!isAlternateComputerNameSwitch || (isAlternateComputerNameSwitch && !skipAcrPolicyCredentials))
                    {
                        if (!AlwaysPromptForCredentials())
                        {
                            _euemData.CredentialAuthentication.DurationStart();
                            SendSSOnCredentials();
                        }
                    }

                    // Clear the credentials since we are done with these...unless the ACR decision boolean has been set.
                    if (!isAcr)
                    {
                        ClearCredentials();
                    }
                }

                // Only if an SCard authenticator is present (i.e. SmartLogon / RemoteLogon), allow the SSOn process to provide initial credentials...
                if (this.SCardAuthenticatorIsRegistered && Singleton<HotCache>.Instance.IsSmartCard)
                {
                    if (!isAlternateComputerNameSwitch || (isAlternateComputerNameSwitch && !skipAcrPolicyCredentials))
                    {
                        if (!AlwaysPromptForCredentials())
                        {
                            _euemData.CredentialAuthentication.DurationStart();
                            SendSSOnSCardCredentials();
                        }
                    }

                    // Clear the credentials since we are done with these...unless the ACR decision boolean has been set.
                    if (!isAcr)
                    {
                        ClearCredentials();
                    }
                }

                // Do CEIP logging for connect related metrics
                this.CeipLogConnectEvent(isAlternateComputerNameSwitch);

                // Report (newly established) (or possible) session state - see CTX192416...
                this.CeipLogConnectionState();

                // Do CEIP logging for session start
                this.CeipLogSessionStartEvent(isAlternateComputerNameSwitch);

                // We are done with the transition.
                transitionResult.SetSuccess();
            }
            catch (Exception ex)
            {
                tr.Except(ex);
                if (transitionResult.IsSuccess) transitionResult.SetFailure();

                // Cleanup global resources allocated before the transition failed.
                if (stackRunning)
                {
                    remoteConsoleConnectEvent.Result = false;
                    this.CleanupSession(EndSessionCaps.All, true);
                }

                if (takenOwnershipOfCredentials)
                {
					ClearCredentials();
                }

				tr.Exit();
				throw;
            }

			tr.Exit();
		}

		private void Generic_OnSwitchToRemoteConsole(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace tr = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                // notify temporary IcaSession of new session Id so that currently running alternate computer name MCS image /logon process knows the session Id and can respond
                using (var litem = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                {
                    if ((litem == null) || (litem.Item == null))
                    {
                        tr.Log(FunctionTraceLevel.Warning, "Unable to retrieve IcaSession object (expected) => not notifying new session");
                    }
                    else
                    {
                        litem.Item.NotifyNewSession((uint)this.SessionId);
                    }
                }

                // Switch temporary DisplayManager back to local
                {
                    var tempDisplayManager = Singleton<SessionManager>.Instance.GetDisplayManager();
                    if (tempDisplayManager == null)
                    {
                        tr.Log(FunctionTraceLevel.Error, "Failed to find temporary session DisplayManager");
                    }
                    else if (!tempDisplayManager.SwitchDisplayToLocal(false))
                    {
                        tr.Log(FunctionTraceLevel.Error, "Failed SwitchDisplayToLocal for temporary session DisplayManager");
                    }
                }
 
                InitializeAcrDecisionBooleans();
                Boolean isAcr = false;
                Boolean isAlternateComputerNameSwitch = false;
                Boolean skipAcrPolicyCredentials = false;
                RetrieveAcrDecisionBooleans(out isAcr, out isAlternateComputerNameSwitch, out skipAcrPolicyCredentials);

                if (isAcr && !isAlternateComputerNameSwitch)
                {
                    /////////////////////////////////////////////////
                    //
                    // TAKE OWNERSHIP OF CREDENTIALS
                    //
                    /////////////////////////////////////////////////
                    // If the broker passes a Ctx_Credential_Package, these contain encrypted credentials...take ownership of them
                    TakeOwnershipOfCredentials();
                }

                // Bind the current DisplayManager to the session
                Singleton<SessionManager>.Instance.SetDisplayManager(this.DisplayManager);

                // The HotCache IsIcaSessionRunning flag must now be TRUE
                Singleton<HotCache>.Instance.SetIsIcaSessionRunning(true, this.SessionId);

                // Signal console SessionAgent to proceed here to operate using final DisplayManager etc....
                Singleton<SessionManager>.Instance.SetConsoleSessionReadyEvent();

                // We are done with the transition.
                transitionResult.SetSuccess();
            }
            catch (Exception ex)
            {
                tr.Except(ex);
				this.CleanupSession(EndSessionCaps.All, true);
                if (transitionResult.IsSuccess) transitionResult.SetFailure();
            }

            tr.Exit();
        }
	}
}
