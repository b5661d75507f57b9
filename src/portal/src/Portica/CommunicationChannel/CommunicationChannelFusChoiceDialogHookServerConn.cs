/*
 * Serves one FusChoiceDialogHook pipe client. When connected it registers with the facade and
 * posts a read; each completed read is forwarded to FusChoiceDialogHookReceiveMessage and a new
 * read is posted, so one read is pending at a time. When disconnecting it unregisters; write
 * completions need no handling.
 */
using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;
using System.Reflection;

namespace Obrotro.Portica
{
    class FusChoiceDialogHookServerConn : CommunicationChannelServerConn
    {
        #region Constructors
        /// <summary>
        /// The constructor without NPServer builds the template instance passed to NPServer.
        /// </summary>
        public FusChoiceDialogHookServerConn(CommunicationChannelsFacade communicationChannelsFacade)
        : base(communicationChannelsFacade)
        {
        }

        public FusChoiceDialogHookServerConn(CommunicationChannelsFacade communicationChannelsFacade, NPServer npServer)
        : base(communicationChannelsFacade, npServer)
        {
        }

        /// <summary>
        /// Creates the per-server connection, sharing this instance's facade.
        /// </summary>
        public override NPServerConnection Clone(NPServer npServer)
        {
            return (new FusChoiceDialogHookServerConn(CommunicationChannelsFacade, npServer));
        }
        #endregion
        #region NPServerConnection Overrides
        public override void OnConnectedIO(IOContext ioContext)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // The facade learns of the connection before the first read is posted, so any message
            // it then receives comes from a registered connection.
            CommunicationChannelsFacade.FusChoiceDialogHookRegister(this);

            ReadMessage(new Message());

            functionTrace.Exit();
        }

        public override void OnReadMessage(Message message)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            CommunicationChannelsFacade.FusChoiceDialogHookReceiveMessage(this, message);

            // Allocating a new Message keeps the one already handed to the facade from being
            // reused.
            ReadMessage(new Message());

            functionTrace.Exit();
        }

        public override void OnWriteMessage(Message message)
        {
        }

        public override void OnDisconnectingIO(IOContext ioContext)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            CommunicationChannelsFacade.FusChoiceDialogHookUnregister(this);

            functionTrace.Exit();
        }
        #endregion
    }
}
