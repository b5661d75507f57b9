/*
 * Handles one client of the EuemRelay pipe. A new connection registers with the facade and posts
 * its first read; every completed read goes to EuemRelayReceiveMessage and is followed by a fresh
 * read, keeping one read pending. On disconnect the connection unregisters, and write completions
 * are ignored.
 */
using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;
using System.Reflection;

namespace Obrotro.Portica
{
    class EuemRelayServerConn : CommunicationChannelServerConn
    {
        #region Constructors
        public EuemRelayServerConn(CommunicationChannelsFacade communicationChannelsFacade)
        : base(communicationChannelsFacade)
        {
        }

        public EuemRelayServerConn(CommunicationChannelsFacade communicationChannelsFacade, NPServer npServer)
        : base(communicationChannelsFacade, npServer)
        {
        }

        /// <summary>
        /// Gives NPServer a new connection for npServer that reuses this object's facade.
        /// </summary>
        public override NPServerConnection Clone(NPServer npServer)
        {
            return (new EuemRelayServerConn(CommunicationChannelsFacade, npServer));
        }
        #endregion
        #region NPServerConnection Overrides
        public override void OnConnectedIO(IOContext ioContext)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Registering before the first read ensures the facade has the connection when its
            // first message is forwarded.
            CommunicationChannelsFacade.EuemRelayRegister(this);

            ReadMessage(new Message());

            functionTrace.Exit();
        }

        public override void OnReadMessage(Message message)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            CommunicationChannelsFacade.EuemRelayReceiveMessage(this, message);

            // A fresh Message keeps the one just handed to the facade from being reused by this
            // read.
            ReadMessage(new Message());

            functionTrace.Exit();
        }

        public override void OnWriteMessage(Message message)
        {
        }

        public override void OnDisconnectingIO(IOContext ioContext)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            CommunicationChannelsFacade.EuemRelayUnregister(this);

            functionTrace.Exit();
        }
        #endregion
    }
}
