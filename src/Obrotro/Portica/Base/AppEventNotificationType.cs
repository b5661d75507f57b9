namespace Obrotro.Portica.Base
{
    /// <summary>
    /// What an ICA interface client reports about a seamless application (MsgNotifyAppEvent).
    /// </summary>
    public enum AppEventNotificationType
    {
        AppLaunchCompleted = 0,
        AppKilled = 1,
    }
}
