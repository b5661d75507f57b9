namespace Obrotro.GroupPolicy.Accessors
{
    /// <summary>
    /// How a policy accessor uses the policy cache (kept by the accessor).
    /// </summary>
    public enum CacheSetting
    {
        None = 0,
        NoCache = 1,
        PreferCache = 2,
        FirstCacheResult = 3,
        RefetchIfNotCached = 4,
        GpoCacheUpdate = 5,
        WriteOnly = 6,
    }
}
