namespace Obrotro.GroupPolicy.Accessors
{
    /// <summary>
    /// Cache types of the native policy API; cast to CacheSetting.
    /// </summary>
    public enum CacheType
    {
        SESSION_CACHED = CacheSetting.PreferCache,
    }
}
