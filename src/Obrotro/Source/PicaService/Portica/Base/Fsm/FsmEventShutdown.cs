/*
 * Waitable state-machine event for shutdown that keeps whether the shutdown is a reboot.
 */
using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    internal class FsmEventShutdown : FsmWaitableEvent
    {
        private bool _reboot;

        public FsmEventShutdown(bool reboot)
            : base(EventIds.Shutdown)
        {
            _reboot = reboot;
        }
    }
}
