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
        private readonly ManualResetEvent _synchronizer = new ManualResetEvent(false);
        private Message _messageToReceive;
        #endregion
        #region Constructors
        public SendReceiveContext(int linkedId)
        {
            _linkedId = linkedId;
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
