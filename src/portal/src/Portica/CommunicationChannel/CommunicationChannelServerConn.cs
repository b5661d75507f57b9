/*
 * Base class for the per-channel pipe connections: it stores the facade that each subclass
 * forwards registrations and messages to, and a session id that stays at InvalidSessionId until a
 * caller assigns one.
 */
using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    abstract class CommunicationChannelServerConn : NPServerConnection
    {
        #region Data Members
        private CommunicationChannelsFacade _communicationChannelsFacade;
        /// <summary>
        /// Starts at -1 so a connection with no assigned session can be told apart from a real
        /// session id.
        /// </summary>
        private int _sessionId = CommunicationChannelsConstants.InvalidSessionId;
        #endregion
        #region Constructors
        /// <summary>
        /// Calls NPServerConnection's parameterless constructor; the channel servers use this form
        /// for their template connection.
        /// </summary>
        public CommunicationChannelServerConn(CommunicationChannelsFacade communicationChannelsFacade)
        {
            _communicationChannelsFacade = communicationChannelsFacade;
        }

        /// <summary>
        /// Used by Clone overrides so the new connection is attached to npServer through the base
        /// constructor.
        /// </summary>
        public CommunicationChannelServerConn(CommunicationChannelsFacade communicationChannelsFacade, NPServer npServer)
        : base(npServer)
        {
            _communicationChannelsFacade = communicationChannelsFacade;
        }
        #endregion
        #region Public Properties
        public CommunicationChannelsFacade CommunicationChannelsFacade
        {
            get
            {
                return (_communicationChannelsFacade);
            }
        }

        public int SessionId
        {
            get
            {
                return (_sessionId);
            }
            // No validation: any int, including -1, can be stored.
            set
            {
                _sessionId = value;
            }
        }
        #endregion
    }
}
