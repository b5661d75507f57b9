namespace Obrotro.Portica.Base
{
    /// <summary>
    /// An event posted to an FsmActiveFsm. A discarded event is skipped when its turn comes.
    /// </summary>
    public class FsmEvent
    {
        private readonly FsmEventId _id;
        private volatile bool _discarded;

        public FsmEvent(FsmEventId id)
        {
            _id = id;
        }

        public FsmEventId Id
        {
            get { return _id; }
        }

        public int EnumIndex
        {
            get { return _id.EnumIndex; }
        }

        public bool IsDiscarded
        {
            get { return _discarded; }
        }

        public void Discard()
        {
            _discarded = true;
        }

        public override string ToString()
        {
            return _id.Name;
        }
    }
}
