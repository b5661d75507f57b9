/*
 * Builds the state machine that follows the machine's console, remote-console and remote-session
 * logon states, then hands it to the WinBaseFsm base. It creates one FsmState per StateIds value
 * (twenty-one in all) and registers, state by state, which event runs which handler and which
 * state or states that event may lead to. Only after every transition is registered are the states
 * added to the base through AddState, a shared any-state entry handler installed and Initial named
 * as the start state. Three static flags, PorticaService.IsDelayLogoffNotificationEnabled,
 * RemotePc.IsEnabled and RemotePc.IsEnabled_SasNotification, are read once while the table is
 * built, so changing them later does not change a table that already exists.
 */
using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;
using System.Reflection;

namespace Obrotro.Portica
{
	internal partial class Win7MainFsm : WinBaseFsm
	{
		/// <summary>
		/// Fills the base class's state table in three phases: build all states, wire their
		/// transitions, then register them and set the start state. No state is given to the base
		/// until every transition has been attached, so the base only ever sees fully wired states.
		/// </summary>
		public override void InitializeStates()
		{
			// Opens a trace scope for this method, and the matching Exit call is the last
			// statement. Any new early return would have to call Exit as well to keep the trace
			// balanced.
			FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
			// Each state is built with its StateIds value and the same Generic_OnDefaultTransition
			// handler. What the constructor does with that handler is up to FsmState. All
			// twenty-one locals are created before any AddTransitionFn call because transitions
			// name their destinations by object, and a destination must already exist to be
			// passed.
			FsmState fsmState = new FsmState(StateIds.Initial, new StateTransitionHandler(this.Generic_OnDefaultTransition));
			// fsmState2 is the Final state. It is given no AddTransitionFn entry of its own, so no
			// event registered in this method leads out of it. Every ServiceStop entry ends here,
			// as do many logoff and disconnect paths.
			FsmState fsmState2 = new FsmState(StateIds.Final, new StateTransitionHandler(this.Generic_OnDefaultTransition));
			// fsmState3 (ConsoleLoggedOut) is also where PowerSuspend, Shutdown and CtrlAltDel
			// lead from the logged-out remote-console states fsmState9 and fsmState13, and where
			// PowerSuspend leads from fsmState17.
			FsmState fsmState3 = new FsmState(StateIds.ConsoleLoggedOut, new StateTransitionHandler(this.Generic_OnDefaultTransition));
			FsmState fsmState4 = new FsmState(StateIds.ConsoleLoggedOn, new StateTransitionHandler(this.Generic_OnDefaultTransition));
			// fsmState5 (ConsoleLocked) is the PowerSuspend destination for fsmState6, 10, 11, 12,
			// 14, 15, 18, 19 and 20. It is also the CtrlAltDel destination for fsmState11, 12 and
			// 15, so many remote paths fall back to a locked console.
			FsmState fsmState5 = new FsmState(StateIds.ConsoleLocked, new StateTransitionHandler(this.Generic_OnDefaultTransition));
			// fsmState6 (ConsoleLockPending) is entered from fsmState10 on CtrlAltDel, or on
			// RemoteConsoleDisconnect when RemotePc.IsEnabled is set. It is also entered from
			// fsmState14 on CtrlAltDel, and from fsmState10 on RemotePCTakeoverControl when SAS
			// notification is enabled. No console-side state leads into it.
			FsmState fsmState6 = new FsmState(StateIds.ConsoleLockPending, new StateTransitionHandler(this.Generic_OnDefaultTransition));
			// fsmState7 (ConsoleDisconnected) is the ConsoleDisconnect destination for fsmState4,
			// 5, 6, 9, 11, 14 and 15. It is also where SwitchToRemoteSession and
			// SwitchToRemoteSessionFusAccept lead from the remote-console states.
			FsmState fsmState7 = new FsmState(StateIds.ConsoleDisconnected, new StateTransitionHandler(this.Generic_OnDefaultTransition));
			// fsmState8 (ConsoleLoggingOff) is the Logoff destination for fsmState4, 5 and 6 only
			// when IsDelayLogoffNotificationEnabled is set. With the flag off, nothing leads here.
			FsmState fsmState8 = new FsmState(StateIds.ConsoleLoggingOff, new StateTransitionHandler(this.Generic_OnDefaultTransition));
			// fsmState9 through fsmState16 are the remote-console states. fsmState9, fsmState13
			// and fsmState15 are the only states in the table that get their own EntryHandler and
			// LeaveHandler.
			FsmState fsmState9 = new FsmState(StateIds.RemoteConsoleLoggedOut, new StateTransitionHandler(this.Generic_OnDefaultTransition));
			FsmState fsmState10 = new FsmState(StateIds.RemoteConsoleLoggedOn, new StateTransitionHandler(this.Generic_OnDefaultTransition));
			FsmState fsmState11 = new FsmState(StateIds.RemoteConsoleLocked, new StateTransitionHandler(this.Generic_OnDefaultTransition));
			FsmState fsmState12 = new FsmState(StateIds.RemoteConsoleReconnectLocked, new StateTransitionHandler(this.Generic_OnDefaultTransition));
			FsmState fsmState13 = new FsmState(StateIds.RemoteConsoleDisconnectedLoggedOut, new StateTransitionHandler(this.Generic_OnDefaultTransition));
			FsmState fsmState14 = new FsmState(StateIds.RemoteConsoleDisconnectedLockPending, new StateTransitionHandler(this.Generic_OnDefaultTransition));
			FsmState fsmState15 = new FsmState(StateIds.RemoteConsoleDisconnectedLocked, new StateTransitionHandler(this.Generic_OnDefaultTransition));
			// fsmState16 (RemoteConsoleLoggingOff) is reached only by Logoff from fsmState10, 11,
			// 12, 14 and 15, and only when delayed logoff notification is enabled.
			FsmState fsmState16 = new FsmState(StateIds.RemoteConsoleLoggingOff, new StateTransitionHandler(this.Generic_OnDefaultTransition));
			// fsmState17 (RemoteSessionLoggedOut) is entered from Initial on ConsoleConnect,
			// RemoteConnect, either authenticator registration or a brokered ticket, and from
			// ConsoleLoggedOut on RemoteConnect.
			FsmState fsmState17 = new FsmState(StateIds.RemoteSessionLoggedOut, new StateTransitionHandler(this.Generic_OnDefaultTransition));
			FsmState fsmState18 = new FsmState(StateIds.RemoteSessionLoggedOn, new StateTransitionHandler(this.Generic_OnDefaultTransition));
			FsmState fsmState19 = new FsmState(StateIds.RemoteSessionLocked, new StateTransitionHandler(this.Generic_OnDefaultTransition));
			FsmState fsmState20 = new FsmState(StateIds.RemoteSessionDisconnected, new StateTransitionHandler(this.Generic_OnDefaultTransition));
			// fsmState21 (RemoteSessionLoggingOff) is reached only by Logoff from fsmState18 and
			// fsmState19, and only when delayed logoff notification is enabled.
			FsmState fsmState21 = new FsmState(StateIds.RemoteSessionLoggingOff, new StateTransitionHandler(this.Generic_OnDefaultTransition));
			// ConsoleConnect from Initial lists two destinations, ConsoleLoggedOut and
			// RemoteSessionLoggedOut. This table does not choose between them; the choice is made
			// when the event is dispatched. The same holds for every entry below that lists more
			// than one state.
			fsmState.AddTransitionFn(EventIds.ConsoleConnect, new StateTransitionHandler(this.Initial_OnConsoleConnect), fsmState3, fsmState17);
			fsmState.AddTransitionFn(EventIds.RemoteConnect, new StateTransitionHandler(this.Initial_OnRemoteConnect), fsmState17);
			// A console disconnect before any logon state has been reached leads straight to
			// Final.
			fsmState.AddTransitionFn(EventIds.ConsoleDisconnect, new StateTransitionHandler(this.Initial_OnConsoleDisconnect), fsmState2);
			// fsmState itself is among the destinations, so staying in Initial is one permitted
			// outcome of an authenticator registration. Moving to either logged-out state is
			// another. The smart-card variant on the next line has the same three destinations.
			fsmState.AddTransitionFn(EventIds.AuthenticatorRegistered, new StateTransitionHandler(this.Initial_OnAuthenticatorRegistered), fsmState, fsmState3, fsmState17);
			fsmState.AddTransitionFn(EventIds.SCardAuthenticatorRegistered, new StateTransitionHandler(this.Initial_OnSCardAuthenticatorRegistered), fsmState, fsmState3, fsmState17);
			// A brokered remote session ticket in Initial can only lead to RemoteSessionLoggedOut.
			// In that state the same event is a self-transition.
			fsmState.AddTransitionFn(EventIds.BrokeredRemoteSessionTicket, new StateTransitionHandler(this.Initial_OnBrokeredRemoteSessionTicket), fsmState17);
			// PowerSuspend, PowerResume, Shutdown and CtrlAltDel all point back to Initial, so
			// their handlers run without a change of state.
			fsmState.AddTransitionFn(EventIds.PowerSuspend, new StateTransitionHandler(this.Initial_OnPowerSuspend), fsmState);
			fsmState.AddTransitionFn(EventIds.PowerResume, new StateTransitionHandler(this.Initial_OnPowerResume), fsmState);
			fsmState.AddTransitionFn(EventIds.Shutdown, new StateTransitionHandler(this.Initial_OnShutdown), fsmState);
			fsmState.AddTransitionFn(EventIds.CtrlAltDel, new StateTransitionHandler(this.Initial_OnCtrlAltDel), fsmState);
			// ServiceStop leads to Final from each of the twenty states other than Final, which
			// keeps a stopping service able to reach Final from anywhere in the table.
			fsmState.AddTransitionFn(EventIds.ServiceStop, new StateTransitionHandler(this.Initial_OnServiceStop), fsmState2);
			// PreLogon is a self-transition here and in fsmState9, 13 and 17. Logon is the event
			// that leaves those states, except in fsmState13, where Logon also stays put.
			fsmState3.AddTransitionFn(EventIds.PreLogon, new StateTransitionHandler(this.ConsoleLoggedOut_OnPreLogon), fsmState3);
			fsmState3.AddTransitionFn(EventIds.Logon, new StateTransitionHandler(this.ConsoleLoggedOut_OnLogon), fsmState4);
			fsmState3.AddTransitionFn(EventIds.ConsoleDisconnect, new StateTransitionHandler(this.ConsoleLoggedOut_OnConsoleDisconnect), fsmState2);
			// From the logged-out console, a remote-console connect moves to
			// RemoteConsoleLoggedOut, while a plain remote connect moves to
			// RemoteSessionLoggedOut.
			fsmState3.AddTransitionFn(EventIds.RemoteConsoleConnect, new StateTransitionHandler(this.ConsoleLoggedOut_OnRemoteConsoleConnect), fsmState9);
			fsmState3.AddTransitionFn(EventIds.RemoteConnect, new StateTransitionHandler(this.ConsoleLoggedOut_OnRemoteConnect), fsmState17);
			fsmState3.AddTransitionFn(EventIds.PowerSuspend, new StateTransitionHandler(this.ConsoleLoggedOut_OnPowerSuspend), fsmState3);
			fsmState3.AddTransitionFn(EventIds.PowerResume, new StateTransitionHandler(this.ConsoleLoggedOut_OnPowerResume), fsmState3);
			fsmState3.AddTransitionFn(EventIds.Shutdown, new StateTransitionHandler(this.ConsoleLoggedOut_OnShutdown), fsmState3);
			fsmState3.AddTransitionFn(EventIds.CtrlAltDel, new StateTransitionHandler(this.ConsoleLoggedOut_OnCtrlAltDel), fsmState3);
			fsmState3.AddTransitionFn(EventIds.ServiceStop, new StateTransitionHandler(this.ConsoleLoggedOut_OnServiceStop), fsmState2);
			// PreLogoff is a self-transition in every state that registers it, so only Logoff
			// changes state.
			fsmState4.AddTransitionFn(EventIds.PreLogoff, new StateTransitionHandler(this.ConsoleLoggedOn_OnPreLogoff), fsmState4);
			// The flag chooses where Logoff leads: with it off, straight to Final; with it on, to
			// ConsoleLoggingOff, which reaches Final on ConsoleDisconnect, PowerSuspend, Shutdown
			// or ServiceStop. The same choice is repeated for fsmState5, 6, 10, 11, 12, 14, 15, 18
			// and 19, each using its own LoggingOff state.
			if (!PorticaService.IsDelayLogoffNotificationEnabled)
			{
				fsmState4.AddTransitionFn(EventIds.Logoff, new StateTransitionHandler(this.ConsoleLoggedOn_OnLogoff), fsmState2);
			}
			else
			{
				fsmState4.AddTransitionFn(EventIds.Logoff, new StateTransitionHandler(this.ConsoleLoggedOn_OnLogoff), fsmState8);
			}
			// From a logged-on console, Lock leads to ConsoleLocked and a remote-console connect
			// leads to RemoteConsoleReconnectLocked. A console disconnect keeps the user logged on
			// in ConsoleDisconnected.
			fsmState4.AddTransitionFn(EventIds.Lock, new StateTransitionHandler(this.ConsoleLoggedOn_OnLock), fsmState5);
			fsmState4.AddTransitionFn(EventIds.RemoteConsoleConnect, new StateTransitionHandler(this.ConsoleLoggedOn_OnRemoteConsoleConnect), fsmState12);
			fsmState4.AddTransitionFn(EventIds.ConsoleDisconnect, new StateTransitionHandler(this.ConsoleLoggedOn_OnConsoleDisconnect), fsmState7);
			// Power, shutdown and CtrlAltDel events are self-transitions for a logged-on console,
			// so the user stays in ConsoleLoggedOn.
			fsmState4.AddTransitionFn(EventIds.PowerSuspend, new StateTransitionHandler(this.ConsoleLoggedOn_OnPowerSuspend), fsmState4);
			fsmState4.AddTransitionFn(EventIds.PowerResume, new StateTransitionHandler(this.ConsoleLoggedOn_OnPowerResume), fsmState4);
			fsmState4.AddTransitionFn(EventIds.Shutdown, new StateTransitionHandler(this.ConsoleLoggedOn_OnShutdown), fsmState4);
			fsmState4.AddTransitionFn(EventIds.CtrlAltDel, new StateTransitionHandler(this.ConsoleLoggedOn_OnCtrlAltDel), fsmState4);
			fsmState4.AddTransitionFn(EventIds.ServiceStop, new StateTransitionHandler(this.ConsoleLoggedOn_OnServiceStop), fsmState2);
			// LogoffUserCmd, like DisconnectUserCmd, is a self-transition in every state that
			// registers it. The command itself never changes the state in this table.
			fsmState4.AddTransitionFn(EventIds.LogoffUserCmd, new StateTransitionHandler(this.ConsoleLoggedOn_OnLogoffUserCmd), fsmState4);
			// ConsoleLocked mirrors ConsoleLoggedOn, except that Unlock replaces Lock and leads
			// back to ConsoleLoggedOn.
			fsmState5.AddTransitionFn(EventIds.PreLogoff, new StateTransitionHandler(this.ConsoleLocked_OnPreLogoff), fsmState5);
			if (!PorticaService.IsDelayLogoffNotificationEnabled)
			{
				fsmState5.AddTransitionFn(EventIds.Logoff, new StateTransitionHandler(this.ConsoleLocked_OnLogoff), fsmState2);
			}
			else
			{
				fsmState5.AddTransitionFn(EventIds.Logoff, new StateTransitionHandler(this.ConsoleLocked_OnLogoff), fsmState8);
			}
			fsmState5.AddTransitionFn(EventIds.Unlock, new StateTransitionHandler(this.ConsoleLocked_OnUnlock), fsmState4);
			// A remote-console connect while locked leads to the same RemoteConsoleReconnectLocked
			// state as it does from a logged-on console.
			fsmState5.AddTransitionFn(EventIds.RemoteConsoleConnect, new StateTransitionHandler(this.ConsoleLocked_OnRemoteConsoleConnect), fsmState12);
			fsmState5.AddTransitionFn(EventIds.ConsoleDisconnect, new StateTransitionHandler(this.ConsoleLocked_OnConsoleDisconnect), fsmState7);
			fsmState5.AddTransitionFn(EventIds.PowerSuspend, new StateTransitionHandler(this.ConsoleLocked_OnPowerSuspend), fsmState5);
			fsmState5.AddTransitionFn(EventIds.PowerResume, new StateTransitionHandler(this.ConsoleLocked_OnPowerResume), fsmState5);
			fsmState5.AddTransitionFn(EventIds.Shutdown, new StateTransitionHandler(this.ConsoleLocked_OnShutdown), fsmState5);
			fsmState5.AddTransitionFn(EventIds.CtrlAltDel, new StateTransitionHandler(this.ConsoleLocked_OnCtrlAltDel), fsmState5);
			fsmState5.AddTransitionFn(EventIds.ServiceStop, new StateTransitionHandler(this.ConsoleLocked_OnServiceStop), fsmState2);
			fsmState5.AddTransitionFn(EventIds.LogoffUserCmd, new StateTransitionHandler(this.ConsoleLocked_OnLogoffUserCmd), fsmState5);
			// ConsoleLockPending registers no Unlock and no RemoteConsoleConnect. Lock is its only
			// event that leads to a logged-on state, and it moves to ConsoleLocked.
			fsmState6.AddTransitionFn(EventIds.PreLogoff, new StateTransitionHandler(this.ConsoleLockPending_OnPreLogoff), fsmState6);
			if (!PorticaService.IsDelayLogoffNotificationEnabled)
			{
				fsmState6.AddTransitionFn(EventIds.Logoff, new StateTransitionHandler(this.ConsoleLockPending_OnLogoff), fsmState2);
			}
			else
			{
				fsmState6.AddTransitionFn(EventIds.Logoff, new StateTransitionHandler(this.ConsoleLockPending_OnLogoff), fsmState8);
			}
			fsmState6.AddTransitionFn(EventIds.Lock, new StateTransitionHandler(this.ConsoleLockPending_OnLock), fsmState5);
			fsmState6.AddTransitionFn(EventIds.ConsoleDisconnect, new StateTransitionHandler(this.ConsoleLockPending_OnConsoleDisconnect), fsmState7);
			// Both PowerSuspend and PowerResume move to ConsoleLocked. PowerResume is registered
			// only for Initial and fsmState3 to fsmState7, and this is the one place where it is
			// not a self-transition.
			fsmState6.AddTransitionFn(EventIds.PowerSuspend, new StateTransitionHandler(this.ConsoleLockPending_OnPowerSuspend), fsmState5);
			fsmState6.AddTransitionFn(EventIds.PowerResume, new StateTransitionHandler(this.ConsoleLockPending_OnPowerResume), fsmState5);
			// Shutdown and CtrlAltDel keep the lock pending rather than completing it.
			fsmState6.AddTransitionFn(EventIds.Shutdown, new StateTransitionHandler(this.ConsoleLockPending_OnShutdown), fsmState6);
			fsmState6.AddTransitionFn(EventIds.CtrlAltDel, new StateTransitionHandler(this.ConsoleLockPending_OnCtrlAltDel), fsmState6);
			fsmState6.AddTransitionFn(EventIds.ServiceStop, new StateTransitionHandler(this.ConsoleLockPending_OnServiceStop), fsmState2);
			// Reconnects from ConsoleDisconnected keep the user logged on. A console connect
			// returns to ConsoleLoggedOn, a remote connect goes to RemoteSessionLoggedOn (not
			// LoggedOut), and a switch goes to RemoteConsoleLoggedOn.
			fsmState7.AddTransitionFn(EventIds.ConsoleConnect, new StateTransitionHandler(this.ConsoleDisconnected_OnConsoleConnect), fsmState4);
			fsmState7.AddTransitionFn(EventIds.RemoteConnect, new StateTransitionHandler(this.ConsoleDisconnected_OnRemoteConnect), fsmState18);
			fsmState7.AddTransitionFn(EventIds.SwitchToRemoteConsole, new StateTransitionHandler(this.ConsoleDisconnected_OnSwitchToRemoteConsole), fsmState10);
			// PowerSuspend here leads to Final, while PowerResume on the next line stays in
			// ConsoleDisconnected.
			fsmState7.AddTransitionFn(EventIds.PowerSuspend, new StateTransitionHandler(this.ConsoleDisconnected_OnPowerSuspend), fsmState2);
			fsmState7.AddTransitionFn(EventIds.PowerResume, new StateTransitionHandler(this.ConsoleDisconnected_OnPowerResume), fsmState7);
			fsmState7.AddTransitionFn(EventIds.Shutdown, new StateTransitionHandler(this.ConsoleDisconnected_OnShutdown), fsmState7);
			fsmState7.AddTransitionFn(EventIds.CtrlAltDel, new StateTransitionHandler(this.ConsoleDisconnected_OnCtrlAltDel), fsmState7);
			fsmState7.AddTransitionFn(EventIds.ServiceStop, new StateTransitionHandler(this.ConsoleDisconnected_OnServiceStop), fsmState2);
			// Logoff from ConsoleDisconnected always leads to Final, with no check of the
			// delayed-logoff flag.
			fsmState7.AddTransitionFn(EventIds.Logoff, new StateTransitionHandler(this.ConsoleDisconnected_OnLogoff), fsmState2);
			fsmState7.AddTransitionFn(EventIds.PreLogoff, new StateTransitionHandler(this.ConsoleDisconnected_OnPreLogoff), fsmState7);
			// ConsoleLoggingOff registers only four events, and each of them ends in Final. Other
			// events have no entry for this state.
			fsmState8.AddTransitionFn(EventIds.ConsoleDisconnect, new StateTransitionHandler(this.ConsoleLoggingOff_OnConsoleDisconnect), fsmState2);
			fsmState8.AddTransitionFn(EventIds.PowerSuspend, new StateTransitionHandler(this.ConsoleLoggingOff_OnPowerSuspend), fsmState2);
			fsmState8.AddTransitionFn(EventIds.Shutdown, new StateTransitionHandler(this.ConsoleLoggingOff_OnShutdown), fsmState2);
			fsmState8.AddTransitionFn(EventIds.ServiceStop, new StateTransitionHandler(this.ConsoleLoggingOff_OnServiceStop), fsmState2);
			// These handlers run when fsmState9 is entered or left. fsmState13 and fsmState15 get
			// their own pair below.
			fsmState9.EntryHandler = new StateEntryHandler(this.RemoteConsoleLoggedOut_EntryHandler);
			fsmState9.LeaveHandler = new StateLeaveHandler(this.RemoteConsoleLoggedOut_LeaveHandler);
			fsmState9.AddTransitionFn(EventIds.PreLogon, new StateTransitionHandler(this.RemoteConsoleLoggedOut_OnPreLogon), fsmState9);
			fsmState9.AddTransitionFn(EventIds.Logon, new StateTransitionHandler(this.RemoteConsoleLoggedOut_OnLogon), fsmState10);
			fsmState9.AddTransitionFn(EventIds.Logoff, new StateTransitionHandler(this.RemoteConsoleLoggedOut_OnLogoff), fsmState2);
			// A remote-console disconnect before logon moves to
			// RemoteConsoleDisconnectedLoggedOut, while a console disconnect moves to
			// ConsoleDisconnected.
			fsmState9.AddTransitionFn(EventIds.RemoteConsoleDisconnect, new StateTransitionHandler(this.RemoteConsoleLoggedOut_OnRemoteConsoleDisconnect), fsmState13);
			fsmState9.AddTransitionFn(EventIds.ConsoleDisconnect, new StateTransitionHandler(this.RemoteConsoleLoggedOut_OnConsoleDisconnect), fsmState7);
			// Authenticator and user-agent registrations are self-transitions in
			// RemoteConsoleLoggedOut.
			fsmState9.AddTransitionFn(EventIds.AuthenticatorRegistered, new StateTransitionHandler(this.RemoteConsoleLoggedOut_OnAuthenticatorRegistered), fsmState9);
			fsmState9.AddTransitionFn(EventIds.SCardAuthenticatorRegistered, new StateTransitionHandler(this.RemoteConsoleLoggedOut_OnSCardAuthenticatorRegistered), fsmState9);
			// SwitchToRemoteSession and its FusAccept variant leave for ConsoleDisconnected, while
			// the FusNotice variant stays put. This split holds in each remote-console state
			// except RemoteConsoleLocked.
			fsmState9.AddTransitionFn(EventIds.SwitchToRemoteSession, new StateTransitionHandler(this.RemoteConsoleLoggedOut_OnSwitchToRemoteSession), fsmState7);
			fsmState9.AddTransitionFn(EventIds.SwitchToRemoteSessionFusNotice, new StateTransitionHandler(this.RemoteConsoleLoggedOut_OnSwitchToRemoteSessionFusNotice), fsmState9);
			fsmState9.AddTransitionFn(EventIds.SwitchToRemoteSessionFusAccept, new StateTransitionHandler(this.RemoteConsoleLoggedOut_OnSwitchToRemoteSessionFusAccept), fsmState7);
			// Both FusNotice and FusAccept for switching to the remote console are
			// self-transitions in this state.
			fsmState9.AddTransitionFn(EventIds.SwitchToRemoteConsoleFusNotice, new StateTransitionHandler(this.RemoteConsoleLoggedOut_OnSwitchToRemoteConsoleFusNotice), fsmState9);
			fsmState9.AddTransitionFn(EventIds.SwitchToRemoteConsoleFusAccept, new StateTransitionHandler(this.RemoteConsoleLoggedOut_OnSwitchToRemoteConsoleFusAccept), fsmState9);
			fsmState9.AddTransitionFn(EventIds.UserAgentRegistered, new StateTransitionHandler(this.RemoteConsoleLoggedOut_OnUserAgentRegistered), fsmState9);
			// PowerSuspend, Shutdown and CtrlAltDel drop a logged-out remote console back to the
			// local ConsoleLoggedOut state.
			fsmState9.AddTransitionFn(EventIds.PowerSuspend, new StateTransitionHandler(this.RemoteConsoleLoggedOut_OnPowerSuspend), fsmState3);
			fsmState9.AddTransitionFn(EventIds.Shutdown, new StateTransitionHandler(this.RemoteConsoleLoggedOut_OnShutdown), fsmState3);
			fsmState9.AddTransitionFn(EventIds.CtrlAltDel, new StateTransitionHandler(this.RemoteConsoleLoggedOut_OnCtrlAltDel), fsmState3);
			fsmState9.AddTransitionFn(EventIds.ServiceStop, new StateTransitionHandler(this.RemoteConsoleLoggedOut_OnServiceStop), fsmState2);
			// AutoLogonTimeoutCmd lists two destinations: RemoteConsoleDisconnectedLoggedOut, or
			// RemoteConsoleLoggedOn as if a logon had happened.
			fsmState9.AddTransitionFn(EventIds.AutoLogonTimeoutCmd, new StateTransitionHandler(this.RemoteConsoleLoggedOut_OnAutoLogonTimeoutCmd), fsmState13, fsmState10);
			// RemotePCTakeoverControl is registered only when SAS notification is enabled. When it
			// is, fsmState9, 10, 11 and 12 each allow either staying put or moving to a console
			// state (fsmState3, 6, 5 and 5 in that order).
			if (RemotePc.IsEnabled_SasNotification)
			{
				fsmState9.AddTransitionFn(EventIds.RemotePCTakeoverControl, new StateTransitionHandler(this.RemoteConsoleLoggedOut_OnRemotePCTakeoverControl), fsmState3, fsmState9);
			}
			// RemoteConsoleLoggedOn is entered by Logon from fsmState9, by Unlock from fsmState11
			// and fsmState12, by a switch to the remote console, or by an auto-logon timeout.
			fsmState10.AddTransitionFn(EventIds.PreLogoff, new StateTransitionHandler(this.RemoteConsoleLoggedOn_OnPreLogoff), fsmState10);
			if (!PorticaService.IsDelayLogoffNotificationEnabled)
			{
				fsmState10.AddTransitionFn(EventIds.Logoff, new StateTransitionHandler(this.RemoteConsoleLoggedOn_OnLogoff), fsmState2);
			}
			else
			{
				fsmState10.AddTransitionFn(EventIds.Logoff, new StateTransitionHandler(this.RemoteConsoleLoggedOn_OnLogoff), fsmState16);
			}
			fsmState10.AddTransitionFn(EventIds.Lock, new StateTransitionHandler(this.RemoteConsoleLoggedOn_OnLock), fsmState11);
			// RemotePc.IsEnabled chooses where a remote-console disconnect leads. With it on, the
			// machine moves to the console-side ConsoleLockPending; with it off, to
			// RemoteConsoleDisconnectedLockPending. fsmState11 and fsmState12 make the same
			// choice, between ConsoleLocked and RemoteConsoleDisconnectedLocked.
			if (RemotePc.IsEnabled)
			{
				fsmState10.AddTransitionFn(EventIds.RemoteConsoleDisconnect, new StateTransitionHandler(this.RemoteConsoleLoggedOn_OnRemoteConsoleDisconnect), fsmState6);
			}
			else
			{
				fsmState10.AddTransitionFn(EventIds.RemoteConsoleDisconnect, new StateTransitionHandler(this.RemoteConsoleLoggedOn_OnRemoteConsoleDisconnect), fsmState14);
			}
			fsmState10.AddTransitionFn(EventIds.SwitchToRemoteSession, new StateTransitionHandler(this.RemoteConsoleLoggedOn_OnSwitchToRemoteSession), fsmState7);
			fsmState10.AddTransitionFn(EventIds.SwitchToRemoteSessionFusNotice, new StateTransitionHandler(this.RemoteConsoleLoggedOn_OnSwitchToRemoteSessionFusNotice), fsmState10);
			fsmState10.AddTransitionFn(EventIds.SwitchToRemoteSessionFusAccept, new StateTransitionHandler(this.RemoteConsoleLoggedOn_OnSwitchToRemoteSessionFusAccept), fsmState7);
			// A plain remote disconnect or a console connect does not change
			// RemoteConsoleLoggedOn.
			fsmState10.AddTransitionFn(EventIds.RemoteDisconnect, new StateTransitionHandler(this.RemoteConsoleLoggedOn_OnRemoteDisconnect), fsmState10);
			fsmState10.AddTransitionFn(EventIds.ConsoleConnect, new StateTransitionHandler(this.RemoteConsoleLoggedOn_OnConsoleConnect), fsmState10);
			fsmState10.AddTransitionFn(EventIds.UserAgentRegistered, new StateTransitionHandler(this.RemoteConsoleLoggedOn_OnUserAgentRegistered), fsmState10);
			// PowerSuspend goes straight to ConsoleLocked, whereas CtrlAltDel only reaches
			// ConsoleLockPending.
			fsmState10.AddTransitionFn(EventIds.PowerSuspend, new StateTransitionHandler(this.RemoteConsoleLoggedOn_OnPowerSuspend), fsmState5);
			fsmState10.AddTransitionFn(EventIds.Shutdown, new StateTransitionHandler(this.RemoteConsoleLoggedOn_OnShutdown), fsmState10);
			fsmState10.AddTransitionFn(EventIds.CtrlAltDel, new StateTransitionHandler(this.RemoteConsoleLoggedOn_OnCtrlAltDel), fsmState6);
			fsmState10.AddTransitionFn(EventIds.ServiceStop, new StateTransitionHandler(this.RemoteConsoleLoggedOn_OnServiceStop), fsmState2);
			fsmState10.AddTransitionFn(EventIds.LogoffUserCmd, new StateTransitionHandler(this.RemoteConsoleLoggedOn_OnLogoffUserCmd), fsmState10);
			fsmState10.AddTransitionFn(EventIds.DisconnectUserCmd, new StateTransitionHandler(this.RemoteConsoleLoggedOn_OnDisconnectUserCmd), fsmState10);
			if (RemotePc.IsEnabled_SasNotification)
			{
				fsmState10.AddTransitionFn(EventIds.RemotePCTakeoverControl, new StateTransitionHandler(this.RemoteConsoleLoggedOn_OnRemotePCTakeoverControl), fsmState6, fsmState10);
			}
			// RemoteConsoleLocked is entered by Lock from RemoteConsoleLoggedOn. Unlock returns it
			// there.
			fsmState11.AddTransitionFn(EventIds.PreLogoff, new StateTransitionHandler(this.RemoteConsoleLocked_OnPreLogoff), fsmState11);
			if (!PorticaService.IsDelayLogoffNotificationEnabled)
			{
				fsmState11.AddTransitionFn(EventIds.Logoff, new StateTransitionHandler(this.RemoteConsoleLocked_OnLogoff), fsmState2);
			}
			else
			{
				fsmState11.AddTransitionFn(EventIds.Logoff, new StateTransitionHandler(this.RemoteConsoleLocked_OnLogoff), fsmState16);
			}
			fsmState11.AddTransitionFn(EventIds.Unlock, new StateTransitionHandler(this.RemoteConsoleLocked_OnUnlock), fsmState10);
			if (RemotePc.IsEnabled)
			{
				fsmState11.AddTransitionFn(EventIds.RemoteConsoleDisconnect, new StateTransitionHandler(this.RemoteConsoleLocked_OnRemoteConsoleDisconnect), fsmState5);
			}
			else
			{
				fsmState11.AddTransitionFn(EventIds.RemoteConsoleDisconnect, new StateTransitionHandler(this.RemoteConsoleLocked_OnRemoteConsoleDisconnect), fsmState15);
			}
			fsmState11.AddTransitionFn(EventIds.SwitchToRemoteSession, new StateTransitionHandler(this.RemoteConsoleLocked_OnSwitchToRemoteSession), fsmState7);
			// In this state only, SwitchToRemoteSessionFusNotice moves to
			// RemoteConsoleDisconnectedLocked instead of being a self-transition.
			fsmState11.AddTransitionFn(EventIds.SwitchToRemoteSessionFusNotice, new StateTransitionHandler(this.RemoteConsoleLocked_OnSwitchToRemoteSessionFusNotice), fsmState15);
			fsmState11.AddTransitionFn(EventIds.SwitchToRemoteSessionFusAccept, new StateTransitionHandler(this.RemoteConsoleLocked_OnSwitchToRemoteSessionFusAccept), fsmState7);
			// A console connect keeps the remote console locked, while a console disconnect moves
			// to ConsoleDisconnected.
			fsmState11.AddTransitionFn(EventIds.ConsoleConnect, new StateTransitionHandler(this.RemoteConsoleLocked_OnConsoleConnect), fsmState11);
			fsmState11.AddTransitionFn(EventIds.ConsoleDisconnect, new StateTransitionHandler(this.RemoteConsoleLocked_OnConsoleDisconnect), fsmState7);
			fsmState11.AddTransitionFn(EventIds.PowerSuspend, new StateTransitionHandler(this.RemoteConsoleLocked_OnPowerSuspend), fsmState5);
			fsmState11.AddTransitionFn(EventIds.Shutdown, new StateTransitionHandler(this.RemoteConsoleLocked_OnShutdown), fsmState11);
			// CtrlAltDel from a locked remote console leads to ConsoleLocked, as PowerSuspend
			// does.
			fsmState11.AddTransitionFn(EventIds.CtrlAltDel, new StateTransitionHandler(this.RemoteConsoleLocked_OnCtrlAltDel), fsmState5);
			fsmState11.AddTransitionFn(EventIds.ServiceStop, new StateTransitionHandler(this.RemoteConsoleLocked_OnServiceStop), fsmState2);
			fsmState11.AddTransitionFn(EventIds.LogoffUserCmd, new StateTransitionHandler(this.RemoteConsoleLocked_OnLogoffUserCmd), fsmState11);
			fsmState11.AddTransitionFn(EventIds.DisconnectUserCmd, new StateTransitionHandler(this.RemoteConsoleLocked_OnDisconnectUserCmd), fsmState11);
			fsmState11.AddTransitionFn(EventIds.UserAgentRegistered, new StateTransitionHandler(this.RemoteConsoleLocked_OnUserAgentRegistered), fsmState11);
			if (RemotePc.IsEnabled_SasNotification)
			{
				fsmState11.AddTransitionFn(EventIds.RemotePCTakeoverControl, new StateTransitionHandler(this.RemoteConsoleLocked_OnRemotePCTakeoverControl), fsmState5, fsmState11);
			}
			// RemoteConsoleReconnectLocked is entered on RemoteConsoleConnect from
			// ConsoleLoggedOn, ConsoleLocked and RemoteConsoleDisconnectedLocked. Lock keeps it
			// here, and only Unlock moves on, to RemoteConsoleLoggedOn.
			fsmState12.AddTransitionFn(EventIds.PreLogoff, new StateTransitionHandler(this.RemoteConsoleReconnectLocked_OnPreLogoff), fsmState12);
			if (!PorticaService.IsDelayLogoffNotificationEnabled)
			{
				fsmState12.AddTransitionFn(EventIds.Logoff, new StateTransitionHandler(this.RemoteConsoleReconnectLocked_OnLogoff), fsmState2);
			}
			else
			{
				fsmState12.AddTransitionFn(EventIds.Logoff, new StateTransitionHandler(this.RemoteConsoleReconnectLocked_OnLogoff), fsmState16);
			}
			// Authenticator registrations are self-transitions here, as they are in
			// RemoteConsoleLoggedOut.
			fsmState12.AddTransitionFn(EventIds.AuthenticatorRegistered, new StateTransitionHandler(this.RemoteConsoleReconnectLocked_OnAuthenticatorRegistered), fsmState12);
			fsmState12.AddTransitionFn(EventIds.SCardAuthenticatorRegistered, new StateTransitionHandler(this.RemoteConsoleReconnectLocked_OnSCardAuthenticatorRegistered), fsmState12);
			fsmState12.AddTransitionFn(EventIds.Lock, new StateTransitionHandler(this.RemoteConsoleReconnectLocked_OnLock), fsmState12);
			fsmState12.AddTransitionFn(EventIds.Unlock, new StateTransitionHandler(this.RemoteConsoleReconnectLocked_OnUnlock), fsmState10);
			if (RemotePc.IsEnabled)
			{
				fsmState12.AddTransitionFn(EventIds.RemoteConsoleDisconnect, new StateTransitionHandler(this.RemoteConsoleReconnectLocked_OnRemoteConsoleDisconnect), fsmState5);
			}
			else
			{
				fsmState12.AddTransitionFn(EventIds.RemoteConsoleDisconnect, new StateTransitionHandler(this.RemoteConsoleReconnectLocked_OnRemoteConsoleDisconnect), fsmState15);
			}
			fsmState12.AddTransitionFn(EventIds.SwitchToRemoteSession, new StateTransitionHandler(this.RemoteConsoleReconnectLocked_OnSwitchToRemoteSession), fsmState7);
			fsmState12.AddTransitionFn(EventIds.SwitchToRemoteSessionFusNotice, new StateTransitionHandler(this.RemoteConsoleReconnectLocked_OnSwitchToRemoteSessionFusNotice), fsmState12);
			fsmState12.AddTransitionFn(EventIds.SwitchToRemoteSessionFusAccept, new StateTransitionHandler(this.RemoteConsoleReconnectLocked_OnSwitchToRemoteSessionFusAccept), fsmState7);
			fsmState12.AddTransitionFn(EventIds.PowerSuspend, new StateTransitionHandler(this.RemoteConsoleReconnectLocked_OnPowerSuspend), fsmState5);
			fsmState12.AddTransitionFn(EventIds.Shutdown, new StateTransitionHandler(this.RemoteConsoleReconnectLocked_OnShutdown), fsmState12);
			fsmState12.AddTransitionFn(EventIds.CtrlAltDel, new StateTransitionHandler(this.RemoteConsoleReconnectLocked_OnCtrlAltDel), fsmState5);
			fsmState12.AddTransitionFn(EventIds.ServiceStop, new StateTransitionHandler(this.RemoteConsoleReconnectLocked_OnServiceStop), fsmState2);
			fsmState12.AddTransitionFn(EventIds.LogoffUserCmd, new StateTransitionHandler(this.RemoteConsoleReconnectLocked_OnLogoffUserCmd), fsmState12);
			fsmState12.AddTransitionFn(EventIds.DisconnectUserCmd, new StateTransitionHandler(this.RemoteConsoleReconnectLocked_OnDisconnectUserCmd), fsmState12);
			fsmState12.AddTransitionFn(EventIds.UserAgentRegistered, new StateTransitionHandler(this.RemoteConsoleReconnectLocked_OnUserAgentRegistered), fsmState12);
			if (RemotePc.IsEnabled_SasNotification)
			{
				// The RemotePCTakeoverControl handler here is named
				// RemoteConsoleReconnectedLocked_OnRemotePCTakeoverControl. Its destinations
				// follow the RemoteConsoleLocked pattern: ConsoleLocked or staying put.
				fsmState12.AddTransitionFn(EventIds.RemotePCTakeoverControl, new StateTransitionHandler(this.RemoteConsoleReconnectedLocked_OnRemotePCTakeoverControl), fsmState5, fsmState12);
			}
			// RemoteConsoleDisconnectedLoggedOut keeps PreLogon, Logon, PreLogoff and Logoff all
			// as self-transitions, so none of the logon events moves it anywhere.
			fsmState13.EntryHandler = new StateEntryHandler(this.RemoteConsoleDisconnectedLoggedOut_EntryHandler);
			fsmState13.LeaveHandler = new StateLeaveHandler(this.RemoteConsoleDisconnectedLoggedOut_LeaveHandler);
			fsmState13.AddTransitionFn(EventIds.PreLogon, new StateTransitionHandler(this.RemoteConsoleDisconnectedLoggedOut_OnPreLogon), fsmState13);
			fsmState13.AddTransitionFn(EventIds.Logon, new StateTransitionHandler(this.RemoteConsoleDisconnectedLoggedOut_OnLogon), fsmState13);
			fsmState13.AddTransitionFn(EventIds.PreLogoff, new StateTransitionHandler(this.RemoteConsoleDisconnectedLoggedOut_OnPreLogoff), fsmState13);
			fsmState13.AddTransitionFn(EventIds.Logoff, new StateTransitionHandler(this.RemoteConsoleDisconnectedLoggedOut_OnLogoff), fsmState13);
			// Switching to a remote session from here leads to ConsoleDisconnected, and the
			// FusNotice variant stays put.
			fsmState13.AddTransitionFn(EventIds.SwitchToRemoteSession, new StateTransitionHandler(this.RemoteConsoleDisconnectedLoggedOut_OnSwitchToRemoteSession), fsmState7);
			fsmState13.AddTransitionFn(EventIds.SwitchToRemoteSessionFusNotice, new StateTransitionHandler(this.RemoteConsoleDisconnectedLoggedOut_OnSwitchToRemoteSessionFusNotice), fsmState13);
			fsmState13.AddTransitionFn(EventIds.SwitchToRemoteSessionFusAccept, new StateTransitionHandler(this.RemoteConsoleDisconnectedLoggedOut_OnSwitchToRemoteSessionFusAccept), fsmState7);
			// PowerSuspend, Shutdown and CtrlAltDel return to the local ConsoleLoggedOut, the same
			// as from RemoteConsoleLoggedOut.
			fsmState13.AddTransitionFn(EventIds.PowerSuspend, new StateTransitionHandler(this.RemoteConsoleDisconnectedLoggedOut_OnPowerSuspend), fsmState3);
			fsmState13.AddTransitionFn(EventIds.Shutdown, new StateTransitionHandler(this.RemoteConsoleDisconnectedLoggedOut_OnShutdown), fsmState3);
			fsmState13.AddTransitionFn(EventIds.CtrlAltDel, new StateTransitionHandler(this.RemoteConsoleDisconnectedLoggedOut_OnCtrlAltDel), fsmState3);
			fsmState13.AddTransitionFn(EventIds.ServiceStop, new StateTransitionHandler(this.RemoteConsoleDisconnectedLoggedOut_OnServiceStop), fsmState2);
			// Unlike RemoteConsoleLoggedOut, a console disconnect in this state ends in Final.
			fsmState13.AddTransitionFn(EventIds.ConsoleDisconnect, new StateTransitionHandler(this.RemoteConsoleDisconnectedLoggedOut_OnConsoleDisconnect), fsmState2);
			// RemoteConsoleDisconnectedLockPending is entered from RemoteConsoleLoggedOn when
			// RemotePc.IsEnabled is off, or by Unlock from RemoteConsoleDisconnectedLocked. It
			// registers no Unlock and no RemoteConsoleConnect.
			fsmState14.AddTransitionFn(EventIds.PreLogoff, new StateTransitionHandler(this.RemoteConsoleDisconnectedLockPending_OnPreLogoff), fsmState14);
			if (!PorticaService.IsDelayLogoffNotificationEnabled)
			{
				fsmState14.AddTransitionFn(EventIds.Logoff, new StateTransitionHandler(this.RemoteConsoleDisconnectedLockPending_OnLogoff), fsmState2);
			}
			else
			{
				fsmState14.AddTransitionFn(EventIds.Logoff, new StateTransitionHandler(this.RemoteConsoleDisconnectedLockPending_OnLogoff), fsmState16);
			}
			// Lock completes the pending lock by moving to RemoteConsoleDisconnectedLocked.
			fsmState14.AddTransitionFn(EventIds.Lock, new StateTransitionHandler(this.RemoteConsoleDisconnectedLockPending_OnLock), fsmState15);
			fsmState14.AddTransitionFn(EventIds.ConsoleDisconnect, new StateTransitionHandler(this.RemoteConsoleDisconnectedLockPending_OnConsoleDisconnect), fsmState7);
			fsmState14.AddTransitionFn(EventIds.SwitchToRemoteSession, new StateTransitionHandler(this.RemoteConsoleDisconnectedLockPending_OnSwitchToRemoteSession), fsmState7);
			fsmState14.AddTransitionFn(EventIds.SwitchToRemoteSessionFusNotice, new StateTransitionHandler(this.RemoteConsoleDisconnectedLockPending_OnSwitchToRemoteSessionFusNotice), fsmState14);
			fsmState14.AddTransitionFn(EventIds.SwitchToRemoteSessionFusAccept, new StateTransitionHandler(this.RemoteConsoleDisconnectedLockPending_OnSwitchToRemoteSessionFusAccept), fsmState7);
			// PowerSuspend leads to ConsoleLocked, while CtrlAltDel leads to ConsoleLockPending,
			// as it does from RemoteConsoleLoggedOn.
			fsmState14.AddTransitionFn(EventIds.PowerSuspend, new StateTransitionHandler(this.RemoteConsoleDisconnectedLockPending_OnPowerSuspend), fsmState5);
			fsmState14.AddTransitionFn(EventIds.Shutdown, new StateTransitionHandler(this.RemoteConsoleDisconnectedLockPending_OnShutdown), fsmState14);
			fsmState14.AddTransitionFn(EventIds.CtrlAltDel, new StateTransitionHandler(this.RemoteConsoleDisconnectedLockPending_OnCtrlAltDel), fsmState6);
			fsmState14.AddTransitionFn(EventIds.ServiceStop, new StateTransitionHandler(this.RemoteConsoleDisconnectedLockPending_OnServiceStop), fsmState2);
			// Entry and leave handlers for RemoteConsoleDisconnectedLocked run whenever the
			// machine moves into or out of this state, for example on a remote-console reconnect.
			fsmState15.EntryHandler = new StateEntryHandler(this.RemoteConsoleDisconnectedLocked_EntryHandler);
			fsmState15.LeaveHandler = new StateLeaveHandler(this.RemoteConsoleDisconnectedLocked_LeaveHandler);
			fsmState15.AddTransitionFn(EventIds.PreLogoff, new StateTransitionHandler(this.RemoteConsoleDisconnectedLocked_OnPreLogoff), fsmState15);
			if (!PorticaService.IsDelayLogoffNotificationEnabled)
			{
				fsmState15.AddTransitionFn(EventIds.Logoff, new StateTransitionHandler(this.RemoteConsoleDisconnectedLocked_OnLogoff), fsmState2);
			}
			else
			{
				fsmState15.AddTransitionFn(EventIds.Logoff, new StateTransitionHandler(this.RemoteConsoleDisconnectedLocked_OnLogoff), fsmState16);
			}
			// A remote-console reconnect leads to RemoteConsoleReconnectLocked, while Unlock leads
			// back to RemoteConsoleDisconnectedLockPending rather than to a logged-on state.
			fsmState15.AddTransitionFn(EventIds.RemoteConsoleConnect, new StateTransitionHandler(this.RemoteConsoleDisconnectedLocked_OnRemoteConsoleConnect), fsmState12);
			fsmState15.AddTransitionFn(EventIds.Unlock, new StateTransitionHandler(this.RemoteConsoleDisconnectedLocked_OnUnlock), fsmState14);
			fsmState15.AddTransitionFn(EventIds.ConsoleDisconnect, new StateTransitionHandler(this.RemoteConsoleDisconnectedLocked_OnConsoleDisconnect), fsmState7);
			fsmState15.AddTransitionFn(EventIds.SwitchToRemoteSession, new StateTransitionHandler(this.RemoteConsoleDisconnectedLocked_OnSwitchToRemoteSession), fsmState7);
			fsmState15.AddTransitionFn(EventIds.SwitchToRemoteSessionFusNotice, new StateTransitionHandler(this.RemoteConsoleDisconnectedLocked_OnSwitchToRemoteSessionFusNotice), fsmState15);
			fsmState15.AddTransitionFn(EventIds.SwitchToRemoteSessionFusAccept, new StateTransitionHandler(this.RemoteConsoleDisconnectedLocked_OnSwitchToRemoteSessionFusAccept), fsmState7);
			fsmState15.AddTransitionFn(EventIds.PowerSuspend, new StateTransitionHandler(this.RemoteConsoleDisconnectedLocked_OnPowerSuspend), fsmState5);
			fsmState15.AddTransitionFn(EventIds.Shutdown, new StateTransitionHandler(this.RemoteConsoleDisconnectedLocked_OnShutdown), fsmState15);
			fsmState15.AddTransitionFn(EventIds.CtrlAltDel, new StateTransitionHandler(this.RemoteConsoleDisconnectedLocked_OnCtrlAltDel), fsmState5);
			fsmState15.AddTransitionFn(EventIds.ServiceStop, new StateTransitionHandler(this.RemoteConsoleDisconnectedLocked_OnServiceStop), fsmState2);
			fsmState15.AddTransitionFn(EventIds.LogoffUserCmd, new StateTransitionHandler(this.RemoteConsoleDisconnectedLocked_OnLogoffUserCmd), fsmState15);
			// RemoteConsoleLoggingOff, like ConsoleLoggingOff, has four events, and each of them
			// leads to Final.
			fsmState16.AddTransitionFn(EventIds.ConsoleDisconnect, new StateTransitionHandler(this.RemoteConsoleLoggingOff_OnConsoleDisconnect), fsmState2);
			fsmState16.AddTransitionFn(EventIds.PowerSuspend, new StateTransitionHandler(this.RemoteConsoleLoggingOff_OnPowerSuspend), fsmState2);
			fsmState16.AddTransitionFn(EventIds.Shutdown, new StateTransitionHandler(this.RemoteConsoleLoggingOff_OnShutdown), fsmState2);
			fsmState16.AddTransitionFn(EventIds.ServiceStop, new StateTransitionHandler(this.RemoteConsoleLoggingOff_OnServiceStop), fsmState2);
			// RemoteSessionLoggedOut keeps brokered tickets and AuthenticatorRegistered as
			// self-transitions. It registers no SCardAuthenticatorRegistered.
			fsmState17.AddTransitionFn(EventIds.BrokeredRemoteSessionTicket, new StateTransitionHandler(this.RemoteSessionLoggedOut_OnBrokeredRemoteSessionTicket), fsmState17);
			fsmState17.AddTransitionFn(EventIds.AuthenticatorRegistered, new StateTransitionHandler(this.RemoteSessionLoggedOut_OnAuthenticatorRegistered), fsmState17);
			fsmState17.AddTransitionFn(EventIds.PreLogon, new StateTransitionHandler(this.RemoteSessionLoggedOut_OnPreLogon), fsmState17);
			// Logon moves to RemoteSessionLoggedOn, while either a remote or a console disconnect
			// before logon ends in Final.
			fsmState17.AddTransitionFn(EventIds.Logon, new StateTransitionHandler(this.RemoteSessionLoggedOut_OnLogon), fsmState18);
			fsmState17.AddTransitionFn(EventIds.RemoteDisconnect, new StateTransitionHandler(this.RemoteSessionLoggedOut_OnRemoteDisconnect), fsmState2);
			fsmState17.AddTransitionFn(EventIds.ConsoleDisconnect, new StateTransitionHandler(this.RemoteSessionLoggedOut_OnConsoleDisconnect), fsmState2);
			// PowerSuspend drops to the local ConsoleLoggedOut, while Shutdown stays in
			// RemoteSessionLoggedOut.
			fsmState17.AddTransitionFn(EventIds.PowerSuspend, new StateTransitionHandler(this.RemoteSessionLoggedOut_OnPowerSuspend), fsmState3);
			fsmState17.AddTransitionFn(EventIds.Shutdown, new StateTransitionHandler(this.RemoteSessionLoggedOut_OnShutdown), fsmState17);
			fsmState17.AddTransitionFn(EventIds.ServiceStop, new StateTransitionHandler(this.RemoteSessionLoggedOut_OnServiceStop), fsmState2);
			// RemoteSessionLoggedOn is entered by Logon from fsmState17, by RemoteConnect from
			// fsmState7 and fsmState20, by Unlock from fsmState19, or by ConsoleConnect from
			// fsmState20.
			fsmState18.AddTransitionFn(EventIds.PreLogoff, new StateTransitionHandler(this.RemoteSessionLoggedOn_OnPreLogoff), fsmState18);
			if (!PorticaService.IsDelayLogoffNotificationEnabled)
			{
				fsmState18.AddTransitionFn(EventIds.Logoff, new StateTransitionHandler(this.RemoteSessionLoggedOn_OnLogoff), fsmState2);
			}
			else
			{
				fsmState18.AddTransitionFn(EventIds.Logoff, new StateTransitionHandler(this.RemoteSessionLoggedOn_OnLogoff), fsmState21);
			}
			fsmState18.AddTransitionFn(EventIds.Lock, new StateTransitionHandler(this.RemoteSessionLoggedOn_OnLock), fsmState19);
			// A remote disconnect and a console disconnect both keep the user logged on, in
			// RemoteSessionDisconnected.
			fsmState18.AddTransitionFn(EventIds.RemoteDisconnect, new StateTransitionHandler(this.RemoteSessionLoggedOn_OnRemoteDisconnect), fsmState20);
			fsmState18.AddTransitionFn(EventIds.ConsoleDisconnect, new StateTransitionHandler(this.RemoteSessionLoggedOn_OnConsoleDisconnect), fsmState20);
			// A direct switch moves to RemoteConsoleLoggedOn. FusAccept instead moves to
			// RemoteSessionDisconnected, and FusNotice stays put.
			fsmState18.AddTransitionFn(EventIds.SwitchToRemoteConsole, new StateTransitionHandler(this.RemoteSessionLoggedOn_OnSwitchToRemoteConsole), fsmState10);
			fsmState18.AddTransitionFn(EventIds.SwitchToRemoteConsoleFusNotice, new StateTransitionHandler(this.RemoteSessionLoggedOn_OnSwitchToRemoteConsoleFusNotice), fsmState18);
			fsmState18.AddTransitionFn(EventIds.SwitchToRemoteConsoleFusAccept, new StateTransitionHandler(this.RemoteSessionLoggedOn_OnSwitchToRemoteConsoleFusAccept), fsmState20);
			// PowerSuspend from a logged-on remote session lands in ConsoleLocked.
			fsmState18.AddTransitionFn(EventIds.PowerSuspend, new StateTransitionHandler(this.RemoteSessionLoggedOn_OnPowerSuspend), fsmState5);
			fsmState18.AddTransitionFn(EventIds.Shutdown, new StateTransitionHandler(this.RemoteSessionLoggedOn_OnShutdown), fsmState18);
			fsmState18.AddTransitionFn(EventIds.ServiceStop, new StateTransitionHandler(this.RemoteSessionLoggedOn_OnServiceStop), fsmState2);
			fsmState18.AddTransitionFn(EventIds.LogoffUserCmd, new StateTransitionHandler(this.RemoteSessionLoggedOn_OnLogoffUserCmd), fsmState18);
			fsmState18.AddTransitionFn(EventIds.DisconnectUserCmd, new StateTransitionHandler(this.RemoteSessionLoggedOn_OnDisconnectUserCmd), fsmState18);
			// RemoteSessionLocked mirrors RemoteSessionLoggedOn, but with Unlock instead of Lock.
			// It has no SwitchToRemoteConsoleFusAccept entry.
			fsmState19.AddTransitionFn(EventIds.PreLogoff, new StateTransitionHandler(this.RemoteSessionLocked_OnPreLogoff), fsmState19);
			if (!PorticaService.IsDelayLogoffNotificationEnabled)
			{
				fsmState19.AddTransitionFn(EventIds.Logoff, new StateTransitionHandler(this.RemoteSessionLocked_OnLogoff), fsmState2);
			}
			else
			{
				fsmState19.AddTransitionFn(EventIds.Logoff, new StateTransitionHandler(this.RemoteSessionLocked_OnLogoff), fsmState21);
			}
			fsmState19.AddTransitionFn(EventIds.Unlock, new StateTransitionHandler(this.RemoteSessionLocked_OnUnlock), fsmState18);
			fsmState19.AddTransitionFn(EventIds.RemoteDisconnect, new StateTransitionHandler(this.RemoteSessionLocked_OnRemoteDisconnect), fsmState20);
			fsmState19.AddTransitionFn(EventIds.ConsoleDisconnect, new StateTransitionHandler(this.RemoteSessionLocked_OnConsoleDisconnect), fsmState20);
			fsmState19.AddTransitionFn(EventIds.SwitchToRemoteConsole, new StateTransitionHandler(this.RemoteSessionLocked_OnSwitchToRemoteConsole), fsmState10);
			fsmState19.AddTransitionFn(EventIds.SwitchToRemoteConsoleFusNotice, new StateTransitionHandler(this.RemoteSessionLocked_OnSwitchToRemoteConsoleFusNotice), fsmState19);
			fsmState19.AddTransitionFn(EventIds.PowerSuspend, new StateTransitionHandler(this.RemoteSessionLocked_OnPowerSuspend), fsmState5);
			fsmState19.AddTransitionFn(EventIds.Shutdown, new StateTransitionHandler(this.RemoteSessionLocked_OnShutdown), fsmState19);
			fsmState19.AddTransitionFn(EventIds.ServiceStop, new StateTransitionHandler(this.RemoteSessionLocked_OnServiceStop), fsmState2);
			fsmState19.AddTransitionFn(EventIds.LogoffUserCmd, new StateTransitionHandler(this.RemoteSessionLocked_OnLogoffUserCmd), fsmState19);
			fsmState19.AddTransitionFn(EventIds.DisconnectUserCmd, new StateTransitionHandler(this.RemoteSessionLocked_OnDisconnectUserCmd), fsmState19);
			// RemoteSessionDisconnected keeps the user logged on until Logoff, which always leads
			// to Final with no flag check.
			fsmState20.AddTransitionFn(EventIds.PreLogoff, new StateTransitionHandler(this.RemoteSessionDisconnected_OnPreLogoff), fsmState20);
			fsmState20.AddTransitionFn(EventIds.Logoff, new StateTransitionHandler(this.RemoteSessionDisconnected_OnLogoff), fsmState2);
			fsmState20.AddTransitionFn(EventIds.RemoteConnect, new StateTransitionHandler(this.RemoteSessionDisconnected_OnRemoteConnect), fsmState18);
			// A console connect lists two destinations, ConsoleLoggedOn or RemoteSessionLoggedOn,
			// while a remote connect can only lead to RemoteSessionLoggedOn.
			fsmState20.AddTransitionFn(EventIds.ConsoleConnect, new StateTransitionHandler(this.RemoteSessionDisconnected_OnConsoleConnect), fsmState4, fsmState18);
			fsmState20.AddTransitionFn(EventIds.SwitchToRemoteConsole, new StateTransitionHandler(this.RemoteSessionDisconnected_OnSwitchToRemoteConsole), fsmState10);
			fsmState20.AddTransitionFn(EventIds.PowerSuspend, new StateTransitionHandler(this.RemoteSessionDisconnected_OnPowerSuspend), fsmState5);
			fsmState20.AddTransitionFn(EventIds.Shutdown, new StateTransitionHandler(this.RemoteSessionDisconnected_OnShutdown), fsmState20);
			fsmState20.AddTransitionFn(EventIds.ServiceStop, new StateTransitionHandler(this.RemoteSessionDisconnected_OnServiceStop), fsmState2);
			fsmState20.AddTransitionFn(EventIds.LogoffUserCmd, new StateTransitionHandler(this.RemoteSessionDisconnected_OnLogoffUserCmd), fsmState20);
			// RemoteSessionLoggingOff ends in Final on RemoteDisconnect rather than on
			// ConsoleDisconnect. Its other three events also lead to Final.
			fsmState21.AddTransitionFn(EventIds.RemoteDisconnect, new StateTransitionHandler(this.RemoteSessionLoggingOff_OnRemoteDisconnect), fsmState2);
			fsmState21.AddTransitionFn(EventIds.PowerSuspend, new StateTransitionHandler(this.RemoteSessionLoggingOff_OnPowerSuspend), fsmState2);
			fsmState21.AddTransitionFn(EventIds.Shutdown, new StateTransitionHandler(this.RemoteSessionLoggingOff_OnShutdown), fsmState2);
			fsmState21.AddTransitionFn(EventIds.ServiceStop, new StateTransitionHandler(this.RemoteSessionLoggingOff_OnServiceStop), fsmState2);
			// Every state built above is added exactly once. That includes Final and the three
			// LoggingOff states, which are added even when the delayed-logoff flag leaves them
			// unreachable.
			base.AddState(fsmState);
			base.AddState(fsmState2);
			base.AddState(fsmState3);
			base.AddState(fsmState4);
			base.AddState(fsmState5);
			base.AddState(fsmState6);
			base.AddState(fsmState7);
			base.AddState(fsmState8);
			base.AddState(fsmState9);
			base.AddState(fsmState10);
			base.AddState(fsmState11);
			base.AddState(fsmState12);
			base.AddState(fsmState13);
			base.AddState(fsmState14);
			base.AddState(fsmState15);
			base.AddState(fsmState16);
			base.AddState(fsmState17);
			base.AddState(fsmState18);
			base.AddState(fsmState19);
			base.AddState(fsmState20);
			base.AddState(fsmState21);
			// One handler is installed for entry into any state. fsmState9, 13 and 15 also carry
			// their own entry handlers.
			base.AnyStateEntryHandler = new AnyStateEntryHandler(this.Generic_AnyStateEntryHandler);
			// The start state is named by its id rather than by object. For that reason this call
			// comes after every AddState, so a state with that id has already been added.
			base.SetInitialState(StateIds.Initial);
			// Closes the trace scope opened at the start of the method.
			functionTrace.Exit();
		}
	}
}
