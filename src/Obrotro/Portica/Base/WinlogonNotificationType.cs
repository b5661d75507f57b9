namespace Obrotro.Portica.Base
{
    /// <summary>
    /// The winlogon event the winlogon hook reports (MsgWinlogonNotificationReq).
    /// </summary>
    public enum WinlogonNotificationType
    {
        PreLogon = 0,
        PreLogoff = 1,
        ShutdownReboot = 2,
        ShutdownPowerOff = 3,
    }
}
