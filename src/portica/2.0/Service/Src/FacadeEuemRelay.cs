using System.Reflection;

using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    #region EuemRelayFacade

    /// <summary>
    /// Implements EUEM specific message handling.
    /// </summary>
    internal class EuemRelayFacade : CommunicationChannelFacade<EuemRelayServerConn>
    {
        #region Constructors

        /// <summary>
        /// Default constructor.
        /// </summary>
        public EuemRelayFacade()
        {
        }

        #endregion

        #region Other Methods

        /// <summary>
        /// Processing for connection (must provide for config facade as not taken care of in base class)
        /// </summary>
        public override void ProcessConnectionRegistered(CommunicationChannelServerConn connection, int sessionId)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            ft.Exit();
        }

        /// <summary>
        /// Processes the receipt of the specified message.
        /// </summary>
        public override void ProcessReceiveMessage(CommunicationChannelServerConn connection, Message message)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            ft.Exit();
        }

        #endregion
    }

    #endregion
}
