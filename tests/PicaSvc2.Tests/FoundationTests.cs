/*
 * Tests a small queued state machine built on the service's state and event ids, and the trace
 * level filter. Each machine test starts a TestFsm, posts events to its queue, then waits on a
 * waitable event's ProcessIndicator before checking the current state and the ordered Calls log.
 * Drain posts a PowerSuspend marker for that wait, so every log ends with its default-handler
 * entry. Handlers run on the machine's thread while the test thread reads Calls, so Record takes a
 * lock. The last test sends FunctionTrace output to a FileTraceListener and checks which markers
 * reach the file, restoring the static MaxLevel afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Obrotro.Portica;
using Obrotro.Portica.Base;
using Obrotro.Portica.EventLog;
using Obrotro.Utils.Diagnostics;
using Xunit;

namespace PicaSvc2.Tests
{
    /// <summary>
    /// The state-machine rules the session machines rest on, run with the service's own state and event ids
    /// (StateIds, EventIds) and event classes; and the trace level filter.
    /// </summary>
    public class FoundationTests
    {
        /// <summary>
        /// Bound in milliseconds for every ProcessIndicator and Gate wait, so a stuck machine fails
        /// an assert instead of hanging the run.
        /// </summary>
        private const int Wait = 5000;

        /// <summary>
        /// A small session machine: in Initial, Logon does what the event's user name says and goes to
        /// ConsoleLoggedOn (success), ConsoleLoggedOut (error state 1) or RemoteSessionLoggedOut (error state 2).
        /// Every handler call is written to Calls.
        /// </summary>
        private sealed class TestFsm : FsmActiveFsm
        {
            /// <summary>
            /// Written on the machine's thread through Record; tests read it only after a
            /// ProcessIndicator wait has shown the events were handled.
            /// </summary>
            public readonly List<string> Calls = new List<string>();
            /// <summary>
            /// Starts signalled, so CtrlAltDel normally passes at once;
            /// DiscardedEventIsSkippedButSignalled resets it to hold the machine inside that
            /// handler.
            /// </summary>
            public readonly ManualResetEvent Gate = new ManualResetEvent(true);

            public TestFsm()
                : base("TestFsm")
            {
            }

            public override void InitializeStates()
            {
                // Every state gets OnDefault, which records "default " plus the event; that entry
                // is how tests see an event with no transition in the current state.
                FsmState initial = new FsmState(StateIds.Initial, OnDefault);
                FsmState loggedOn = new FsmState(StateIds.ConsoleLoggedOn, OnDefault);
                FsmState loggedOut = new FsmState(StateIds.ConsoleLoggedOut, OnDefault);
                FsmState remote = new FsmState(StateIds.RemoteSessionLoggedOut, OnDefault);
                FsmState final = new FsmState(StateIds.Final, OnDefault);

                initial.LeaveHandler = (evt, next) => Record("leave Initial->" + next.Name);
                // The 50 ms pause makes the ProcessIndicator test meaningful: if the signal came
                // before entry handlers finished, the "any" entry would still be missing when the
                // test checks.
                loggedOn.EntryHandler = (evt, previous) => { Thread.Sleep(50); Record("entry ConsoleLoggedOn<-" + previous.Name); };
                loggedOut.EntryHandler = (evt, previous) => Record("entry ConsoleLoggedOut<-" + previous.Name);
                remote.EntryHandler = (evt, previous) => Record("entry RemoteSessionLoggedOut<-" + previous.Name);

                // Targets are listed in order: success goes to loggedOn, error state 1 to
                // loggedOut, error state 2 to remote. The theory expects plain "error" to reach
                // ConsoleLoggedOut as well.
                initial.AddTransitionFn(EventIds.Logon, OnLogon, loggedOn, loggedOut, remote);
                initial.AddTransitionFn(EventIds.PreLogon, OnPreLogon, loggedOn);
                initial.AddTransitionFn(EventIds.PowerResume, (evt, result) => { Record("PowerResume"); result.SetSuccess(); }, loggedOn);
                // No target and a failed result: the event only holds the machine's thread on Gate
                // and leaves it in Initial.
                initial.AddTransitionFn(EventIds.CtrlAltDel, (evt, result) => { Gate.WaitOne(Wait); result.SetFailure(); });
                // Stop is called from inside the machine's own handler; the test expects Final to
                // be reached and later queued events to be signalled without running.
                initial.AddTransitionFn(EventIds.Shutdown, (evt, result) => { Stop(); result.SetSuccess(); }, final);

                AddState(initial);
                AddState(loggedOn);
                AddState(loggedOut);
                AddState(remote);
                AddState(final);
                SetInitialState(StateIds.Initial);
                // The expected logs put this after the state's own entry handler: leave, entry,
                // then any.
                AnyStateEntryHandler = (evt, current, previous) => Record("any " + current.Name + "<-" + previous.Name);
            }

            /// <summary>
            /// Events still queued. The discard test marks some of them while the machine is
            /// blocked.
            /// </summary>
            public FsmEvent[] Pending()
            {
                return EventsToArray();
            }

            private void OnLogon(FsmEvent evt, FsmTransitionResult result)
            {
                // The cast holds because Logon is only posted as FsmEventLogon.
                string what = ((FsmEventLogon)evt).Username;
                Record("Logon " + what);
                // An unmatched name such as "none" leaves the result untouched; the theory expects
                // that to keep Initial, the same as "fail".
                switch (what)
                {
                    case "success": result.SetSuccess(); break;
                    case "error": result.SetFailureGoingToErrorState(); break;
                    case "error1": result.SetFailureGoingToErrorState1(); break;
                    case "error2": result.SetFailureGoingToErrorState2(); break;
                    case "fail": result.SetFailure(); break;
                    // The theory expects a throwing handler to leave the machine in Initial and
                    // still signal the marker after it.
                    case "throw": throw new PorticaException("handler failed");
                }
            }

            private void OnPreLogon(FsmEvent evt, FsmTransitionResult result)
            {
                if (((FsmEventPreLogon)evt).UserSid == "throw")
                {
                    throw new PorticaException("handler failed");
                }
                result.SetSuccess();
            }

            private void OnDefault(FsmEvent evt, FsmTransitionResult result)
            {
                Record("default " + evt);
            }

            /// <summary>
            /// Locked because the machine's thread appends while a test may enumerate the list.
            /// </summary>
            private void Record(string call)
            {
                lock (Calls)
                {
                    Calls.Add(call);
                }
            }
        }

        private static TestFsm StartFsm()
        {
            TestFsm fsm = new TestFsm();
            fsm.Start();
            return fsm;
        }

        // A waitable event posted last: FIFO order means everything posted before it has been processed.
        private static void Drain(TestFsm fsm)
        {
            // No state of TestFsm has a PowerSuspend transition, so the marker always ends in
            // OnDefault after everything queued before it.
            FsmWaitableEvent marker = new FsmEventPowerSuspend();
            fsm.PostQueuedEvent(marker);
            Assert.True(marker.ProcessIndicator.WaitOne(Wait));
        }

        /// <summary>
        /// Example: "error2" calls SetFailureGoingToErrorState2, giving RemoteSessionLoggedOut and
        /// the log Logon error2, leave Initial-&gt;RemoteSessionLoggedOut, entry
        /// RemoteSessionLoggedOut&lt;-Initial, any RemoteSessionLoggedOut&lt;-Initial, default
        /// PowerSuspend.
        /// </summary>
        [Theory]
        [InlineData("success", "ConsoleLoggedOn")]
        [InlineData("error", "ConsoleLoggedOut")]
        [InlineData("error1", "ConsoleLoggedOut")]
        [InlineData("error2", "RemoteSessionLoggedOut")]
        [InlineData("fail", "Initial")]
        [InlineData("none", "Initial")]
        [InlineData("throw", "Initial")]
        public void TransitionResultPicksTheTarget(string outcome, string expectedState)
        {
            using (TestFsm fsm = StartFsm())
            {
                fsm.PostQueuedEvent(new FsmEventLogon(outcome, "DOMAIN"));
                Drain(fsm);

                Assert.Equal(expectedState, fsm.CurrentStateName);
                List<string> expected = new List<string> { "Logon " + outcome };
                // A transition that stays in Initial runs no leave, entry or any handlers, so only
                // the handler's own entry is expected.
                if (expectedState != "Initial")
                {
                    expected.Add("leave Initial->" + expectedState);
                    expected.Add("entry " + expectedState + "<-Initial");
                    expected.Add("any " + expectedState + "<-Initial");
                }
                // The marker event has no transition in the state reached: it goes to the default one.
                expected.Add("default PowerSuspend");
                Assert.Equal(expected, fsm.Calls);
            }
        }

        [Fact]
        public void EventWithoutTransitionGoesToDefaultAndStays()
        {
            using (TestFsm fsm = StartFsm())
            {
                // Initial has no Lock transition, so the event only reaches OnDefault.
                fsm.PostQueuedEvent(new FsmEvent(EventIds.Lock));
                Drain(fsm);

                Assert.Equal("Initial", fsm.CurrentStateName);
                Assert.Equal(new[] { "default Lock", "default PowerSuspend" }, fsm.Calls);
            }
        }

        [Fact]
        public void ProcessIndicatorIsSetAfterEntryHandlersAndWhenHandlerThrows()
        {
            using (TestFsm fsm = StartFsm())
            {
                // A UserSid of "throw" makes OnPreLogon throw before it sets any result.
                FsmEventPreLogon failing = new FsmEventPreLogon("throw");
                fsm.PostQueuedEvent(failing);
                Assert.True(failing.ProcessIndicator.WaitOne(Wait));
                Assert.Equal((int)StateIdsEnum.Initial, fsm.CurrentStateEnumIndex);

                // The machine's thread survived the exception; the next event runs its entry handler before the signal.
                FsmEventPreLogon preLogon = new FsmEventPreLogon("S-1-5-21-1");
                fsm.PostQueuedEvent(preLogon);
                Assert.True(preLogon.ProcessIndicator.WaitOne(Wait));
                Assert.Equal("ConsoleLoggedOn", fsm.CurrentStateName);
                Assert.Contains("any ConsoleLoggedOn<-Initial", fsm.Calls);
            }
        }

        [Fact]
        public void DiscardedEventIsSkippedButSignalled()
        {
            using (TestFsm fsm = StartFsm())
            {
                // Reset must come before posting CtrlAltDel, or the handler could pass the gate
                // before the resume event is discarded.
                fsm.Gate.Reset();
                fsm.PostQueuedEvent(new FsmEvent(EventIds.CtrlAltDel));   // blocks the machine on the gate
                FsmEventPowerResume resume = new FsmEventPowerResume();
                fsm.PostQueuedEvent(resume);

                // The machine is blocked on Gate, so the resume event is still queued here; it is
                // found by its enum index and marked discarded.
                foreach (FsmEvent pending in fsm.Pending())
                {
                    if (pending.EnumIndex == (int)EventIdsEnum.PowerResume)
                    {
                        pending.Discard();
                    }
                }
                fsm.Gate.Set();

                // The discarded event's handler never runs, yet its ProcessIndicator is still set,
                // so this wait does not time out.
                Assert.True(resume.ProcessIndicator.WaitOne(Wait));
                Assert.Equal("Initial", fsm.CurrentStateName);
                Assert.DoesNotContain("PowerResume", fsm.Calls);
            }
        }

        [Fact]
        public void StopFromOwnHandlerSignalsLaterEventsAndStartRunsAgain()
        {
            using (TestFsm fsm = StartFsm())
            {
                // The handler stops its own machine (as DestroyWinFsm does from a session machine's handler).
                FsmEventShutdown stop = new FsmEventShutdown(false);
                FsmEventPowerResume pending = new FsmEventPowerResume();
                fsm.PostQueuedEvent(stop);
                fsm.PostQueuedEvent(pending);
                Assert.True(stop.ProcessIndicator.WaitOne(Wait));
                // A zero timeout: the later event must already be signalled by the time the stop
                // event's signal is seen.
                Assert.True(pending.ProcessIndicator.WaitOne(0));
                Assert.Equal("Final", fsm.CurrentStateName);
                Assert.DoesNotContain("PowerResume", fsm.Calls);

                // Stopped: a waitable event is dropped and signalled at once.
                FsmEventPowerResume dropped = new FsmEventPowerResume();
                fsm.PostQueuedEvent(dropped);
                // Once stopped, posting a waitable event signals it at once, with no wait needed.
                Assert.True(dropped.ProcessIndicator.WaitOne(0));

                // Restart on the same instance; the drained marker proves the queue runs again.
                fsm.Start();
                Drain(fsm);
                Assert.Equal("default PowerSuspend", fsm.Calls[fsm.Calls.Count - 1]);
            }
        }

        [Fact]
        public void TraceLevelsFilterIntoTheFileListener()
        {
            string path = Path.GetTempFileName();
            // MaxLevel is static and shared, so it is saved here and restored in finally.
            FunctionTraceLevel savedMax = FunctionTrace.MaxLevel;
            FileTraceListener listener = new FileTraceListener(path, (uint)FunctionTraceLevel.Info);
            Trace.Listeners.Add(listener);
            try
            {
                // With MaxLevel at Detailed and the file at Info, a message needs to pass both:
                // Warning and the default level do, Detailed passes only the first, and
                // VeryVerbose neither.
                FunctionTrace.MaxLevel = FunctionTraceLevel.Detailed;
                FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Info);
                trace.Log(FunctionTraceLevel.Warning, "marker-warning {0}", 1);
                trace.Log("marker-default-level");
                trace.Log(FunctionTraceLevel.Detailed, "marker-detailed");   // passes MaxLevel, above the file's level
                trace.Log(FunctionTraceLevel.VeryVerbose, "marker-veryverbose");
                trace.Except(new PorticaException("marker-exception"));
                // The first Exit writes the "<-
                // FoundationTests.TraceLevelsFilterIntoTheFileListener" line; the second one adds
                // nothing to the file.
                trace.Exit();
                trace.Exit("marker-second-exit");

                // At Alert, Error is filtered out, while the assertions expect Override to get
                // through anyway.
                FunctionTrace.MaxLevel = FunctionTraceLevel.Alert;
                trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Info);
                trace.Log(FunctionTraceLevel.Error, "marker-error-above-max");
                trace.Log(FunctionTraceLevel.Override, "marker-override");
                trace.Dispose();

                // Event-log events reach the trace through the EventProvider stand-in.
                FunctionTrace.MaxLevel = FunctionTraceLevel.Info;
                ObrotroProvider.EventWriteEventSessionCreated(7, 2);
                ObrotroProvider.EventWriteErrorServiceFailedToStart("marker-event");
            }
            finally
            {
                // Restoring the level and removing the listener in finally keeps a failed assert
                // from leaking trace settings into other tests.
                FunctionTrace.MaxLevel = savedMax;
                Trace.Listeners.Remove(listener);
                listener.Dispose();
            }

            // The file is read only after the listener has been removed and disposed, outside the
            // try.
            string text = File.ReadAllText(path);
            File.Delete(path);
            Assert.Contains("marker-warning 1", text);
            Assert.Contains("marker-default-level", text);
            Assert.Contains("marker-exception", text);
            Assert.Contains("<- FoundationTests.TraceLevelsFilterIntoTheFileListener", text);
            Assert.DoesNotContain("marker-detailed", text);
            Assert.DoesNotContain("marker-veryverbose", text);
            Assert.DoesNotContain("marker-second-exit", text);
            Assert.DoesNotContain("marker-error-above-max", text);
            Assert.Contains("marker-override", text);
            Assert.Contains("id 29: 7, 2", text);
            Assert.Contains("id 20: marker-event", text);
        }
    }
}
