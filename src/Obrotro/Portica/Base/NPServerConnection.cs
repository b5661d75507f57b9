using System;
using System.IO.Pipes;
using System.Reflection;
using System.Threading;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica.Base
{
    /// <summary>
    /// One client connection of an NPServer. The server clones its prototype connection for every client it
    /// accepts. Each completed I/O calls back, on an IOCompletionPort worker thread: OnConnectedIO once,
    /// OnReadMessage for each message read by ReadMessage, OnDisconnectingIO once at the end of the stream.
    /// </summary>
    public abstract class NPServerConnection
    {
        #region Data Members
        private readonly NPServer _npServer;
        private readonly object _writeLock = new object();
        private NamedPipeServerStream _pipe;
        private int _disconnecting;
        #endregion
        #region Constructors
        /// <summary>
        /// The prototype connection handed to the NPServer.
        /// </summary>
        protected NPServerConnection()
        {
        }

        /// <summary>
        /// A connection of an accepted client.
        /// </summary>
        protected NPServerConnection(NPServer npServer)
        {
            _npServer = npServer;
        }
        #endregion
        #region Callbacks
        public abstract NPServerConnection Clone(NPServer npServer);

        public virtual void OnConnectedIO(IOContext ioContext)
        {
        }

        public abstract void OnReadMessage(Message message);

        public virtual void OnWriteMessage(Message message)
        {
        }

        public virtual void OnDisconnectingIO(IOContext ioContext)
        {
        }
        #endregion
        #region Public Methods
        /// <summary>
        /// Posts the read of the next message. When it is complete, OnReadMessage gets it as the subtype
        /// registered for its type id, or as the given buffer carrying only the header if none is registered.
        /// </summary>
        public void ReadMessage(Message buffer)
        {
            BeginRead(new IOContext(buffer));
        }

        /// <summary>
        /// Writes one message to the client; callable from any thread. Throws when the client is gone.
        /// </summary>
        public void WriteMessage(Message message)
        {
            byte[] frame = MessageSerializer.ToFrame(message);

            lock (_writeLock)
            {
                if (_pipe == null)
                {
                    throw new InvalidOperationException("The connection is not connected");
                }
                _pipe.Write(frame, 0, frame.Length);
                _pipe.Flush();
            }

            OnWriteMessage(message);
        }
        #endregion
        #region Internal Methods
        /// <summary>
        /// Called on a worker thread once the server has accepted the client on this pipe instance.
        /// </summary>
        internal void Connected(NamedPipeServerStream pipe)
        {
            _pipe = pipe;
            OnConnectedIO(new IOContext(null));
        }

        /// <summary>
        /// Closes the pipe; the pending read then ends and the connection disconnects.
        /// </summary>
        internal void Close()
        {
            NamedPipeServerStream pipe = _pipe;
            if (pipe != null)
            {
                pipe.Dispose();
            }
        }
        #endregion
        #region Helpers
        private void BeginRead(IOContext ioContext)
        {
            try
            {
                _pipe.BeginRead(ioContext.Buffer, ioContext.Offset, ioContext.Buffer.Length - ioContext.Offset, OnReadCompleted, ioContext);
            }
            catch (Exception)
            {
                Disconnect(ioContext);
            }
        }

        private void OnReadCompleted(IAsyncResult asyncResult)
        {
            IOContext ioContext = (IOContext)asyncResult.AsyncState;
            int bytesRead;

            try
            {
                bytesRead = _pipe.EndRead(asyncResult);
                if (bytesRead > 0)
                {
                    ioContext.Offset += bytesRead;
                    if (ioContext.Offset < ioContext.Buffer.Length)
                    {
                        BeginRead(ioContext);
                    }
                    else if (!ioContext.IsPayload)
                    {
                        ioContext.StartPayload();
                        BeginRead(ioContext);
                    }
                    else
                    {
                        _npServer.IOCompletionPort.Post(() => CompleteRead(ioContext));
                    }
                    return;
                }
            }
            catch (Exception)
            {
            }

            Disconnect(ioContext);
        }

        private void CompleteRead(IOContext ioContext)
        {
            Message message;
            try
            {
                message = MessageSerializer.FromPayload(ioContext.Buffer, ioContext.Message);
            }
            catch (Exception exception)
            {
                FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
                functionTrace.Log(FunctionTraceLevel.Error, "Discarding a message that cannot be read on pipe: {0}", _npServer.PipeName);
                functionTrace.Except(exception);
                functionTrace.Exit();
                ReadMessage(ioContext.Message);
                return;
            }

            OnReadMessage(message);
        }

        private void Disconnect(IOContext ioContext)
        {
            if (Interlocked.Exchange(ref _disconnecting, 1) == 0)
            {
                _npServer.IOCompletionPort.Post(() =>
                {
                    try
                    {
                        OnDisconnectingIO(ioContext);
                    }
                    finally
                    {
                        lock (_writeLock)
                        {
                            _pipe.Dispose();
                            _pipe = null;
                        }
                        _npServer.RemoveConnection(this);
                    }
                });
            }
        }
        #endregion
    }
}
