/*
 * Serves one DvcController pipe client. Connecting registers the connection with the facade and
 * starts a read; each completed read is forwarded to DvcControllerReceiveMessage before the next
 * read is posted, so one read is pending at a time. Disconnecting unregisters it, and completed
 * writes are ignored.
 */
using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;
using System.Reflection;

namespace Obrotro.Portica
{
    class DvcControllerServerConn : CommunicationChannelServerConn
    {
        #region Constructors
        public DvcControllerServerConn(CommunicationChannelsFacade communicationChannelsFacade)
        : base(communicationChannelsFacade)
        {
        }

        public DvcControllerServerConn(CommunicationChannelsFacade communicationChannelsFacade, NPServer npServer)
        : base(communicationChannelsFacade, npServer)
        {
        }

        /// <summary>
        /// Factory used from the NPServer side: a new connection for npServer carrying the same
        /// facade reference.
        /// </summary>
        public override NPServerConnection Clone(NPServer npServer)
        {
            return (new DvcControllerServerConn(CommunicationChannelsFacade, npServer));
        }
        #endregion
        #region NPServerConnection Overrides
        public override void OnConnectedIO(IOContext ioContext)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Registration precedes the first read, so the facade knows this connection before any
            // message from it is forwarded.
            CommunicationChannelsFacade.DvcControllerRegister(this);

            ReadMessage(new Message());

            functionTrace.Exit();
        }

        public override void OnReadMessage(Message message)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            CommunicationChannelsFacade.DvcControllerReceiveMessage(this, message);

            ReadMessage(new Message());

            functionTrace.Exit();
        }

        /// <summary>
        /// Writes need no follow-up; the read loop continues on its own.
        /// </summary>
        public override void OnWriteMessage(Message message)
        {
        }

        public override void OnDisconnectingIO(IOContext ioContext)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            CommunicationChannelsFacade.DvcControllerUnregister(this);

            functionTrace.Exit();
        }
        #endregion
    }
}
