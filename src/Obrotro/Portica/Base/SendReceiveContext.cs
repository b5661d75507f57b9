using System.Threading;

namespace Obrotro.Portica.Base
{
    /// <summary>
    /// One request sent by the service and the response it waits for: the response's receiver sets
    /// MessageToReceive and signals the Synchronizer.
    /// </summary>
    public class SendReceiveContext
    {
        #region Data Members
        private readonly int _linkedId;
        private readonly Message _messageToSend;
        private readonly ManualResetEvent _synchronizer = new ManualResetEvent(false);
        private Message _messageToReceive;
        #endregion
        #region Constructors
        public SendReceiveContext(int linkedId, Message messageToSend)
        {
            _linkedId = linkedId;
            _messageToSend = messageToSend;
        }
        #endregion
        #region Public Properties
        public int LinkedId
        {
            get
            {
                return (_linkedId);
            }
        }

        public Message MessageToSend
        {
            get
            {
                return (_messageToSend);
            }
        }

        public Message MessageToReceive
        {
            get
            {
                return (_messageToReceive);
            }
            set
            {
                _messageToReceive = value;
            }
        }

        public EventWaitHandle Synchronizer
        {
            get
            {
                return (_synchronizer);
            }
        }
        #endregion
    }
}
