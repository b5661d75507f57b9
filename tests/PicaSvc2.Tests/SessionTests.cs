/*
 * Drives the per-session state machines held by SessionManager through the same calls the service
 * makes. StartSessionManager resets the session table, then initializes configuration, the hot
 * cache and the manager in that order, and marks it ready. Tests feed session changes, hook and
 * agent notifications, power events and Shutdown into the shared singleton. Because some
 * transitions finish asynchronously, they poll each machine's CurrentStateName until it reaches
 * the expected state. Traced captures function-trace output at Verbose level to prove which state
 * handlers ran. Each test gets a manager from the constructor, and Dispose shuts it down unless
 * the test did, then releases the singleton and resets the table.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using Obrotro.Portica;
using Obrotro.Portica.Base;
using Obrotro.Portica.Configuration;
using Obrotro.Portica.Interop;
using Obrotro.Utils.Diagnostics;
using Xunit;

namespace PicaSvc2.Tests
{
    /// <summary>
    /// The session state machines, driven through SessionManager the way PorticaService drives it:
    /// Initialize at start, then the SCM's session changes, the hooks' and agents' notifications, power events and Shutdown.
    /// The Windows session table (wtsapi32 stand-in) starts with the console session at the logon screen.
    /// </summary>
    public class SessionTests : IDisposable
    {
        /// <summary>
        /// Upper bound in milliseconds for AssertReaches polling.
        /// </summary>
        private const int Wait = 10000;
        private const int ConsoleId = WtsSessionTable.ConsoleSessionId;

        private readonly SessionManager _sessionManager;
        /// <summary>
        /// Set by a test that already called Shutdown, so Dispose does not call it a second time.
        /// </summary>
        private bool _shutDown;

        public SessionTests()
        {
            _sessionManager = StartSessionManager();
        }

        /// <summary>SessionManager on a machine just started, in PorticaService.OnStart's order: configuration, hot cache, then SessionManager.</summary>
        internal static SessionManager StartSessionManager()
        {
            WtsSessionTable.Reset();
            Singleton<ConfigurationManager>.Instance.Initialize();
            // Touching the singleton creates the hot cache before the manager initializes, keeping
            // the service's start order.
            HotCache hotCache = Singleton<HotCache>.Instance;
            SessionManager sessionManager = Singleton<SessionManager>.Instance;
            sessionManager.Initialize();
            sessionManager.InitializeWinFsmForLoggedOnExistingSessions();
            sessionManager.SetPorticaReadyEvent();
            return sessionManager;
        }

        public void Dispose()
        {
            try
            {
                if (!_shutDown)
                {
                    _sessionManager.Shutdown();
                }
            }
            finally
            {
                // Runs even if Shutdown throws, so a failing test does not hand its manager on to
                // the next test.
                Singleton<SessionManager>.Release();
                WtsSessionTable.Reset();
                // What the service published for the sessions (PolicyWriter).
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Obrotro\ICA", false);
            }
        }

        internal static SessionChangeDescription Change(SessionChangeReason reason, int sessionId)
        {
            // SessionChangeDescription has no public constructor (the SCM builds it).
            return (SessionChangeDescription)Activator.CreateInstance(typeof(SessionChangeDescription),
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new object[] { reason, sessionId }, null);
        }

        /// <summary>
        /// Polls every 10 ms for up to Wait ms; the final Assert.Equal reports the actual state if
        /// the target was missed, e.g. a machine stuck in ConsoleLocked fails with that name after
        /// about 10 s.
        /// </summary>
        internal static void AssertReaches(WinBaseFsm fsm, string stateName)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (fsm.CurrentStateName != stateName && watch.ElapsedMilliseconds < Wait)
            {
                Thread.Sleep(10);
            }
            Assert.Equal(stateName, fsm.CurrentStateName);
        }

        private void Logon(int sessionId, string user)
        {
            // The table is updated before the notification, so the manager sees the logged-on user
            // while handling the change.
            WtsSessionTable.Logon(sessionId, user, "DOMAIN");
            _sessionManager.OnSessionChange(Change(SessionChangeReason.SessionLogon, sessionId));
        }

        /// <summary>A remote (RDP) session connects and its user logs on.</summary>
        private WinBaseFsm RemoteSessionLoggedOn(int sessionId, string user)
        {
            // The session is added as connected under a per-id name, e.g. id 2 gives "RDP-Tcp#2".
            WtsSessionTable.Add(sessionId, "RDP-Tcp#" + sessionId, WTS_CONNECTSTATE_CLASS.WTSConnected);
            _sessionManager.OnSessionChange(Change(SessionChangeReason.RemoteConnect, sessionId));
            WinBaseFsm fsm = _sessionManager.RetrieveWinFsm(sessionId);
            // Waits for the connect to settle first, so the logon is handled in the logged-out
            // state.
            AssertReaches(fsm, "RemoteSessionLoggedOut");
            Logon(sessionId, user);
            AssertReaches(fsm, "RemoteSessionLoggedOn");
            return fsm;
        }

        /// <summary>Runs <paramref name="action"/> and returns the function-trace lines written meanwhile.</summary>
        internal static List<string> Traced(Action action)
        {
            List<string> lines = new List<string>();
            TraceListener listener = new LineListener(lines);
            // The old level is restored in finally, so a throwing action does not leave verbose
            // tracing on for later tests.
            FunctionTraceLevel oldLevel = FunctionTrace.MaxLevel;
            Trace.Listeners.Add(listener);
            FunctionTrace.MaxLevel = FunctionTraceLevel.Verbose;
            try
            {
                action();
            }
            finally
            {
                FunctionTrace.MaxLevel = oldLevel;
                Trace.Listeners.Remove(listener);
            }
            // Copied under the same lock the listener takes, since trace writes from other threads
            // may still arrive.
            lock (lines)
            {
                return new List<string>(lines);
            }
        }

        private sealed class LineListener : TraceListener
        {
            private readonly List<string> _lines;

            public LineListener(List<string> lines)
            {
                _lines = lines;
            }

            /// <summary>
            /// Write is routed to WriteLine, so partial writes become separate entries instead of
            /// being joined.
            /// </summary>
            public override void Write(string message)
            {
                WriteLine(message);
            }

            public override void WriteLine(string message)
            {
                lock (_lines)
                {
                    _lines.Add(message);
                }
            }
        }

        internal static void AssertHandlerRan(List<string> lines, string handler)
        {
            // Matches by substring, so any line containing the arrow, class name and handler name
            // passes.
            Assert.Contains(lines, line => line.Contains("-> Win7MainFsm." + handler));
        }

        [Fact]
        public void LogonLockUnlockLogoff_MoveTheConsoleMachineThroughTheTable()
        {
            WinBaseFsm fsm = _sessionManager.RetrieveWinFsm(ConsoleId);
            Assert.Equal("ConsoleLoggedOut", fsm.CurrentStateName);

            Logon(ConsoleId, "alice");
            AssertReaches(fsm, "ConsoleLoggedOn");

            _sessionManager.OnSessionChange(Change(SessionChangeReason.SessionLock, ConsoleId));
            AssertReaches(fsm, "ConsoleLocked");

            _sessionManager.OnSessionChange(Change(SessionChangeReason.SessionUnlock, ConsoleId));
            AssertReaches(fsm, "ConsoleLoggedOn");

            // The session agent reports the logoff (the SCM's SessionLogoff only cleans up the channels).
            _sessionManager.OnSessionAgentSessionChange(SessionChangeReason.SessionLogoff, ConsoleId);
            // The expected end depends on a service-wide flag: with delayed logoff notification
            // the machine waits in ConsoleLoggingOff; otherwise it finishes and is removed from
            // the manager.
            if (PorticaService.IsDelayLogoffNotificationEnabled)
            {
                AssertReaches(fsm, "ConsoleLoggingOff");
            }
            else
            {
                AssertReaches(fsm, "Final");
                Assert.Null(_sessionManager.RetrieveWinFsm(ConsoleId));
            }
        }

        [Theory]
        [InlineData(FusChoiceDialogNotificationType.Accept)]
        [InlineData(FusChoiceDialogNotificationType.Timeout)]
        public void FusAcceptOrTimeout_SwitchesTheRemoteSessionToRemoteConsole(FusChoiceDialogNotificationType answer)
        {
            WinBaseFsm fsm = RemoteSessionLoggedOn(2, "bob");

            // There is no polling here, so the transition must be complete when the notification
            // call returns.
            _sessionManager.OnFusChoiceDialogHookNotification(answer, 2);

            // RemoteSessionLoggedOn --SwitchToRemoteConsoleFusAccept--> RemoteSessionDisconnected
            Assert.Equal("RemoteSessionDisconnected", fsm.CurrentStateName);
        }

        [Fact]
        public void FusRefuse_LeavesTheMachineWhereItIs()
        {
            WinBaseFsm fsm = RemoteSessionLoggedOn(2, "bob");

            _sessionManager.OnFusChoiceDialogHookNotification(FusChoiceDialogNotificationType.Refuse, 2);

            Assert.Equal("RemoteSessionLoggedOn", fsm.CurrentStateName);
        }

        [Fact]
        public void PowerSuspendAndResume_ReachEverySessionsMachine()
        {
            WinBaseFsm console = _sessionManager.RetrieveWinFsm(ConsoleId);
            WinBaseFsm remote = RemoteSessionLoggedOn(2, "bob");

            // Suspend runs each machine's current-state handler; the console stays logged out
            // while the remote session moves to ConsoleLocked, which is why resume then runs
            // ConsoleLocked's handler.
            List<string> suspend = Traced(() => _sessionManager.NotifyAllPowerSuspend());
            AssertHandlerRan(suspend, "ConsoleLoggedOut_OnPowerSuspend");
            AssertHandlerRan(suspend, "RemoteSessionLoggedOn_OnPowerSuspend");
            Assert.Equal("ConsoleLoggedOut", console.CurrentStateName);
            Assert.Equal("ConsoleLocked", remote.CurrentStateName);

            List<string> resume = Traced(() => _sessionManager.NotifyAllPowerResume());
            AssertHandlerRan(resume, "ConsoleLoggedOut_OnPowerResume");
            AssertHandlerRan(resume, "ConsoleLocked_OnPowerResume");
        }

        [Fact]
        public void Shutdown_BringsEveryMachineToFinal()
        {
            WinBaseFsm console = _sessionManager.RetrieveWinFsm(ConsoleId);
            Logon(ConsoleId, "alice");
            AssertReaches(console, "ConsoleLoggedOn");
            WinBaseFsm remote = RemoteSessionLoggedOn(2, "bob");

            // Checked synchronously: both machines must be Final and removed from the manager as
            // soon as Shutdown returns.
            _sessionManager.Shutdown();
            _shutDown = true;

            Assert.Equal("Final", console.CurrentStateName);
            Assert.Equal("Final", remote.CurrentStateName);
            Assert.Null(_sessionManager.RetrieveWinFsm(ConsoleId));
            Assert.Null(_sessionManager.RetrieveWinFsm(2));
        }

        [Fact]
        public void BrokerAgentEnumerateSessionKeys_ReportsTheLoggedOnSession()
        {
            // The broker agent's IStackControl call, run in process (COM activation is Windows-only).
            StackControl stackControl = new StackControl();
            WinBaseFsm console = _sessionManager.RetrieveWinFsm(ConsoleId);
            // Before logon the console's key is not listed; after it, the list holds exactly that
            // one key.
            Assert.DoesNotContain(console.SessionKey.ToString(), stackControl.EnumerateSessionKeys());

            Logon(ConsoleId, "alice");
            AssertReaches(console, "ConsoleLoggedOn");

            Assert.Equal(new[] { console.SessionKey.ToString() }, stackControl.EnumerateSessionKeys());
        }
    }
}
