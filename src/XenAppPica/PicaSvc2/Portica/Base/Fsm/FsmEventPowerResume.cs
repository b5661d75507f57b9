/*
 * Waitable state-machine event signalling a power resume; it carries no data.
 */
using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    internal class FsmEventPowerResume : FsmWaitableEvent
    {
        public FsmEventPowerResume()
            : base(EventIds.PowerResume)
        {
        }
    }
}
