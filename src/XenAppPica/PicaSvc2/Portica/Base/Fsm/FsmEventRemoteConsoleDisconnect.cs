/*
 * Non-waitable state-machine event for a remote console disconnect that carries the BROKENCLASS
 * reason given at construction, read back through Reason.
 */
using Obrotro.Portica.ICA;
using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    internal class FsmEventRemoteConsoleDisconnect : FsmEvent
    {
        private BROKENCLASS _reason;

        public FsmEventRemoteConsoleDisconnect(BROKENCLASS reason)
            : base(EventIds.RemoteConsoleDisconnect)
        {
            _reason = reason;
        }

        public BROKENCLASS Reason
        {
            get { return _reason; }
        }
    }
}
