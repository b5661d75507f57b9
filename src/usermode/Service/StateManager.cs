/*
 * Tracks one user, known by SID, whose session is treated as the remote console user, together
 * with the stack state reported through SetStackState, and derives one IcaStackStateEnum from
 * them. Each public notification takes _lock, updates the tracked fields, then calls
 * RecalculateResultantState and NotifyNewState in that order. That order is needed because
 * NotifyNewState publishes whatever _resultantSdkState holds to the HotCache singleton, together
 * with the logged-on flag. The NotifyRemoteConsole* methods set or clear the tracked SID. The
 * Console and RemoteSession handlers act only when the incoming SID matches it.
 */
using System;
using System.Reflection;
using Obrotro.ICA;
using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    internal class StateManager
    {
        /// <summary>
        /// Session kind of the tracked user. The logoff paths reset it to Undefined at the same
        /// time as they clear _remoteConsoleUserLoggedOn, and RecalculateResultantState reads it
        /// only while that flag is true.
        /// </summary>
        private enum RemoteConsoleUserSessionType
        {
            Console,
            RemoteConsole,
            RemoteSession,
            Undefined
        };

        /// <summary>
        /// Guards every field below. Each public method holds it across update, recalculation and
        /// publish, so HotCache never receives a value derived from half-updated fields.
        /// NotifyNewState takes it again while it is already held, which a C# lock allows on the
        /// same thread.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// SID that the Console and RemoteSession notifications are compared with. Only the
        /// NotifyRemoteConsole* methods set it, and a logoff of the matching user clears it.
        /// </summary>
        private string _remoteConsoleUserSid = string.Empty;
        private RemoteConsoleUserSessionType _remoteConsoleUserSessionType = RemoteConsoleUserSessionType.Undefined;

        /// <summary>
        /// Starts at Shutdown, so a recalculation with no user logged on yields Offline until
        /// SetStackState reports another state.
        /// </summary>
        private StackManager.StackState _stackState = StackManager.StackState.Shutdown;
        private StackManager.ListenSubstate _listenSubstate = StackManager.ListenSubstate.Undefined;

        private bool _remoteConsoleUserLoggedOn;

        /// <summary>
        /// Last derived state, copied to HotCache by NotifyNewState. Until the first recalculation
        /// it holds the enum's default value.
        /// </summary>
        private IcaStackStateEnum _resultantSdkState;

        public StateManager()
        {
        }

        /// <summary>
        /// Acts only when the SID matches the tracked remote console user, whom it switches to
        /// Console. Any other SID is logged and ignored, and HotCache is left untouched.
        /// </summary>
        public void NotifyConsoleLogon(string userSid)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            lock (_lock)
            {
                trace.Log(FunctionTraceLevel.Normal, "UserSid: {0} RemoteConsole UserSid: {1}", userSid, _remoteConsoleUserSid);
                if (userSid == _remoteConsoleUserSid)
                {
                    _remoteConsoleUserSessionType = RemoteConsoleUserSessionType.Console;
                    _remoteConsoleUserLoggedOn = true;

                    // Must run before NotifyNewState; otherwise the previous derived state would
                    // be published.
                    RecalculateResultantState();

                    NotifyNewState();
                }
            }

            trace.Exit();
        }

        /// <summary>
        /// Same effect as NotifyConsoleLogon: an unlock by the tracked user marks them logged on at
        /// the console.
        /// </summary>
        public void NotifyConsoleUnlock(string userSid)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            lock (_lock)
            {
                trace.Log(FunctionTraceLevel.Normal, "UserSid: {0} RemoteConsole UserSid: {1}", userSid, _remoteConsoleUserSid);
                if (userSid == _remoteConsoleUserSid)
                {
                    _remoteConsoleUserSessionType = RemoteConsoleUserSessionType.Console;
                    _remoteConsoleUserLoggedOn = true;

                    RecalculateResultantState();

                    NotifyNewState();
                }
            }

            trace.Exit();
        }

        /// <summary>
        /// A logoff by the tracked user also forgets their SID. Later Console or RemoteSession
        /// events for that SID are then ignored until a NotifyRemoteConsole* call sets it again.
        /// </summary>
        public void NotifyConsoleLogoff(string userSid)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            lock (_lock)
            {
                trace.Log(FunctionTraceLevel.Normal, "UserSid: {0} RemoteConsole UserSid: {1}", userSid, _remoteConsoleUserSid);
                if (userSid == _remoteConsoleUserSid)
                {
                    _remoteConsoleUserSid = string.Empty;
                    _remoteConsoleUserSessionType = RemoteConsoleUserSessionType.Undefined;
                    _remoteConsoleUserLoggedOn = false;

                    RecalculateResultantState();

                    NotifyNewState();
                }
            }

            trace.Exit();
        }

        /// <summary>
        /// Moves the tracked user to RemoteSession. With the stack Listening or Shutdown this
        /// yields Active, because only Idle and Connected are checked before the session type in
        /// RecalculateResultantState.
        /// </summary>
        public void NotifyRemoteSessionLogon(string userSid)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            lock (_lock)
            {
                trace.Log(FunctionTraceLevel.Normal, "UserSid: {0} RemoteConsole UserSid: {1}", userSid, _remoteConsoleUserSid);
                if (userSid == _remoteConsoleUserSid)
                {
                    _remoteConsoleUserSessionType = RemoteConsoleUserSessionType.RemoteSession;
                    _remoteConsoleUserLoggedOn = true;

                    RecalculateResultantState();

                    NotifyNewState();
                }
            }

            trace.Exit();
        }

        public void NotifyRemoteSessionUnlock(string userSid)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            lock (_lock)
            {
                trace.Log(FunctionTraceLevel.Normal, "UserSid: {0} RemoteConsole UserSid: {1}", userSid, _remoteConsoleUserSid);
                if (userSid == _remoteConsoleUserSid)
                {
                    _remoteConsoleUserSessionType = RemoteConsoleUserSessionType.RemoteSession;
                    _remoteConsoleUserLoggedOn = true;

                    RecalculateResultantState();

                    NotifyNewState();
                }
            }

            trace.Exit();
        }

        /// <summary>
        /// Same reset as NotifyConsoleLogoff, applied when the tracked user leaves a remote
        /// session.
        /// </summary>
        public void NotifyRemoteSessionLogoff(string userSid)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            lock (_lock)
            {
                trace.Log(FunctionTraceLevel.Normal, "UserSid: {0} RemoteConsole UserSid: {1}", userSid, _remoteConsoleUserSid);
                if (userSid == _remoteConsoleUserSid)
                {
                    _remoteConsoleUserSid = string.Empty;
                    _remoteConsoleUserSessionType = RemoteConsoleUserSessionType.Undefined;
                    _remoteConsoleUserLoggedOn = false;

                    RecalculateResultantState();

                    NotifyNewState();
                }
            }

            trace.Exit();
        }

        /// <summary>
        /// Unlike the Console and RemoteSession handlers, there is no SID check here: the caller's
        /// SID becomes the tracked user and replaces any earlier one.
        /// </summary>
        public void NotifyRemoteConsoleLogon(string userSid)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            lock (_lock)
            {
                trace.Log(FunctionTraceLevel.Normal, "UserSid: {0} RemoteConsole UserSid: {1}", userSid, _remoteConsoleUserSid);
                _remoteConsoleUserSid = userSid;
                _remoteConsoleUserSessionType = RemoteConsoleUserSessionType.RemoteConsole;
                _remoteConsoleUserLoggedOn = true;

                RecalculateResultantState();

                NotifyNewState();
            }

            trace.Exit();
        }

        public void NotifyRemoteConsoleUnlock(string userSid)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            lock (_lock)
            {
                trace.Log(FunctionTraceLevel.Normal, "UserSid: {0} RemoteConsole UserSid: {1}", userSid, _remoteConsoleUserSid);
                _remoteConsoleUserSid = userSid;
                _remoteConsoleUserSessionType = RemoteConsoleUserSessionType.RemoteConsole;
                _remoteConsoleUserLoggedOn = true;

                RecalculateResultantState();

                NotifyNewState();
            }

            trace.Exit();
        }

        /// <summary>
        /// Clears the tracked user whichever SID is passed; the argument is only logged.
        /// </summary>
        public void NotifyRemoteConsoleLogoff(string userSid)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            lock (_lock)
            {
                trace.Log(FunctionTraceLevel.Normal, "UserSid: {0} RemoteConsole UserSid: {1}", userSid, _remoteConsoleUserSid);
                _remoteConsoleUserSid = string.Empty;
                _remoteConsoleUserSessionType = RemoteConsoleUserSessionType.Undefined;
                _remoteConsoleUserLoggedOn = false;

                RecalculateResultantState();

                NotifyNewState();
            }

            trace.Exit();
        }

        /// <summary>
        /// Only a change of stack state triggers work. A call with the same stack state and a
        /// different listen substate is dropped, so _listenSubstate keeps its old value.
        /// </summary>
        public void SetStackState(StackManager.StackState stackState, StackManager.ListenSubstate listenSubstate)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Normal,
                "Current ResultantSdkState: {0} current StackState: {1} new StackState: {2} current RemoteConsoleUserLoggedOn: {3}"
                , _resultantSdkState, _stackState, stackState, _remoteConsoleUserLoggedOn);
            lock (_lock)
            {
                if (stackState != _stackState)
                {
                    _stackState = stackState;
                    _listenSubstate = listenSubstate;

                    RecalculateResultantState();

                    NotifyNewState();
                }
            }
            trace.Exit();
        }

        /// <summary>
        /// The order of tests decides the result: Console type first, then Idle and Connected for
        /// any other type, then RemoteConsole, then everything else. Example: a user logged on as
        /// RemoteConsole with the stack Listening and substate Acr maps to Listening and then
        /// becomes Reconnecting. As RemoteSession, the same stack state gives Active.
        /// </summary>
        private void RecalculateResultantState()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Normal,
                "Current ResultantSdkState: {0}", _resultantSdkState);

            if (_remoteConsoleUserLoggedOn)
            {
                // At the console only Listening passes through; Idle, Connected and Shutdown all
                // yield ConsoleLoggedIn.
                if (_remoteConsoleUserSessionType == RemoteConsoleUserSessionType.Console)
                {
                    if (_stackState == StackManager.StackState.Listening)
                    {
                        _resultantSdkState = IcaStackStateEnum.Listening;
                    }
                    else
                    {
                        _resultantSdkState = IcaStackStateEnum.ConsoleLoggedIn;
                    }
                }
                else if(_stackState == StackManager.StackState.Idle)
                {
                    _resultantSdkState = IcaStackStateEnum.Disconnected;
                }
                else if (_stackState == StackManager.StackState.Connected)
                {
                    _resultantSdkState = IcaStackStateEnum.Active;
                }
                else if (_remoteConsoleUserSessionType == RemoteConsoleUserSessionType.RemoteConsole)
                {
                    // Reached only with Listening or Shutdown, since Idle and Connected were
                    // handled above; Shutdown gives Offline.
                    _resultantSdkState = StackStateToSdkStateEquivalent(_stackState);
                    if (_resultantSdkState == IcaStackStateEnum.Listening &&
                        _listenSubstate == StackManager.ListenSubstate.Acr)
                    {
                        _resultantSdkState = IcaStackStateEnum.Reconnecting;
                    }
                }
                else
                {
                    // Covers RemoteSession, or Undefined while the user is flagged as logged on,
                    // with the stack Listening or Shutdown.
                    _resultantSdkState = IcaStackStateEnum.Active;
                }
            }
            else
            {
                // No tracked user is logged on, so the plain mapping applies: for example
                // Connected gives Connected rather than Active.
                _resultantSdkState = StackStateToSdkStateEquivalent(_stackState);
            }

            trace.Exit("Recalculated ResultantSdkState: {0}", _resultantSdkState);
        }

        /// <summary>
        /// Writes the derived state and the logged-on flag to the HotCache singleton under the
        /// lock, so the two values are updated together.
        /// </summary>
        private void NotifyNewState()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            lock (_lock)
            {
                trace.Log(FunctionTraceLevel.Normal, "ResultantSdkState: {0} RemoteConsoleUserLoggedOn: {1}", _resultantSdkState, _remoteConsoleUserLoggedOn);
                Singleton<HotCache>.Instance.ResultantSdkState = _resultantSdkState;
                Singleton<HotCache>.Instance.SessionLoggedOn = _remoteConsoleUserLoggedOn;
            }

            trace.Exit();
        }

        /// <summary>
        /// One-to-one mapping of the four stack states. Any other value returns the initial
        /// Available, the same result as Idle.
        /// </summary>
        private IcaStackStateEnum StackStateToSdkStateEquivalent(StackManager.StackState state)
        {
            IcaStackStateEnum retVal = IcaStackStateEnum.Available;

            switch (state)
            {
                case StackManager.StackState.Idle:
                    {
                        retVal = IcaStackStateEnum.Available;
                        break;
                    }
                case StackManager.StackState.Listening:
                    {
                        retVal = IcaStackStateEnum.Listening;
                        break;
                    }
                case StackManager.StackState.Connected:
                    {
                        retVal = IcaStackStateEnum.Connected;
                        break;
                    }
                case StackManager.StackState.Shutdown:
                    {
                        retVal = IcaStackStateEnum.Offline;
                        break;
                    }
            }

            return retVal;
        }
    }
}
