/*
 * Exposes client drive mapping driver tuning values as typed, machine-wide properties, each read
 * under its own property name through the PolicyAccessor getters.
 */
using Obrotro.GroupPolicy.Accessors;

namespace Obrotro.ICA
{
    /// <summary>
    /// Client drive mapping driver settings.
    /// Read from HKLM\SOFTWARE\Policies\Obrotro\ICA\CDMSettings (value name = property name); see PolicyAccessor for the lookup order.
    /// </summary>
    public class CDMSettingsAccessors : PolicyAccessor
    {
        public CDMSettingsAccessors(LockSetting lockSetting, CacheSetting cacheSetting)
            : base(NoSession, lockSetting, cacheSetting)
        {
        }

        /// <summary>
        /// Every integer here defaults to 0, so a value configured as 0 and a missing one read the
        /// same.
        /// </summary>
        public int RequestTimeout { get { return GetInt(0); } }
        public int MaxNetCmds { get { return GetInt(0); } }
        public int CacheTimeout { get { return GetInt(0); } }
        public int DirCacheTimeout { get { return GetInt(0); } }
        public int RemovableCacheTimeout { get { return GetInt(0); } }
        public int CacheFlags { get { return GetInt(0); } }
        public int CacheSize { get { return GetInt(0); } }
        /// <summary>
        /// Accepts "true"/"false" text, or any nonzero number as true.
        /// </summary>
        public bool DisableAsyncRead { get { return GetBool(false); } }
        public bool DisableAsyncWrite { get { return GetBool(false); } }
        public bool ExecuteFromMappedDrive { get { return GetBool(false); } }
    }
}
