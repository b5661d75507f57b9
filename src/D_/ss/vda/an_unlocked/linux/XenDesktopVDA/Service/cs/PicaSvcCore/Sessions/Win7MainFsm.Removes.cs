using System;
using System.Reflection;

using Obrotro.Ica;
using Obrotro.Utils.Diagnostics;
using Obrotro.Portica.Base;
using Obrotro.Portica.Interop;
using Obrotro.Policies.Ica.CdmSettings;
using Obrotro.Policies.Ica.IOSettings;

namespace Obrotro.Portica
{
    // =================================================================
    //
    // This file of the Win7MainFsm class defines all of the FSM actions, transitions, 
    // and transition functions for the remote session disconnected states.
    //
    // =================================================================
    partial class Win7MainFsm
    {
        // ===============================================================
        //
        // RemoteSessionDisconnected state, Logoff event:
        // 		i.		Notify broker agent (pre-logoff and logoff)
        // 		ii.		Update session parameters
		//      iii.    Logout the user from the registered Printer manager instance (if any)
        // 		iv.		Remove the user SID from the communication channel
        // 		v.		Destroy this state machine
        //
        private void RemoteSessionDisconnected_OnLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            #region Update session parameters
            SessionParametersSetSessionInPreLogoff(true);
            #endregion
            #region Notify broker agent
            Singleton<BrokerAgentFacade>.Instance.NotifyPreLogoff(SessionKey, SessionId);
            Singleton<BrokerAgentFacade>.Instance.NotifyLogoff(SessionKey, SessionId);
            #endregion
			#region Logout the user from the registered Printer manager Instance (if any)
            Singleton<PrintManager>.Instance.NotifyRemoteSessionLogoff(UserSid);
			#endregion
            #region Update session parameters
            SessionParametersDestroyAllExceptSessionKey();
            SessionParametersDestroySessionKey();
            #endregion
            #region Destroy the Fsm
            Singleton<SessionManager>.Instance.DestroyWinFsm(SessionId);
            #endregion
            #region Remove Access Rights
            RemoveUserAccessRightsFromCommunicationChannelUserAgent(UserSid);
            RemoveUserAccessRightsFromCommunicationChannelFusChoiceDialog(UserSid);
            RemoveUserAccessRightsFromCommunicationChannelIcaIface(UserSid);
            #endregion
            // ok
            transitionResult.SetSuccess();

            ft.Exit();
        }

        // ===============================================================
        //
        // RemoteSessionDisconnected state, Remote Connect event:
        //
        private void RemoteSessionDisconnected_OnRemoteConnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                Generic_PostRemoteSessionConnect(Username, Domain, true);
            }
            catch (Exception e)
            {
                ft.Except(e);
                TriggerRemoteSessionDisconnect(false);
            }
            transitionResult.SetSuccess();
            ft.Exit();
        }

        // ===============================================================
        //
        // RemoteSessionDisconnected state, Console Connectevent:
        //
		private void RemoteSessionDisconnected_OnConsoleConnect(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
			WTS_CLIENTPROTOCOLTYPE clientProtocolType = Singleton<SessionManager>.Instance.RetrieveClientProtocolType(SessionId);

			// The user can RDP to the console WS and hence the ConsoleConnect event will be triggered 
			// as RDP traffic is a console traffic from a SM perspective. 
			// We might want to reject such connections. 
			if (clientProtocolType != WTS_CLIENTPROTOCOLTYPE.Rdp)
			{
				try
				{
					Generic_PostConsoleConnect(Username, Domain, false);
				}
				catch (Exception e)
				{
					ft.Except(e);
				}

				SessionParametersSetProtocol(Protocol.Console);
				SessionParametersSetSessionState(Session_State.Connect);

				// Notify broker agent
				Singleton<BrokerAgentFacade>.Instance.NotifyReconnect(SessionKey, SessionId);
				transitionResult.SetSuccess();
			}
			else
			{
				try
				{
					Generic_PostRemoteSessionConnect(Username, Domain, true);
				}
				catch (Exception e)
				{
					ft.Except(e);
					TriggerRemoteSessionDisconnect(false);
				}

				transitionResult.SetFailureGoingToErrorState();
			}

			ft.Exit();
		}

        // ===============================================================
        //
        // RemoteSessionDisconnected state, SwitchToRemoteConsole event:
        // 		1.	perform the generic switch to remote console handling
        // 		2.	post remote console connect
        //      3.  on failure: publish session parameters, notify broker agent
        //          and trigger remote console disconnect
        //
        private void RemoteSessionDisconnected_OnSwitchToRemoteConsole(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                Generic_OnSwitchToRemoteConsole(evt, transitionResult);
                if (transitionResult.IsSuccess)
                {
                    try
                    {
                        Generic_PostRemoteConsoleConnect(Username, Domain, true, true);
                    }
                    catch (Exception e)
                    {
                        ft.Except(e);
						SessionParametersSetSessionKey();

						SessionParametersSetProtocol(Protocol.Ica);
						SessionParametersSetSessionState(Session_State.Connect);
                        SessionParametersSetUserInfo();
                        SessionParametersSetRemoteConsoleInfo();

                        // Notify broker agent
                        Singleton<BrokerAgentFacade>.Instance.NotifyReconnect(SessionKey, SessionId);

                        TriggerRemoteConsoleDisconnect();
                        transitionResult.SetSuccess();
                    }
                }
            }
            catch (Exception e)
            {
                ft.Except(e);
                if (transitionResult.IsSuccess)
                    transitionResult.SetFailure();
            }
            ft.Exit();

        }

        // ===============================================================
        //
        // RemoteSessionDisconnected state, Power Suspend:
        //
        private void RemoteSessionDisconnected_OnPowerSuspend(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            transitionResult.SetSuccess();
            ft.Exit();
        }

        // ===============================================================
        //
        // RemoteSessionDisconnected state, ServerShutdown event:
        //
        private void RemoteSessionDisconnected_OnShutdown(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            transitionResult.SetSuccess();
            ft.Exit();
        }

        // ===============================================================
        //
        // RemoteSessionDisconnected state, ServiceStop event:
        //
        private void RemoteSessionDisconnected_OnServiceStop(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            transitionResult.SetSuccess();
            ft.Exit();

        }

        // ===============================================================
        //
        // RemoteSessionDisconnected state, LogoffUserCmd event:
        // maybe the session is not established, so directly log off the user
        // 
        //
        private void RemoteSessionDisconnected_OnLogoffUserCmd(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            Generic_OnLogoffUserCmd(evt, transitionResult);
            ft.Exit();
        }

        // ===============================================================
        //
        // Win7MainFsm Methods - RemoteSessionLoggingOff state:
        //
        // The user session transitions into this state 
        // when a logoff event is received for an ICA session. 
        //


        // ===============================================================
        //
        // LoggingOff state, Remote Disconnect event:
        //
        private void RemoteSessionLoggingOff_OnRemoteDisconnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            #region Notify broker agent
            Singleton<BrokerAgentFacade>.Instance.NotifyLogoff(SessionKey, SessionId);
            #endregion
            #region Update session parameters
            SessionParametersDestroyAllExceptSessionKey();
            SessionParametersDestroySessionKey();
            #endregion
            #region Destroy the Fsm
            Singleton<SessionManager>.Instance.DestroyWinFsm(SessionId);
            #endregion
            transitionResult.SetSuccess();
            ft.Exit();
        }

        // ===============================================================
        //
        // LoggingOff state, Power Suspend event:
        //
        private void RemoteSessionLoggingOff_OnPowerSuspend(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            transitionResult.SetSuccess();
            ft.Exit();
        }

        // ===============================================================
        //
        // LoggingOff state, ServerShutdown event:
        //
        private void RemoteSessionLoggingOff_OnShutdown(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            transitionResult.SetSuccess();
            ft.Exit();
        }

        // ===============================================================
        //
        // LoggingOff state, ServiceStop event:
        //
        private void RemoteSessionLoggingOff_OnServiceStop(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            transitionResult.SetSuccess();
            ft.Exit();
        }
    }
}
