/*
 * Starts each queued callback on a new dedicated background thread instead of a pooled one, and
 * keeps the live threads in a list guarded by _lock. Each thread removes itself from the list when
 * its callback ends, whether it returns normally or throws; an exception is logged through
 * FunctionTrace and goes no further. Shutdown sets a flag that makes later QueueUserWorkItem calls
 * return false, then joins the threads that were running, all within one shared deadline.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Runs each work item on its own background thread (the items are long-running loops, such as a listener's
    /// accept loop, that would starve the system pool). Shutdown refuses new items and waits, bounded, for the running ones.
    /// </summary>
    public class CustomThreadPool
    {
        private const int ShutdownWaitMilliseconds = 5000;

        private readonly object _lock = new object();
        private readonly List<Thread> _threads = new List<Thread>();
        private bool _shutdown;

        public bool QueueUserWorkItem(WaitCallback callback)
        {
            lock (_lock)
            {
                if (_shutdown || callback == null)
                {
                    return false;
                }

                // The variable is declared and set to null before the lambda so that the lambda
                // can capture it. The finally block then uses it to remove this exact Thread from
                // _threads.
                Thread thread = null;
                thread = new Thread(() =>
                {
                    try
                    {
                        callback(null);
                    }
                    catch (Exception exception)
                    {
                        FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
                        functionTrace.Except(exception);
                        functionTrace.Exit();
                    }
                    finally
                    {
                        lock (_lock)
                        {
                            _threads.Remove(thread);
                        }
                    }
                });
                thread.IsBackground = true;
                thread.Name = "CustomThreadPool";
                // The thread is added under the same lock before Start. Its finally block also
                // needs _lock to call Remove, so the Remove can never run before this Add.
                _threads.Add(thread);
                thread.Start();
                return true;
            }
        }

        public void Shutdown()
        {
            Thread[] running;
            lock (_lock)
            {
                _shutdown = true;
                running = _threads.ToArray();
            }

            // A single deadline covers all the joins. For example, if the first Join takes 3 s,
            // the next one gets at most 2 s, so Shutdown waits about 5 s in total rather than 5 s
            // per thread.
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(ShutdownWaitMilliseconds);
            foreach (Thread thread in running)
            {
                // This skips the calling thread when Shutdown runs inside a work item; joining
                // itself would just spend the remaining time.
                if (thread == Thread.CurrentThread)
                {
                    continue;
                }
                TimeSpan left = deadline - DateTime.UtcNow;
                thread.Join(left > TimeSpan.Zero ? left : TimeSpan.Zero);
            }
        }
    }
}
