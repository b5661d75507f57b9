/*
 * Waitable state-machine event tagged with the SwitchToRemoteSessionFusAccept id. It carries the
 * FusChoiceDialogNotificationType passed to the constructor, read back through NotificationType.
 */
using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    internal class FsmEventSwitchToRemoteSessionFusAccept : FsmWaitableEvent
    {
        private FusChoiceDialogNotificationType _notificationType;

        public FsmEventSwitchToRemoteSessionFusAccept(FusChoiceDialogNotificationType notificationType)
            : base(EventIds.SwitchToRemoteSessionFusAccept)
        {
            _notificationType = notificationType;
        }

        public FusChoiceDialogNotificationType NotificationType
        {
            get { return _notificationType; }
        }
    }
}
