/*
 * Handles one IcaIface pipe client. Connecting registers it with the facade and posts the first
 * read; each completed read is handed to IcaIfaceReceiveMessage, then another read is posted,
 * keeping one read pending. Disconnecting unregisters it, and completed writes are ignored.
 */
using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;
using System.Reflection;

namespace Obrotro.Portica
{
    class IcaIfaceServerConn : CommunicationChannelServerConn
    {
        #region Constructors
        public IcaIfaceServerConn(CommunicationChannelsFacade communicationChannelsFacade)
        : base(communicationChannelsFacade)
        {
        }

        public IcaIfaceServerConn(CommunicationChannelsFacade communicationChannelsFacade, NPServer npServer)
        : base(communicationChannelsFacade, npServer)
        {
        }

        /// <summary>
        /// Builds the connection for npServer, passing along the same facade.
        /// </summary>
        public override NPServerConnection Clone(NPServer npServer)
        {
            return (new IcaIfaceServerConn(CommunicationChannelsFacade, npServer));
        }
        #endregion
        #region NPServerConnection Overrides
        public override void OnConnectedIO(IOContext ioContext)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Registration comes before the first read so the facade knows the sender of any
            // forwarded message.
            CommunicationChannelsFacade.IcaIfaceRegister(this);

            ReadMessage(new Message());

            functionTrace.Exit();
        }

        public override void OnReadMessage(Message message)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            CommunicationChannelsFacade.IcaIfaceReceiveMessage(this, message);

            // A new Message per read keeps the message just given to the facade from being reused.
            ReadMessage(new Message());

            functionTrace.Exit();
        }

        public override void OnWriteMessage(Message message)
        {
        }

        public override void OnDisconnectingIO(IOContext ioContext)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            CommunicationChannelsFacade.IcaIfaceUnregister(this);

            functionTrace.Exit();
        }
        #endregion
    }
}
