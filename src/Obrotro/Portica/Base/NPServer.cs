/*
 * Accepts clients on one pipe name and gives each client its own connection object.
 * StartAcceptingConnections fills _pendingAccepts with asynchronous waits. OnAcceptCompleted runs
 * on the I/O callback thread: it takes the finished instance off that list, posts a replacement,
 * clones the prototype for the client and posts Connected to the IOCompletionPort. Stop clears
 * _accepting, disposes the waiting instances and closes the listed connections, which leave
 * _connections through RemoveConnection. The lock _lock guards both lists, _accepting and the
 * PipeSecurity.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Reflection;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica.Base
{
    /// <summary>
    /// A named pipe server. It keeps a number of pipe instances waiting for clients (each accepted client
    /// is replaced by a new waiting instance, so there is no cap on clients), and serves each client with a
    /// clone of its prototype connection. The pipes are byte streams that carry length-prefixed messages,
    /// because Mono has no message-mode pipes. Where the platform cannot put an ACL on a pipe (Mono), the
    /// PipeSecurity is only kept.
    /// </summary>
    public class NPServer
    {
        #region Data Members
        /// <summary>
        /// In and out buffer size requested for each pipe instance, in bytes.
        /// </summary>
        private const int BufferSize = 4096;

        // Mono refuses a PipeSecurity on a pipe (PlatformNotSupportedException), and trying it leaves the pipe's
        // socket bound, so the ACL is only used on Windows.
        private static readonly bool _pipeSecuritySupported = (Environment.OSVersion.Platform == PlatformID.Win32NT);

        private readonly IOCompletionPort _ioCompletionPort;
        private readonly NPServerConnection _prototype;
        private readonly string _pipeName;
        private readonly PipeSecurity _pipeSecurity;
        private readonly object _lock = new object();
        /// <summary>
        /// Instances still waiting for a client; only these get later ACL changes from
        /// ApplyPipeSecurity.
        /// </summary>
        private readonly List<NamedPipeServerStream> _pendingAccepts = new List<NamedPipeServerStream>();
        /// <summary>
        /// Connections made by OnAcceptCompleted; Stop closes a snapshot of them.
        /// </summary>
        private readonly List<NPServerConnection> _connections = new List<NPServerConnection>();
        /// <summary>
        /// Set under _lock; a completion that finds it false disposes its pipe instead of serving
        /// the client.
        /// </summary>
        private bool _accepting;
        #endregion
        #region Constructors
        public NPServer(IOCompletionPort ioCompletionPort, NPServerConnection prototype, string pipeName, PipeSecurity pipeSecurity)
        {
            _ioCompletionPort = ioCompletionPort;
            _prototype = prototype;
            _pipeName = pipeName;
            _pipeSecurity = pipeSecurity;
        }
        #endregion
        #region Public Methods
        /// <summary>
        /// Starts accepting clients, with the given number of pipe instances waiting at any time.
        /// </summary>
        public void StartAcceptingConnections(int pendingAccepts)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Completions also post accepts under this lock, so they cannot change _pendingAccepts
            // while this batch is added.
            lock (_lock)
            {
                _accepting = true;
                for (int i = 0; i < pendingAccepts; i++)
                {
                    // With pendingAccepts 3, three instances wait; when a client takes one, its
                    // completion posts a replacement, so three still wait beside one connection.
                    PostAccept();
                }
            }

            functionTrace.Exit("PipeName: {0} PendingAccepts: {1}", _pipeName, pendingAccepts);
        }

        /// <summary>
        /// Stops accepting clients and closes every connection (each then disconnects).
        /// </summary>
        public void Stop()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            NPServerConnection[] connections;
            lock (_lock)
            {
                _accepting = false;
                foreach (NamedPipeServerStream pipe in _pendingAccepts)
                {
                    pipe.Dispose();
                }
                _pendingAccepts.Clear();
                // The loop below then runs without the lock while disconnecting connections remove
                // themselves from _connections.
                connections = _connections.ToArray();
            }

            foreach (NPServerConnection connection in connections)
            {
                // Close only disposes the pipe; OnDisconnectingIO and RemoveConnection follow
                // later on a completion-port thread.
                connection.Close();
            }

            functionTrace.Exit("PipeName: {0} Connections closed: {1}", _pipeName, connections.Length);
        }

        public void AddPipeSecurityAccessRule(PipeAccessRule rule)
        {
            lock (_lock)
            {
                // The shared PipeSecurity also reaches instances CreatePipe makes later, but pipes
                // already connected to a client keep their ACL.
                _pipeSecurity.AddAccessRule(rule);
                ApplyPipeSecurity();
            }
        }

        public void RemovePipeSecurityAccessRule(PipeAccessRule rule)
        {
            lock (_lock)
            {
                _pipeSecurity.RemoveAccessRule(rule);
                ApplyPipeSecurity();
            }
        }
        #endregion
        #region Internal Methods
        internal string PipeName
        {
            get
            {
                return (_pipeName);
            }
        }

        internal IOCompletionPort IOCompletionPort
        {
            get
            {
                return (_ioCompletionPort);
            }
        }

        internal void RemoveConnection(NPServerConnection connection)
        {
            lock (_lock)
            {
                _connections.Remove(connection);
            }
        }
        #endregion
        #region Helpers
        /// <summary>
        /// Must run under _lock, since it changes _pendingAccepts.
        /// </summary>
        private void PostAccept()
        {
            NamedPipeServerStream pipe = CreatePipe();
            _pendingAccepts.Add(pipe);
            pipe.BeginWaitForConnection(OnAcceptCompleted, pipe);
        }

        private NamedPipeServerStream CreatePipe()
        {
            if (_pipeSecuritySupported)
            {
                // MaxAllowedServerInstances lets as many instances of the one name exist as the
                // waiting and connected pipes need.
                return (new NamedPipeServerStream(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                                                  PipeTransmissionMode.Byte, PipeOptions.Asynchronous, BufferSize, BufferSize, _pipeSecurity));
            }

            return (new NamedPipeServerStream(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                                              PipeTransmissionMode.Byte, PipeOptions.Asynchronous, BufferSize, BufferSize));
        }

        private void ApplyPipeSecurity()
        {
            // On Mono nothing is applied, and the rule only stays in _pipeSecurity.
            if (_pipeSecuritySupported)
            {
                foreach (NamedPipeServerStream pipe in _pendingAccepts)
                {
                    pipe.SetAccessControl(_pipeSecurity);
                }
            }
        }

        private void OnAcceptCompleted(IAsyncResult asyncResult)
        {
            NamedPipeServerStream pipe = (NamedPipeServerStream)asyncResult.AsyncState;
            NPServerConnection connection;

            lock (_lock)
            {
                // Once it is off the list, a later Stop will not dispose this instance again;
                // after a Stop the list is already empty.
                _pendingAccepts.Remove(pipe);
                try
                {
                    // Throws when the wait did not end in a connection, for example after Stop
                    // disposed the instance; the instance is then dropped.
                    pipe.EndWaitForConnection(asyncResult);
                }
                catch (Exception)
                {
                    pipe.Dispose();
                    pipe = null;
                }

                // A replacement is posted even after a failed wait, so the number waiting stays as
                // given; if posting throws, it is logged and one fewer instance waits.
                if (_accepting)
                {
                    try
                    {
                        PostAccept();
                    }
                    catch (Exception exception)
                    {
                        FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
                        functionTrace.Log(FunctionTraceLevel.Error, "Failed to wait for another client on pipe: {0}", _pipeName);
                        functionTrace.Except(exception);
                        functionTrace.Exit();
                    }
                }
                else if (pipe != null)
                {
                    pipe.Dispose();
                    pipe = null;
                }

                if (pipe == null)
                {
                    return;
                }

                // Cloned and listed under the lock, so a Stop coming after it finds this
                // connection in its snapshot and closes it.
                connection = _prototype.Clone(this);
                _connections.Add(connection);
            }

            // Connected stores the pipe and runs OnConnectedIO on a completion-port worker,
            // outside the lock.
            _ioCompletionPort.Post(() => connection.Connected(pipe));
        }
        #endregion
    }
}
