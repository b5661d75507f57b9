/*
 * Handles session state-machine events for one Windows session, grouped by state: shared Generic
 * handlers, then Initial, ConsoleLoggedOut and ConsoleLoggedOn. Every handler takes an FsmEvent
 * and the FsmTransitionResult it must mark, does its side effects, then sets success, failure or
 * an error-state failure. Handlers share the session fields SessionId, SessionKey, UserSid,
 * Username, Domain and UserTokenHandle, plus the _last* fields filled from broker validation.
 * Teardown runs in a fixed order: parameters except the session key, then the key, then
 * SessionManager.DestroyWinFsm. Many handlers only accept the event and mark success.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Obrotro.Ica;
using Obrotro.Portica.Base;
using Obrotro.StackControlCallback;
using Obrotro.Utils.Diagnostics;
using Exception = System.Exception;
using Obrotro.Portica.Interop;

namespace Obrotro.Portica
{
	internal partial class Win7MainFsm : WinBaseFsm
	{
		#region Generic Methods

		/// <summary>
		/// Joins the two ticket halves, has the broker agent validate the connection, and stores
		/// the returned session key, credentials, license and reconnect data. Credentials are sent
		/// for single sign-on now, or deferred until an authenticator registers.
		/// </summary>
		private void Generic_OnBrokeredRemoteSessionTicket(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			try
			{
				// Any other event type makes this null, so the next line throws into the catch,
				// which records failure.
				var ticketEvent = evt as FsmEventBrokeredRemoteSessionTicket;

				var ticket1 = ticketEvent.Ticket1;
				var ticket2 = ticketEvent.Ticket2;

				// Logs only whether each ticket is present, never its contents.
				funcTrace.Log(FunctionTraceLevel.Vb, "Ticket1: {0} Ticket2: {1}", (ticket1 != null ? "<set>" : "<null>"), (ticket2 != null ? "<set>" : "<null>"));

				// Ticket2 must begin with a backslash, which is dropped in the join: "AB" and
				// "\CD" give "AB" + "CD" = "ABCD".
				if (ticket1 != null && ticket2 != null && ticket2.StartsWith("\\"))
				{
					var ticket = ticket1 + ticket2.Substring(1);

					// Takes ownership of the credentials before building the connection details
					// sent to the broker.
					TakeOwnershipOfBrokeredRemoteSessionCredentials(ticket);

					var connectionDetails = BuildRemoteSessionConnectionDetails();

					var result = Singleton<BrokerAgentFacade>.Instance.BrokerAgentValidateConnection(connectionDetails);

					var domainIsValid = !((string.IsNullOrEmpty(result.Domain)));
					var userNameIsValid = !((string.IsNullOrEmpty(result.UserName)));
					var encryptedPasswordIsValid = !((result.EncryptedPassword == null) || (result.EncryptedPassword.GetLength(0) == 0));
					// A session key equal to ZeroGuid is treated as not returned, and the current
					// SessionKey is then kept.
					var sessionKeyIsValid = !(result.SessionKey == ZeroGuid);

					if (sessionKeyIsValid)
					{
						funcTrace.Log(FunctionTraceLevel.Info, "After BrokerAgent ValidateConnection SessionKey override => previous SessionKey: {0} new SessionKey: {1}", SessionKey, result.SessionKey);
						SessionKey = result.SessionKey;
					}
					else
					{
						// In auto-listen debug mode a missing key is expected, so the error is not
						// logged.
						if (!PorticaService.IsAutoListenDebugModeSelected)
						{
							funcTrace.Log(FunctionTraceLevel.Error, "BrokerAgent ValidateConnection failed to return valid SessionKey => SessionKey override not done");
						}
					}

					// Credentials are applied only when user name, domain and a non-empty
					// encrypted password are all present; a partial result applies none of them.
					if (userNameIsValid && domainIsValid && encryptedPasswordIsValid)
					{
						funcTrace.Log(FunctionTraceLevel.Debug, "BrokerAgent ValidateConnection returned: Username: {0} Domain: {1}", result.UserName, result.Domain);
						SetCredentialsFromValidationResult(result, Ticket);
					}
					else
					{
						if (!PorticaService.IsAutoListenDebugModeSelected)
						{
							funcTrace.Log(FunctionTraceLevel.Error, "BrokerAgent ValidateConnection failed to return valid Username/Domain/EncryptedPassword => setting credentials not done. Username: {0} Domain: {1} EncryptedPassword: {2}", (userNameIsValid ? "Valid" : "Invalid"), (domainIsValid ? "Valid" : "Invalid"), (encryptedPasswordIsValid ? "Valid" : "Invalid"));
						}
					}

				    // These fields are set from the result even when the key or credential checks
				    // above failed.
				    _lastIsReconnect = (result.IsReconnect != 0);

				    _lastLicenseResult                = ConvertValidateResultToLicenseResult(result.ValidateResult);
				    _lastLicenseMessage               = result.LicenseMessage;
				    _lastLicenseMessageTitle          = result.LicenseMessageTitle;
				    _lastBrokeredUserSid              = result.BrokeredUserSid;

				    funcTrace.Log(FunctionTraceLevel.Vb, "IsReconnect: {0} LicenseResult: {1} BrokeredUserSid: {2}", _lastIsReconnect, _lastLicenseResult, _lastBrokeredUserSid);

					// With an authenticator present, credentials are sent unless prompting is
					// forced, then cleared in both cases. Without one, the flag makes the
					// credentials wait for the authenticator.
					if (AuthenticatorIsRegistered)
					{
						if (!AlwaysPromptForCredentials())
						{
							// Starts the credential-authentication timing before the credentials
							// are sent.
							_euemData.CredentialAuthentication.DurationStart();

							SendSSOnCredentials();
						}

						ClearCredentials();
					}
					else
					{
						BrokeredRemoteSessionWaitForAuthenticator = true;
					}
				}

				// Reached whether or not both tickets were present, so both paths record the
				// success status.
				_lastRemoteSessionValidateConnectionStatus = RemoteSessionValidateConnectionStatus.CalledFromBrokeredTicketEventWithSuccess;

				transitionResult.SetSuccess();
			}
			catch (Exception exception)
			{
				funcTrace.Except(exception);
				// Downgrades the result only if it is currently marked success.
				if (transitionResult.IsSuccess)
				{
					transitionResult.SetFailure();
				}
				_lastRemoteSessionValidateConnectionStatus = RemoteSessionValidateConnectionStatus.CalledFromBrokeredTicketEventWithFailure;
			}
			funcTrace.Exit();
		}

		/// <summary>
		/// Stops listeners after a delay, then logs the session off while impersonating the session
		/// user. A failed logoff is only logged, and the transition still succeeds.
		/// </summary>
		private void Generic_OnLogoffUserCmd(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			Singleton<StackManager>.Instance.StopListenersWithDelay(1, true);

			var userTokenHandle = UserTokenHandle;
			var windowsIdentity = new System.Security.Principal.WindowsIdentity(userTokenHandle);
			// Impersonation lasts only for this block and is undone when the using block disposes
			// it.
			using (windowsIdentity.Impersonate())
			{
				// With bWait false, WTSLogoffSession returns without waiting for the logoff to
				// finish.
				var ret = Wtsapi32.WTSLogoffSession(Wtsapi32.WTS_CURRENT_SERVER_HANDLE, (uint) SessionId, false);
				if (!ret)
				{
					// Read immediately after the failed call, before other calls can replace the
					// last error.
					var lastError = Marshal.GetLastWin32Error();
					funcTrace.Log(FunctionTraceLevel.Error, "Wtsapi32.WTSLogoffSession: failed with last error: {0}", lastError);
				}
			}

			transitionResult.SetSuccess();
			funcTrace.Exit();
		}

		/// <summary>
		/// Disconnects the remote session as the session user, with the same impersonation and
		/// logging as logoff but without stopping listeners.
		/// </summary>
		private void Generic_RemoteSession_OnDisconnectUserCmd(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			var userTokenHandle = UserTokenHandle;
			var windowsIdentity = new System.Security.Principal.WindowsIdentity(userTokenHandle);
			using (windowsIdentity.Impersonate())
			{
				var ret = Wtsapi32.WTSDisconnectSession(Wtsapi32.WTS_CURRENT_SERVER_HANDLE, (uint) SessionId, false);
				if (!ret)
				{
					var lastError = Marshal.GetLastWin32Error();
					funcTrace.Log(FunctionTraceLevel.Error, "Wtsapi32.WTSDisconnectSession: failed with last error: {0}", lastError);
				}
			}

			transitionResult.SetSuccess();
			funcTrace.Exit();
		}

		/// <summary>
		/// Stops listeners after a delay, then starts the remote console disconnect; the transition
		/// succeeds without waiting for the result.
		/// </summary>
		private void Generic_RemoteConsole_OnDisconnectUserCmd(FsmEvent evt,
		                                                       FsmTransitionResult transitionResult)
		{
			var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			Singleton<StackManager>.Instance.StopListenersWithDelay(1, true);

			TriggerRemoteConsoleDisconnect();

			transitionResult.SetSuccess();
			funcTrace.Exit();
		}

		/// <summary>
		/// Maps the takeover response to the transition: success for Accept, NoLocalUser, or
		/// DisconnectedByCad when the mode is LocalUserWins. Any other case goes to the error
		/// state, so DisconnectedByCad under another mode fails.
		/// </summary>
		private void Generic_RemoteConsole_OnRemotePCTakeoverControl(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			var tcEvent = evt as FsmEventRemotePCTakeoverControl;

			funcTrace.Log(FunctionTraceLevel.Info, "Response={0}, Mode={1}", tcEvent.Response, RemotePc.RpcaMode);

			// If we take over and start CAD prompt, we need CAD to end it, so we cannot clean up
			if (tcEvent.Response == RpcaResponseType.PromptingCad)
			{
				StopSasWarning();
			}
			else
			{
				CleanupSasWarning();
			}

			if (tcEvent.Response == RpcaResponseType.Accept ||
			    (tcEvent.Response == RpcaResponseType.DisconnectedByCad &&
			     RemotePc.RpcaMode == RpcaModes.LocalUserWins) ||
			    tcEvent.Response == RpcaResponseType.NoLocalUser)
			{
				transitionResult.SetSuccess();
			}
			else
			{
				transitionResult.SetFailureGoingToErrorState();
			}

			funcTrace.Exit();
		}

		#endregion

		#region Base Methods

		#region Initial

		/// <summary>
		/// A console connect for a session whose client protocol is RDP is rejected into the error
		/// state; any other protocol is accepted.
		/// </summary>
		private void Initial_OnConsoleConnect(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			var clientProtocolType = Singleton<SessionManager>.Instance.RetrieveClientProtocolType(SessionId);

			if (clientProtocolType == WTS_CLIENTPROTOCOLTYPE.Rdp)
			{
				transitionResult.SetFailureGoingToErrorState();
			}
			else
			{
				transitionResult.SetSuccess();
			}

			funcTrace.Exit();
		}

		/// <summary>
		/// An authenticator registering in Initial means a connect event was missed. The result is
		/// first set to failure, then one of two error states is chosen by protocol; the log text
		/// names the intended recovery state.
		/// </summary>
		private void Initial_OnAuthenticatorRegistered(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			transitionResult.SetFailure();

			var clientProtocolType = Singleton<SessionManager>.Instance.RetrieveClientProtocolType(SessionId);

			if (clientProtocolType == WTS_CLIENTPROTOCOLTYPE.Rdp)
			{
				funcTrace.Log(FunctionTraceLevel.Warning, "(!) Warning: detected missing RemoteConnect event => attempt to recover with transition to RemoteSessionLoggedOut state");
				transitionResult.SetFailureGoingToErrorState2();
			}
			else
			{
				funcTrace.Log(FunctionTraceLevel.Warning, "(!) Warning: detected missing ConsoleConnect event => attempt to recover with transition to ConsoleLoggedOut state");
				transitionResult.SetFailureGoingToErrorState1();
			}

			funcTrace.Exit();
		}

		/// <summary>
		/// Same recovery as Initial_OnAuthenticatorRegistered, for a smart-card authenticator.
		/// </summary>
		private void Initial_OnSCardAuthenticatorRegistered(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			transitionResult.SetFailure();

			var clientProtocolType = Singleton<SessionManager>.Instance.RetrieveClientProtocolType(SessionId);

			if (clientProtocolType == WTS_CLIENTPROTOCOLTYPE.Rdp)
			{
				funcTrace.Log(FunctionTraceLevel.Warning, "(!) Warning: detected missing RemoteConnect event => attempt to recover with transition to RemoteSessionLoggedOut state");
				transitionResult.SetFailureGoingToErrorState2();
			}
			else
			{
				funcTrace.Log(FunctionTraceLevel.Warning, "(!) Warning: detected missing ConsoleConnect event => attempt to recover with transition to ConsoleLoggedOut state");
				transitionResult.SetFailureGoingToErrorState1();
			}

			funcTrace.Exit();
		}

		/// <summary>
		/// Logs the missed RemoteConnect, then leaves the handling and the transition result to the
		/// generic ticket handler.
		/// </summary>
		private void Initial_OnBrokeredRemoteSessionTicket(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			funcTrace.Log(FunctionTraceLevel.Warning, "(!) Warning: detected missing RemoteConnect event => attempt to recover with transition to RemoteSessionLoggedOut state");

			Generic_OnBrokeredRemoteSessionTicket(evt, transitionResult);

			funcTrace.Exit();
		}

		/// <summary>
		/// Accepts the remote connect without further work.
		/// </summary>
		private void Initial_OnRemoteConnect(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			transitionResult.SetSuccess();

			funcTrace.Exit();
		}

		/// <summary>
		/// Tears down in order: parameters except the session key, then the key, then this
		/// session's state machine in SessionManager.
		/// </summary>
		private void Initial_OnConsoleDisconnect(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			SessionParametersDestroyAllExceptSessionKey();
			SessionParametersDestroySessionKey();
			Singleton<SessionManager>.Instance.DestroyWinFsm(SessionId);

			transitionResult.SetSuccess();

			funcTrace.Exit();
		}

		/// <summary>
		/// Power, shutdown, Ctrl+Alt+Del and service-stop events in Initial are accepted with no
		/// side effects.
		/// </summary>
		private void Initial_OnPowerSuspend(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			transitionResult.SetSuccess();

			funcTrace.Exit();
		}

		private void Initial_OnPowerResume(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			transitionResult.SetSuccess();

			funcTrace.Exit();
		}

		private void Initial_OnShutdown(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			transitionResult.SetSuccess();

			funcTrace.Exit();
		}

		private void Initial_OnCtrlAltDel(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			transitionResult.SetSuccess();

			funcTrace.Exit();
		}

		private void Initial_OnServiceStop(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			transitionResult.SetSuccess();

			funcTrace.Exit();
		}

		#endregion

		#region ConsoleLoggedOut

		/// <summary>
		/// Records the user's SID before logon and grants that SID access to the user agent, FUS
		/// choice dialog and ICA interface communication channels.
		/// </summary>
		private void ConsoleLoggedOut_OnPreLogon(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			var preLogonEvent = evt as FsmEventPreLogon;
			
			funcTrace.Log(FunctionTraceLevel.Vb, "UserSid: {0}", preLogonEvent.UserSid);

			UserSid = preLogonEvent.UserSid;

			AddUserAccessRightsToCommunicationChannelUserAgent(UserSid);
			AddUserAccessRightsToCommunicationChannelFusChoiceDialog(UserSid);
			AddUserAccessRightsToCommunicationChannelIcaIface(UserSid);

			transitionResult.SetSuccess();
			funcTrace.Exit();
		}

		/// <summary>
		/// Stores the logon identity and initializes the user token. If PreLogon supplied no SID,
		/// the SID is read from the token and channel access is granted here. Failures are logged,
		/// and the transition still succeeds.
		/// </summary>
		private void ConsoleLoggedOut_OnLogon(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			var logonEvent = evt as FsmEventLogon;

			funcTrace.Log(FunctionTraceLevel.Trace, "Username: {0} Domain: {1}", logonEvent.Username, logonEvent.Domain);

			Username = logonEvent.Username;
			Domain = logonEvent.Domain;

			InitializeUserTokenHandle();

			// Skipped when PreLogon already set the SID or when no token handle was obtained.
			if (string.IsNullOrEmpty(UserSid) && (UserTokenHandle != IntPtr.Zero))
			{
				try
				{
					using (var windowsIdentity = new WindowsIdentity(UserTokenHandle))
					{
						UserSid = windowsIdentity.User.ToString();
					}

					AddUserAccessRightsToCommunicationChannelUserAgent(UserSid);
					AddUserAccessRightsToCommunicationChannelFusChoiceDialog(UserSid);
					AddUserAccessRightsToCommunicationChannelIcaIface(UserSid);
				}
				catch (Exception exception)
				{
					funcTrace.Except(exception);
				}
			}

			try
			{
				// Runs after the SID and channel rights are in place; an exception here is logged
				// and does not fail the logon.
				Generic_PostConsoleConnect(Username, Domain, false);
			}
			catch (Exception exception)
			{
				funcTrace.Except(exception);
			}

			transitionResult.SetSuccess();
			funcTrace.Exit();
		}

		private void ConsoleLoggedOut_OnConsoleDisconnect(FsmEvent evt,
		                                                  FsmTransitionResult transitionResult)
		{
			var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			// Same teardown order as in Initial: everything except the key, then the key, then the
			// state machine.
			SessionParametersDestroyAllExceptSessionKey();
			SessionParametersDestroySessionKey();
			Singleton<SessionManager>.Instance.DestroyWinFsm(SessionId);

			transitionResult.SetSuccess();

			funcTrace.Exit();
		}

		/// <summary>
		/// The generic handler sets the transition result. If it throws, the session is reset to an
		/// inactive console session and the broker is told the connection failed, while the result
		/// keeps whatever was already set.
		/// </summary>
		private void ConsoleLoggedOut_OnRemoteConsoleConnect(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			try
			{
				Generic_OnRemoteConsoleConnect(evt, transitionResult);
			}
			catch (Exception exception)
			{
				funcTrace.Except(exception);

				// Destroys everything except the key first, so NotifyTerminate below can still
				// pass SessionKey.
				SessionParametersDestroyAllExceptSessionKey();

				Singleton<BrokerAgentFacade>.Instance.NotifyTerminate(SessionKey, SessionId,
				                                                      SESSION_EVENT_REASON.
				                                                      	SESSION_EVENT_REASON_CONNECTION_FAILURE);

				SessionParametersDestroySessionKey();

				SessionParametersSetSessionState(Session_State.Inactive);

				SessionParametersSetProtocol(Protocol.Console);
			}

			funcTrace.Exit();
		}

		private void ConsoleLoggedOut_OnRemoteConnect(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			transitionResult.SetSuccess();

			funcTrace.Exit();
		}

		/// <summary>
		/// Power, shutdown, Ctrl+Alt+Del and service-stop events while logged out are accepted with
		/// no side effects.
		/// </summary>
		private void ConsoleLoggedOut_OnPowerSuspend(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			transitionResult.SetSuccess();

			funcTrace.Exit();
		}

		private void ConsoleLoggedOut_OnPowerResume(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			transitionResult.SetSuccess();

			funcTrace.Exit();
		}

		private void ConsoleLoggedOut_OnShutdown(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			transitionResult.SetSuccess();

			funcTrace.Exit();
		}

		private void ConsoleLoggedOut_OnCtrlAltDel(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			transitionResult.SetSuccess();

			funcTrace.Exit();
		}

		private void ConsoleLoggedOut_OnServiceStop(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			transitionResult.SetSuccess();

			funcTrace.Exit();
		}

		#endregion

		#region ConsoleLoggedOn

		private void ConsoleLoggedOn_OnPreLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			// Passes the user token to the print manager while the user is still logged on.
			Singleton<PrintManager>.Instance.NotifyUserLogoff(SessionId, UserTokenHandle);

			transitionResult.SetSuccess();

			funcTrace.Exit();
		}

		/// <summary>
		/// Flags pre-logoff and notifies the broker. When delayed logoff notification is off, the
		/// logoff notice and the full teardown also happen here; when it is on, neither is done
		/// here. Channel rights for the SID are removed in both cases.
		/// </summary>
		private void ConsoleLoggedOn_OnLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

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

			// UserSid is still read here after the teardown above, so these removals use the
			// logged-off user's SID.
			RemoveUserAccessRightsFromCommunicationChannelUserAgent(UserSid);
			RemoveUserAccessRightsFromCommunicationChannelFusChoiceDialog(UserSid);
			RemoveUserAccessRightsFromCommunicationChannelIcaIface(UserSid);

			transitionResult.SetSuccess();

			funcTrace.Exit();
		}

		private void ConsoleLoggedOn_OnLock(FsmEvent evt,
		                                    FsmTransitionResult transitionResult)
		{
			var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			SetSessionInLockedStateEvent();

			transitionResult.SetSuccess();

			funcTrace.Exit();
		}

		/// <summary>
		/// Locks the workstation, then runs the generic remote console connect. If the follow-up
		/// post-connect throws, the session is still recorded as an active remote session, the
		/// broker gets a reconnect, and the remote console is disconnected. An outer failure
		/// restores an active console session.
		/// </summary>
		private void ConsoleLoggedOn_OnRemoteConsoleConnect(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			try
			{
				// The lock is requested before the remote console connect is handled.
				RequestLockWorkstation(true);

				Generic_OnRemoteConsoleConnect(evt, transitionResult);

				if (transitionResult.IsSuccess)
				{
					try
					{
						Generic_PostRemoteConsoleConnect(Username, Domain, true, false);
					}
					catch (Exception exception)
					{
						funcTrace.Except(exception);

						// Sets the session key, protocol, state, user and console info before
						// NotifyReconnect, so the broker is told about a fully described remote
						// session.
						SessionParametersSetSessionKey();

						SessionParametersSetProtocol(Protocol.Remote);

						SessionParametersSetSessionState(Session_State.Active);

						SessionParametersSetUserInfo();

						SessionParametersSetRemoteConsoleInfo();

						Singleton<BrokerAgentFacade>.Instance.NotifyReconnect(SessionKey, SessionId);

						TriggerRemoteConsoleDisconnect();

						// The transition is marked success even though the remote console
						// disconnect was just started.
						transitionResult.SetSuccess();
					}
				}
			}
			catch (Exception exception)
			{
				funcTrace.Except(exception);

				// Downgrades the result to failure only if it is currently marked success.
				if (transitionResult.IsSuccess)
				{
					transitionResult.SetFailure();
				}

				SessionParametersSetProtocol(Protocol.Console);

				SessionParametersSetSessionState(Session_State.Active);
			}

			funcTrace.Exit();
		}

		/// <summary>
		/// Marks the session disconnected with an unknown protocol and notifies the broker. Unlike
		/// the logged-out disconnect, SessionKey and the state machine are kept here, and the key
		/// is passed to the broker.
		/// </summary>
		private void ConsoleLoggedOn_OnConsoleDisconnect(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			SessionParametersDestroyConsoleInfo();
			SessionParametersSetProtocol(Protocol.Unknown);
			SessionParametersSetSessionState(Session_State.Disconnected);

			Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(SessionKey, SessionId);

			transitionResult.SetSuccess();

			funcTrace.Exit();
		}

		/// <summary>
		/// Power, shutdown and Ctrl+Alt+Del events while logged on are accepted with no side
		/// effects.
		/// </summary>
		private void ConsoleLoggedOn_OnPowerSuspend(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			transitionResult.SetSuccess();

			funcTrace.Exit();
		}

		private void ConsoleLoggedOn_OnPowerResume(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			transitionResult.SetSuccess();

			funcTrace.Exit();
		}

		private void ConsoleLoggedOn_OnShutdown(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			transitionResult.SetSuccess();

			funcTrace.Exit();
		}

		private void ConsoleLoggedOn_OnCtrlAltDel(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

			transitionResult.SetSuccess();

			funcTrace.Exit();
		}

		#endregion

		#endregion
	}
}
