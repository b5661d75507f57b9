/*
 * Waitable state-machine event signalling a power suspend; it carries no data.
 */
using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    internal class FsmEventPowerSuspend : FsmWaitableEvent
    {
        public FsmEventPowerSuspend()
            : base(EventIds.PowerSuspend)
        {
        }
    }
}
