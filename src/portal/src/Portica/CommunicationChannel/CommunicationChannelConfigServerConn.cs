/*
 * Handles one client of the config pipe. On connect it registers itself with the facade and posts
 * a read; each completed read is handed to ConfigReceiveMessage and then another read is posted,
 * so one read is pending at a time. On disconnect it unregisters. Completed writes need no action.
 */
using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;
using System.Reflection;

namespace Obrotro.Portica
{
    class ConfigServerConn : CommunicationChannelServerConn
    {
        #region Constructors
        /// <summary>
        /// Used for the template instance handed to NPServer; it calls the base constructor that
        /// takes no NPServer.
        /// </summary>
        public ConfigServerConn(CommunicationChannelsFacade communicationChannelsFacade)
        : base(communicationChannelsFacade)
        {
        }

        public ConfigServerConn(CommunicationChannelsFacade communicationChannelsFacade, NPServer npServer)
        : base(communicationChannelsFacade, npServer)
        {
        }

        /// <summary>
        /// Produces a connection tied to npServer that shares this instance's facade.
        /// </summary>
        public override NPServerConnection Clone(NPServer npServer)
        {
            return (new ConfigServerConn(CommunicationChannelsFacade, npServer));
        }
        #endregion
        #region NPServerConnection Overrides
        public override void OnConnectedIO(IOContext ioContext)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            CommunicationChannelsFacade.ConfigRegister(this);

            ReadMessage(new Message());

            functionTrace.Exit();
        }

        public override void OnReadMessage(Message message)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            CommunicationChannelsFacade.ConfigReceiveMessage(this, message);

            // A new Message is allocated for the next read so the one just passed to the facade is
            // not reused by it.
            ReadMessage(new Message());

            functionTrace.Exit();
        }

        public override void OnWriteMessage(Message message)
        {
        }

        public override void OnDisconnectingIO(IOContext ioContext)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            CommunicationChannelsFacade.ConfigUnregister(this);

            functionTrace.Exit();
        }
        #endregion
    }
}
