namespace Obrotro.GroupPolicy.Accessors
{
    /// <summary>
    /// Lock types of the native policy API; cast to LockSetting.
    /// </summary>
    public enum SettingLockType
    {
        LOCKED = LockSetting.Lock,
    }
}
