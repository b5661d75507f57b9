/*
 * Handles one filter pipe connection. On connect it registers with the facade and posts a read,
 * and each completed read is forwarded and followed by a new read, so one read stays outstanding.
 * On disconnect it unregisters. Writes need no follow-up.
 */
using System.Reflection;
using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    internal class SSOnCpFilterServerConn : CommunicationChannelServerConn
    {
        public SSOnCpFilterServerConn(CommunicationChannelsFacade communicationChannelsFacade) : base(communicationChannelsFacade)
        {
        }

        public SSOnCpFilterServerConn(CommunicationChannelsFacade communicationChannelsFacade, NPServer npServer)
            : base(communicationChannelsFacade, npServer)
        {
        }

        /// <summary>
        /// The copy is bound to npServer and keeps this instance's facade, so every accepted pipe
        /// reports to the same facade.
        /// </summary>
        public override NPServerConnection Clone(NPServer npServer)
        {
            return new SSOnCpFilterServerConn(CommunicationChannelsFacade, npServer);
        }

        public override void OnConnectedIO(IOContext ioContext)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            CommunicationChannelsFacade.AuthenticatorFilterRegister(this);
            ReadMessage(new Message());
            ft.Exit();
        }

        public override void OnReadMessage(Message message)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            CommunicationChannelsFacade.AuthenticatorFilterReceiveMessage(this, message);
            // Posting a new read keeps the loop running; without it the connection would stop
            // receiving after one message.
            ReadMessage(new Message());
            ft.Exit();
        }

        public override void OnWriteMessage(Message message)
        {
        }

        public override void OnDisconnectingIO(IOContext ioContext)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            CommunicationChannelsFacade.AuthenticatorFilterUnregister(this);
            ft.Exit();
        }
    }
}
