/*
 * Serves one SessionAgent pipe client. On connect it registers with the facade and posts a read;
 * each completed read is passed to SessionAgentReceiveMessage and then a new read is posted, so
 * one read is pending at a time. On disconnect it unregisters, and write completions are ignored.
 */
using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;
using System.Reflection;

namespace Obrotro.Portica
{
    class SessionAgentServerConn : CommunicationChannelServerConn
    {
        #region Constructors
        /// <summary>
        /// Builds the template connection that the SessionAgent server hands to NPServer.
        /// </summary>
        public SessionAgentServerConn(CommunicationChannelsFacade communicationChannelsFacade)
        : base(communicationChannelsFacade)
        {
        }

        public SessionAgentServerConn(CommunicationChannelsFacade communicationChannelsFacade, NPServer npServer)
        : base(communicationChannelsFacade, npServer)
        {
        }

        /// <summary>
        /// Returns a connection bound to npServer that shares this instance's facade.
        /// </summary>
        public override NPServerConnection Clone(NPServer npServer)
        {
            return (new SessionAgentServerConn(CommunicationChannelsFacade, npServer));
        }
        #endregion
        #region NPServerConnection Overrides
        public override void OnConnectedIO(IOContext ioContext)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Registering first means the facade already holds the connection when its first
            // message is forwarded.
            CommunicationChannelsFacade.SessionAgentRegister(this);

            ReadMessage(new Message());

            functionTrace.Exit();
        }

        public override void OnReadMessage(Message message)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            CommunicationChannelsFacade.SessionAgentReceiveMessage(this, message);

            // A fresh Message per read keeps the one just passed to the facade from being reused.
            ReadMessage(new Message());

            functionTrace.Exit();
        }

        public override void OnWriteMessage(Message message)
        {
        }

        public override void OnDisconnectingIO(IOContext ioContext)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            CommunicationChannelsFacade.SessionAgentUnregister(this);

            functionTrace.Exit();
        }
        #endregion
    }
}
