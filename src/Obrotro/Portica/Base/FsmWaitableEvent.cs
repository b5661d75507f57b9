using System.Threading;

namespace Obrotro.Portica.Base
{
    /// <summary>
    /// An event whose poster can wait until the machine is done with it: ProcessIndicator is set after the
    /// transition and entry handlers ran, or when the event was discarded, dropped, failed, or the machine stopped.
    /// </summary>
    public class FsmWaitableEvent : FsmEvent
    {
        private readonly ManualResetEvent _processIndicator = new ManualResetEvent(false);

        public FsmWaitableEvent(FsmEventId id)
            : base(id)
        {
        }

        public ManualResetEvent ProcessIndicator
        {
            get { return _processIndicator; }
        }
    }
}
