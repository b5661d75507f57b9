/*
 * Runs queued Action callbacks on a set of background worker threads that share one first-in,
 * first-out queue guarded by _queueLock, using Monitor wait and pulse. Start raises the worker
 * count to the requested number (at least one) and clears the stopping flag. Post enqueues a
 * callback and wakes one worker unless stopping is set. Stop sets the flag, wakes every worker and
 * joins each with its own timeout. Workers keep draining the queue after Stop and exit only once
 * it is empty; a callback's exception is logged and the worker moves on to the next item.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica.Base
{
    /// <summary>
    /// The worker threads that drive the named pipe I/O: every completed accept, read and disconnect of the
    /// pipe servers is queued here and handled, first in first out, on one of the workers. Stop lets the
    /// workers finish what is queued.
    /// </summary>
    public class IOCompletionPort
    {
        #region Data Members
        private const int StopTimeoutMilliseconds = 5000;

        private readonly object _queueLock = new object();
        private readonly Queue<Action> _completions = new Queue<Action>();
        private readonly List<Thread> _workerThreads = new List<Thread>();
        private bool _stopping;
        #endregion
        #region Public Methods
        public void Start(int workerThreads)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            lock (_queueLock)
            {
                _stopping = false;
                // The loop starts at the current count, so a repeated Start only adds the missing
                // workers. For example, with 2 running, Start(4) creates "worker 2" and "worker
                // 3". Start(0) or a negative count still ensures one worker.
                for (int i = _workerThreads.Count; i < Math.Max(1, workerThreads); i++)
                {
                    Thread workerThread = new Thread(ProcessCompletions);
                    workerThread.IsBackground = true;
                    workerThread.Name = "IOCompletionPort worker " + i;
                    _workerThreads.Add(workerThread);
                    workerThread.Start();
                }
                functionTrace.Log("Worker threads: {0}", _workerThreads.Count);
            }

            functionTrace.Exit();
        }

        public void Stop()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            Thread[] workerThreads;
            lock (_queueLock)
            {
                _stopping = true;
                workerThreads = _workerThreads.ToArray();
                // The list is cleared under the lock, so a later Start counts from zero and
                // creates a full new set of workers.
                _workerThreads.Clear();
                // PulseAll, not Pulse, so that every waiting worker rechecks _stopping; a single
                // Pulse would leave the others blocked until their join timed out.
                Monitor.PulseAll(_queueLock);
            }

            foreach (Thread workerThread in workerThreads)
            {
                // Skipping the current thread lets Stop be called from inside a completion without
                // waiting on itself. Each Join has its own 5 s timeout, so with three stuck
                // workers Stop can take about 15 s.
                if (workerThread != Thread.CurrentThread && !workerThread.Join(StopTimeoutMilliseconds))
                {
                    functionTrace.Log(FunctionTraceLevel.Warning, "{0} did not stop in time", workerThread.Name);
                }
            }

            functionTrace.Exit();
        }
        #endregion
        #region Internal Methods
        /// <summary>
        /// Queues a completed I/O for a worker thread.
        /// </summary>
        internal void Post(Action completion)
        {
            lock (_queueLock)
            {
                // Once Stop has set the flag, posted completions are dropped without running, and
                // the caller is not told.
                if (!_stopping)
                {
                    _completions.Enqueue(completion);
                    Monitor.Pulse(_queueLock);
                }
            }
        }
        #endregion
        #region Helpers
        private void ProcessCompletions()
        {
            while (true)
            {
                Action completion;
                lock (_queueLock)
                {
                    while (_completions.Count == 0 && !_stopping)
                    {
                        Monitor.Wait(_queueLock);
                    }
                    // The wait ends either with work queued or with stopping set. An empty queue
                    // here can only mean stopping, so a worker exits only after the backlog is
                    // drained.
                    if (_completions.Count == 0)
                    {
                        return;
                    }
                    completion = _completions.Dequeue();
                }

                try
                {
                    // This runs outside the lock, so a slow completion does not block Post or the
                    // other workers.
                    completion();
                }
                catch (Exception exception)
                {
                    FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
                    functionTrace.Except(exception);
                    functionTrace.Exit();
                }
            }
        }
        #endregion
    }
}
