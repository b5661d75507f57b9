namespace Obrotro.Portica.Base
{
    /// <summary>
    /// The user's answer in the fast user switching choice dialog (MsgFusChoiceDialogNotificationReq).
    /// </summary>
    public enum FusChoiceDialogNotificationType
    {
        Accept = 0,
        Refuse = 1,
        Timeout = 2,
    }
}
