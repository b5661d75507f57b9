/*
 * Tracks client connections from helper processes by session id and lets callers wait until a
 * session's client connects or disconnects, with one subclass for each kind of connection. A
 * connection is added to a plain list through Register, but it is only bound to a session id once
 * its identity message arrives through ReceiveMessage. That binding sets the session's registered
 * event and resets its unregistered event. Unregister does the reverse. Get*WaitHandle creates an
 * event for a session on first request, so a waiter can ask for it before or after the client
 * connects. Each of the four collections has its own lock object.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    /// <summary>
    /// A Facade for handling different types of communication channels belonging to any of the defined processes we support
    /// communicating with.
    /// </summary>
    abstract class CommunicationChannelFacade<T> : IDisposable where T : CommunicationChannelServerConn
    {
        /// <summary>
        /// Message type number that ReceiveMessage treats as the client identity message; any other
        /// type goes to ProcessReceiveMessage.
        /// </summary>
        const int ClientIdentificationMessageType = 1001;
        /// <summary>
        /// Session id that Unregister treats as never bound, so no per-session maps are touched for
        /// such a connection.
        /// </summary>
        const int InvalidSessionId = -1;

        /// <summary>
        /// Construct a new instance.
        /// </summary>
        public CommunicationChannelFacade()
        {
        }

        /// <summary>
        /// Finalize method, will call Dispose(false).
        /// </summary>
        ~CommunicationChannelFacade()
        {
            // Runs only when Dispose() was never called (Dispose() suppresses finalization), so
            // the events are not closed from the finalizer thread.
            Dispose(false);
        }

        /// <summary>
        /// Free up resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Internal disposal of the remaining wait handles.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Events are closed only on the first explicit dispose; a second Dispose call or the
            // finalizer path leaves them alone.
            if (!_alreadyDisposed)
            {
                if (disposing)
                {
                    foreach (KeyValuePair<int, ManualResetEvent> kvp in _sessionId2RegisteredEvents)
                    {
                        kvp.Value.Close();
                    }

                    foreach (KeyValuePair<int, ManualResetEvent> kvp in _sessionId2UnregisteredEvents)
                    {
                        kvp.Value.Close();
                    }
                }
            }
            _alreadyDisposed = true;
        }

        /// <summary>
        /// Function to check if an instance is already disposed.
        /// </summary>
        public bool AlreadyDisposed
        {
            get
            {
                return _alreadyDisposed;
            }
        }

        /// <summary>
        /// Called by ReceiveMessage after the connection is bound to sessionId and before the
        /// registered and unregistered events change state.
        /// </summary>
        public abstract void ProcessConnectionRegistered(CommunicationChannelServerConn connection, int sessionId);

        /// <summary>
        /// Receives every message whose type is not the client identity type.
        /// </summary>
        public abstract void ProcessReceiveMessage(CommunicationChannelServerConn connection, Message message);

        /// <summary>
        /// True only while a connection is bound to sessionId, which lasts from its identity
        /// message until Unregister.
        /// </summary>
        public virtual bool IsRegistered(int sessionId)
        {
            bool isRegistered;

            lock (this._sessionId2ConnectionsLock)
            {
                isRegistered = _sessionId2Connections.ContainsKey(sessionId);
            }

            return isRegistered;
        }

        public virtual WaitHandle GetRegisteredWaitHandle(int sessionId)
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            WaitHandle waitHandle = null;

            lock (this._sessionId2RegisteredEventsLock)
            {
                // Reuses the existing event so that all waiters for one session share a single
                // handle and see the same Set or Reset.
                if (_sessionId2RegisteredEvents.ContainsKey(sessionId))
                {
                    waitHandle = (WaitHandle)_sessionId2RegisteredEvents[sessionId];
                }
                else
                {
                    // A new event starts unsignaled even when the session is already bound;
                    // ReceiveMessage only sets it when an identity message arrives, so it is set
                    // after the next identity message for that session.
                    var registeredEvent = new ManualResetEvent(false);
                    _sessionId2RegisteredEvents.Add(sessionId, registeredEvent);
                    waitHandle = (WaitHandle)registeredEvent;
                }
            }

            trace.Exit();
            return waitHandle;
        }

        public virtual WaitHandle GetUnregisteredWaitHandle(int sessionId)
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            WaitHandle waitHandle = null;

            lock (this._sessionId2UnregisteredEventsLock)
            {
                if (_sessionId2UnregisteredEvents.ContainsKey(sessionId))
                {
                    waitHandle = (WaitHandle)_sessionId2UnregisteredEvents[sessionId];
                }
                else
                {
                    ManualResetEvent unregisteredEvent = null;
                    // IsRegistered takes the connections lock while this method holds the
                    // unregistered-events lock; code that nests these two locks the other way
                    // round could deadlock.
                    if (IsRegistered(sessionId))
                    {
                        unregisteredEvent = new ManualResetEvent(false);
                    }
                    else
                    {
                        // Starts signaled when no connection is bound, so a wait on session 3 with
                        // no client returns at once; for a bound session it stays unsignaled until
                        // Unregister sets it.
                        unregisteredEvent = new ManualResetEvent(true);
                    }
                    _sessionId2UnregisteredEvents.Add(sessionId, unregisteredEvent);
                    waitHandle = (WaitHandle)unregisteredEvent;
                }
            }

            trace.Exit();
            return waitHandle;
        }

        /// <summary>
        /// Send a message to the process in question.
        /// </summary>
        public virtual void SendMessage(int sessionId, Message message)
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            CommunicationChannelServerConn connection;

            lock (_sessionId2ConnectionsLock)
            {
                // A session with no bound connection is silently skipped; the message is not
                // queued for a later connection.
                if (_sessionId2Connections.ContainsKey(sessionId))
                {
                    connection = _sessionId2Connections[sessionId];
                    // Write failures are only traced, so a caller cannot tell whether the message
                    // was delivered.
                    try
                    {
                        connection.WriteMessage(message);
                    }
                    catch (Exception e)
                    {
                        trace.Except(e);
                    }
                }
            }

            trace.Exit();
        }

        public virtual void ReceiveMessage(T connection, Message message)
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            //
            // The very first message is expected to be a MsgClientIdentity.
            //
            if (message.MessageType == ClientIdentificationMessageType)
            {
                // The identity message carries the session id the connection belongs to, and every
                // later per-session lookup uses that id.
                MsgClientIdentity msg = message as Obrotro.Portica.Base.MsgClientIdentity;
                int sessionId = msg.SessionId;

                // Add the new connection to the mapping.
                lock (this._sessionId2ConnectionsLock)
                {
                    // A second identity message for the same session replaces the earlier
                    // connection in the map; the earlier connection stays in the list until it is
                    // unregistered.
                    if (_sessionId2Connections.ContainsKey(sessionId))
                    {
                        trace.Log(FunctionTraceLevel.Error, "Found duplicate connection sessionId: {0} => remove prior connection", sessionId);
                        _sessionId2Connections.Remove(sessionId);
                    }
                    _sessionId2Connections.Add(sessionId, connection);

                    // Need to reset as it is a new connection now according to a new stream.
                    ((CommunicationChannelServerConn)connection).SessionId = sessionId;
                }

                // Runs outside the connections lock, after the map is updated, so the handler
                // already sees the session as registered.
                ProcessConnectionRegistered((CommunicationChannelServerConn)connection, sessionId);
                // Publish that the client has registered.
                lock (this._sessionId2RegisteredEventsLock)
                {
                    // just set the signal for the registered events when the connection is processed...
                    // we may or may not receive any other messages.
                    if (_sessionId2RegisteredEvents.ContainsKey(sessionId))
                    {
                        ManualResetEvent registeredEvent = _sessionId2RegisteredEvents[sessionId];
                        registeredEvent.Set();
                    }
                    else
                    {
                        // Created already signaled so that a later GetRegisteredWaitHandle caller
                        // does not wait for a client that has already connected.
                        ManualResetEvent registeredEvent = new ManualResetEvent (true);
                        _sessionId2RegisteredEvents.Add (sessionId, registeredEvent);
                    }
                }

                // Reset the unregistered event
                lock (this._sessionId2UnregisteredEventsLock)
                {
                    if (_sessionId2UnregisteredEvents.ContainsKey(sessionId))
                    {
                        ManualResetEvent unregisteredEvent = _sessionId2UnregisteredEvents[sessionId];
                        unregisteredEvent.Reset();
                    }
                    else
                    {
                        // Created unsignaled because the session now has a live connection.
                        ManualResetEvent unregisteredEvent = new ManualResetEvent(false);
                        _sessionId2UnregisteredEvents.Add(sessionId, unregisteredEvent);
                    }
                }
            }
            else
            {
                // Non-identity messages go to the subclass without any check that the connection
                // has identified itself first.
                ProcessReceiveMessage((CommunicationChannelServerConn)connection, message);
            }

            trace.Exit();
        }

        /// <summary>
        /// Register the connection.
        /// </summary>
        public virtual void Register(T connection)
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            lock (_connectionsLock)
            {
                // A List allows the same connection to be added twice; Unregister's Remove drops
                // only the first match.
                _connections.Add(connection);
                trace.Log("Number of registered connections (after adding): {0}", _connections.Count);
            }

            trace.Exit();
        }

        /// <summary>
        /// Un-register the connection.
        /// </summary>
        public virtual void Unregister(T connection)
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            lock (_connectionsLock)
            {
                // Removal from the list happens first and does not depend on whether the
                // connection ever sent an identity message.
                _connections.Remove(connection);
                trace.Log("Number of registered connections (after removing): {0}", _connections.Count);
            }

            lock (this._sessionId2ConnectionsLock)
            {
                // Each of the three blocks rereads the session id under its own lock, so the
                // connection map and the two event maps are updated in separate steps.
                int sessionId = ((CommunicationChannelServerConn)connection).SessionId;
                if (sessionId != InvalidSessionId)
                {
                    if (_sessionId2Connections.ContainsKey(sessionId))
                    {
                        _sessionId2Connections.Remove(sessionId);
                    }
                    else
                    {
                        trace.Log(FunctionTraceLevel.Error, "Failed to find connection with sessionId: {0}", sessionId);
                    }
                }
                else
                {
                    trace.Log(FunctionTraceLevel.Error, "Connection with uninitialized sessionId (InvalidSessionId)");
                }
            }

            lock (this._sessionId2RegisteredEventsLock)
            {
                int sessionId = ((CommunicationChannelServerConn)connection).SessionId;
                if (sessionId != InvalidSessionId)
                {
                    if (_sessionId2RegisteredEvents.ContainsKey(sessionId))
                    {
                        ManualResetEvent registeredEvent = _sessionId2RegisteredEvents[sessionId];
                        // Resetting rather than removing keeps the same handle, so a waiter
                        // holding it blocks again until the session's next identity message.
                        registeredEvent.Reset();
                    }
                    else
                    {
                        trace.Log(FunctionTraceLevel.Error, "Failed to find registered event with sessionId: {0}", sessionId);
                    }
                }
                else
                {
                    trace.Log(FunctionTraceLevel.Error, "Connection with uninitialized sessionId (InvalidSessionId)");
                }
            }

            lock (this._sessionId2UnregisteredEventsLock)
            {
                int sessionId = ((CommunicationChannelServerConn)connection).SessionId;

                if (sessionId != InvalidSessionId)
                {
                    if (_sessionId2UnregisteredEvents.ContainsKey(sessionId))
                    {
                        ManualResetEvent unregisteredEvent = _sessionId2UnregisteredEvents[sessionId];
                        // Signals anyone waiting for this session's client to go away; the event
                        // stays signaled until a new identity message resets it.
                        unregisteredEvent.Set();
                    }
                    else
                    {
                        trace.Log(FunctionTraceLevel.Error, "Failed to find unregistered event with sessionId: {0}", sessionId);
                    }
                }
                else
                {
                    trace.Log(FunctionTraceLevel.Error, "Connection with uninitialized sessionId (InvalidSessionId)");
                }
            }

            trace.Exit();
        }

        /// <summary>
        /// Remove the registered event by its session id; useful for when the session logs off.
        /// </summary>
        public virtual void RemoveRegisteredEvent(int sessionId)
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            lock (_sessionId2RegisteredEventsLock)
            {
                ManualResetEvent regEvent = null;
                // After the event is removed, the next GetRegisteredWaitHandle for this session
                // creates a fresh unsignaled event.
                if (_sessionId2RegisteredEvents.TryGetValue(sessionId, out regEvent))
                {
                    trace.Log(FunctionTraceLevel.Verbose, "Removing RegisteredEvent for sessionId: {0}", sessionId);
                    _sessionId2RegisteredEvents.Remove(sessionId);
                    // Disposed here under the lock; a handle obtained earlier from
                    // GetRegisteredWaitHandle refers to this same disposed event.
                    regEvent.Dispose();
                }
                else
                {
                    trace.Log(FunctionTraceLevel.Verbose, "Unable to find RegisteredEvent for sessionId: {0}", sessionId);
                }
            }
            trace.Exit();
        }

        /// <summary>
        /// Remove the unregistered event by its session id; useful for when the session logs off.
        /// </summary>
        public virtual void RemoveUnregisteredEvent(int sessionId)
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            lock (_sessionId2UnregisteredEventsLock)
            {
                ManualResetEvent unregEvent = null;
                if (_sessionId2UnregisteredEvents.TryGetValue(sessionId, out unregEvent))
                {
                    trace.Log(FunctionTraceLevel.Verbose, "Removing UnregisteredEvent for sessionId: {0}", sessionId);
                    _sessionId2UnregisteredEvents.Remove(sessionId);
                    // A later GetUnregisteredWaitHandle for this session creates a new event,
                    // signaled or not depending on whether a connection is bound at that moment.
                    unregEvent.Dispose();
                }
                else
                {
                    trace.Log(FunctionTraceLevel.Verbose, "Unable to find UnregisteredEvent for sessionId: {0}", sessionId);
                }
            }

            trace.Exit();
        }

        /// <summary>
        /// Set by Dispose(bool) to stop the event collections from being closed twice.
        /// </summary>
        bool _alreadyDisposed = false;
        readonly object _connectionsLock = new object();
        /// <summary>
        /// Every connection passed to Register, whether or not it has sent an identity message yet.
        /// </summary>
        List<T> _connections = new List<T>();
        readonly object _sessionId2ConnectionsLock = new object();
        /// <summary>
        /// Session id to the connection most recently identified for it; SendMessage and
        /// IsRegistered read this map.
        /// </summary>
        Dictionary<int, T> _sessionId2Connections = new Dictionary<int, T>();
        readonly object _sessionId2RegisteredEventsLock = new object();
        /// <summary>
        /// Session id to an event that is signaled while a client for that session is connected; it
        /// is created by GetRegisteredWaitHandle or ReceiveMessage.
        /// </summary>
        Dictionary<int, ManualResetEvent> _sessionId2RegisteredEvents = new Dictionary<int, ManualResetEvent>();
        readonly object _sessionId2UnregisteredEventsLock = new object();
        /// <summary>
        /// Session id to an event that is signaled while no client is connected for that session.
        /// </summary>
        Dictionary<int, ManualResetEvent> _sessionId2UnregisteredEvents = new Dictionary<int, ManualResetEvent>();
    }

    /// <summary>
    /// Connections of the SSOnCpServerConn type; on registration the facade tells the
    /// SessionManager singleton which session's client has connected, and it ignores all other
    /// messages.
    /// </summary>
    class AuthenticatorFacade : CommunicationChannelFacade<SSOnCpServerConn>
    {
        /// <summary>
        /// Construct a new instance.
        /// </summary>
        public AuthenticatorFacade()
        {
        }

        public override void ProcessConnectionRegistered(CommunicationChannelServerConn connection, int sessionId)
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // Called after the session's connection is mapped but before its registered event is
            // set.
            Singleton<SessionManager>.Instance.ProcessAuthenticatorRegistered(sessionId);
            trace.Exit();
        }

        /// <summary>
        /// Messages other than the identity message are accepted and dropped without logging.
        /// </summary>
        public override void ProcessReceiveMessage(CommunicationChannelServerConn connection, Message message)
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            trace.Exit();
        }
    }

    /// <summary>
    /// Same flow as AuthenticatorFacade for SSOnSCardCpServerConn connections, reporting to the
    /// SessionManager's smart card registration handler instead.
    /// </summary>
    class SCardAuthenticatorFacade : CommunicationChannelFacade<SSOnSCardCpServerConn>
    {
        /// <summary>
        /// Construct a new instance.
        /// </summary>
        public SCardAuthenticatorFacade()
        {
        }

        public override void ProcessConnectionRegistered(CommunicationChannelServerConn connection, int sessionId)
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            Singleton<SessionManager>.Instance.ProcessSCardAuthenticatorRegistered(sessionId);
            trace.Exit();
        }

        public override void ProcessReceiveMessage(CommunicationChannelServerConn connection, Message message)
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            trace.Exit();
        }
    }

    /// <summary>
    /// SSOnCpFilterServerConn connections need no registration action; the only message they act on
    /// is the brokered remote session ticket, which is passed to the SessionManager.
    /// </summary>
    class AuthenticatorFilterFacade : CommunicationChannelFacade<SSOnCpFilterServerConn>
    {
        /// <summary>
        /// Message type number that ProcessReceiveMessage dispatches to
        /// ProcessBrokeredRemoteSessionTicket; any other type is logged as an error.
        /// </summary>
        const int BrokeredRemoteSessionTicketMessageType = 5122;

        /// <summary>
        /// Construct a new instance.
        /// </summary>
        public AuthenticatorFilterFacade()
        {
        }

        public override void ProcessConnectionRegistered(CommunicationChannelServerConn connection, int sessionId)
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            trace.Exit();
        }

        public override void ProcessReceiveMessage(CommunicationChannelServerConn connection, Message message)
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            if (message.MessageType == BrokeredRemoteSessionTicketMessageType)
            {
                // The type number alone does not guarantee the runtime class, so a failed cast is
                // logged below instead of dereferenced.
                var brokeredRemoteSessionTicket = message as Obrotro.Portica.Base.MsgBrokeredRemoteSessionTicket;
                if (brokeredRemoteSessionTicket != null)
                {
                    int sessionId = brokeredRemoteSessionTicket.SessionId;
                    string ticket1 = brokeredRemoteSessionTicket.Ticket1;
                    string ticket2 = brokeredRemoteSessionTicket.Ticket2;
                    // Only the session id is logged, not the two ticket strings.
                    trace.Log("Received MsgBrokeredRemoteSessionTicket with sessionId: {0}",
                        sessionId);
                    // Exceptions from SessionManager are traced and swallowed, so the receive path
                    // returns normally to its caller.
                    try
                    {
                        Singleton<SessionManager>.Instance.ProcessBrokeredRemoteSessionTicket(sessionId, ticket1, ticket2);
                    }
                    catch (Exception e)
                    {
                        trace.Except(e);
                    }
                }
                else
                {
                    // Logs both the type number and the actual runtime type to show a mismatch
                    // between them.
                    trace.Log(FunctionTraceLevel.Error, "Received message of message type: {0} within invalid runtime object of type: {1}", 
                        message.MessageType, message.GetType());
                }
            }
            else
            {
                // Any type other than the ticket message is logged and then dropped.
                trace.Log(FunctionTraceLevel.Error, "Received unexpected message of message type: {0}", message.MessageType);
            }
            trace.Exit();
        }
    }
}
