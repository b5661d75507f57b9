namespace Obrotro.GroupPolicy.Accessors
{
    /// <summary>
    /// How a policy accessor locks the policy store while reading (kept by the accessor; the registry store needs no lock).
    /// </summary>
    public enum LockSetting
    {
        NoLock = 0,
        Lock = 1,
        Shared = 2,
        Enforced = 3,
        MachineFirst = 4,
        Unlocked = 5,
        UnlockedOnly = 6,
    }
}
