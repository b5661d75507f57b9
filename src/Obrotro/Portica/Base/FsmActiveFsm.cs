using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica.Base
{
    /// <summary>
    /// An active state machine: one background thread per instance takes the posted events first in, first out
    /// and runs them through the current state's transition table.
    /// - With a transition for the event: the handler runs with a fresh FsmTransitionResult; success goes to the
    ///   first target, error state (1) to the second, error state 2 to the third; a plain failure, or no decision,
    ///   stays. Going to a target (also the same state) runs the old state's leave handler, the new state's entry
    ///   handler, then AnyStateEntryHandler.
    /// - Without one: the state's default transition runs and the machine stays.
    /// A waitable event's ProcessIndicator is set after all that, and also when the event was discarded, a handler
    /// threw (the machine stays and keeps running), the machine was not running, or it stopped.
    /// </summary>
    public abstract class FsmActiveFsm : IDisposable
    {
        private const int DefaultStopTimeoutMilliseconds = 5000;

        private readonly string _name;
        private readonly object _lock = new object();
        private readonly Queue<FsmEvent> _queue = new Queue<FsmEvent>();
        private readonly Dictionary<FsmStateId, FsmState> _states = new Dictionary<FsmStateId, FsmState>();
        private volatile FsmState _currentState;
        private Thread _thread;
        private int _generation;
        private bool _running;
        private bool _disposed;

        protected FsmActiveFsm(string name)
        {
            _name = name;
        }

        public string Name
        {
            get { return _name; }
        }

        public string CurrentStateName
        {
            get
            {
                FsmState state = _currentState;
                return state == null ? string.Empty : state.Name;
            }
        }

        public int CurrentStateEnumIndex
        {
            get
            {
                FsmState state = _currentState;
                return state == null ? -1 : state.EnumIndex;
            }
        }

        protected AnyStateEntryHandler AnyStateEntryHandler { get; set; }

        public abstract void InitializeStates();

        protected void AddState(FsmState state)
        {
            lock (_lock)
            {
                _states[state.Id] = state;
            }
        }

        /// <summary>
        /// Sets the current state, without running any handler. Used while building the states and after Start,
        /// to put the machine where an existing session already is.
        /// </summary>
        protected void SetInitialState(FsmStateId id)
        {
            lock (_lock)
            {
                FsmState state;
                if (!_states.TryGetValue(id, out state))
                {
                    throw new ArgumentException("No state " + id + " in " + _name);
                }
                _currentState = state;
            }
        }

        /// <summary>
        /// Starts the machine's thread. Builds the states first if InitializeStates has not run yet.
        /// Starting a stopped machine again works; starting a running one does nothing.
        /// </summary>
        public virtual void Start()
        {
            bool initialize;
            lock (_lock)
            {
                if (_running)
                {
                    return;
                }
                initialize = _states.Count == 0;
            }

            if (initialize)
            {
                InitializeStates();
            }

            lock (_lock)
            {
                if (_running)
                {
                    return;
                }
                _running = true;
                int generation = ++_generation;
                _thread = new Thread(() => Run(generation));
                _thread.IsBackground = true;
                _thread.Name = _name;
                _thread.Start();
            }
        }

        public virtual void Stop()
        {
            Stop(DefaultStopTimeoutMilliseconds);
        }

        /// <summary>
        /// Stops the machine: the pending events are dropped (waitable ones are signalled) and the thread ends after
        /// the event it is processing. Waits up to millisecondsTimeout for the thread, unless called on it.
        /// </summary>
        public virtual void Stop(int millisecondsTimeout)
        {
            StopThread(millisecondsTimeout);
        }

        private void StopThread(int millisecondsTimeout)
        {
            Thread thread;
            FsmEvent[] pending;
            lock (_lock)
            {
                if (!_running)
                {
                    return;
                }
                _running = false;
                _generation++;
                thread = _thread;
                _thread = null;
                pending = _queue.ToArray();
                _queue.Clear();
                Monitor.PulseAll(_lock);
            }

            foreach (FsmEvent evt in pending)
            {
                SignalProcessed(evt);
            }

            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join(millisecondsTimeout);
            }
        }

        /// <summary>
        /// Queues an event and returns at once. Events posted while the machine is not running are dropped.
        /// </summary>
        public void PostQueuedEvent(FsmEvent e)
        {
            lock (_lock)
            {
                if (_running)
                {
                    _queue.Enqueue(e);
                    Monitor.Pulse(_lock);
                    return;
                }
            }

            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Warning);
            trace.Log(FunctionTraceLevel.Warning, "{0} is not running: event {1} dropped", _name, e);
            SignalProcessed(e);
            trace.Exit();
        }

        /// <summary>
        /// A snapshot of the events waiting in the queue.
        /// </summary>
        protected FsmEvent[] EventsToArray()
        {
            lock (_lock)
            {
                return _queue.ToArray();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;
                if (disposing)
                {
                    StopThread(DefaultStopTimeoutMilliseconds);
                }
            }
        }

        private void Run(int generation)
        {
            while (true)
            {
                FsmEvent evt;
                lock (_lock)
                {
                    while (_generation == generation && _queue.Count == 0)
                    {
                        Monitor.Wait(_lock);
                    }
                    if (_generation != generation)
                    {
                        return;
                    }
                    evt = _queue.Dequeue();
                }

                try
                {
                    if (!evt.IsDiscarded)
                    {
                        Process(evt);
                    }
                }
                catch (Exception ex)
                {
                    FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Error);
                    trace.Log(FunctionTraceLevel.Error, "{0}: event {1} in state {2} failed", _name, evt, CurrentStateName);
                    trace.Except(ex);
                    trace.Exit();
                }
                finally
                {
                    SignalProcessed(evt);
                }
            }
        }

        private void Process(FsmEvent evt)
        {
            FsmState current = _currentState;
            if (current == null)
            {
                throw new InvalidOperationException(_name + " has no current state");
            }

            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose,
                "{0}: event {1} in state {2}", _name, evt, current.Name);

            StateTransitionHandler handler;
            FsmState[] targets;
            if (!current.TryGetTransition(evt.Id, out handler, out targets))
            {
                if (current.DefaultTransition != null)
                {
                    current.DefaultTransition(evt, new FsmTransitionResult());
                }
                trace.Exit("default transition");
                return;
            }

            FsmTransitionResult result = new FsmTransitionResult();
            if (handler != null)
            {
                handler(evt, result);
            }

            int index = result.TargetIndex;
            if (index < 0)
            {
                trace.Exit("failure: stays in {0}", current.Name);
                return;
            }
            if (index >= targets.Length)
            {
                throw new InvalidOperationException(string.Format("{0}: state {1} has no target {2} for event {3}",
                    _name, current.Name, index, evt));
            }

            FsmState next = targets[index];
            if (current.LeaveHandler != null)
            {
                current.LeaveHandler(evt, next);
            }

            lock (_lock)
            {
                _currentState = next;
            }

            if (next.EntryHandler != null)
            {
                next.EntryHandler(evt, current);
            }

            AnyStateEntryHandler anyStateEntryHandler = AnyStateEntryHandler;
            if (anyStateEntryHandler != null)
            {
                anyStateEntryHandler(evt, next, current);
            }
            trace.Exit("{0} -> {1}", current.Name, next.Name);
        }

        private static void SignalProcessed(FsmEvent evt)
        {
            FsmWaitableEvent waitable = evt as FsmWaitableEvent;
            if (waitable != null)
            {
                waitable.ProcessIndicator.Set();
            }
        }
    }
}
