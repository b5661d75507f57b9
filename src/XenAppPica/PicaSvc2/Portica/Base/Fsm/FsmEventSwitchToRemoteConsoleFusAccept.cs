/*
 * Waitable state-machine event tagged with the SwitchToRemoteConsoleFusAccept id. It carries the
 * FusChoiceDialogNotificationType passed to the constructor, read back through NotificationType.
 */
using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    internal class FsmEventSwitchToRemoteConsoleFusAccept : FsmWaitableEvent
    {
        private FusChoiceDialogNotificationType _notificationType;

        public FsmEventSwitchToRemoteConsoleFusAccept(FusChoiceDialogNotificationType notificationType)
            : base(EventIds.SwitchToRemoteConsoleFusAccept)
        {
            _notificationType = notificationType;
        }

        public FusChoiceDialogNotificationType NotificationType
        {
            get { return _notificationType; }
        }
    }
}
