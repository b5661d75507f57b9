using Obrotro.GroupPolicy.Accessors;

namespace Obrotro.ICA
{
    /// <summary>
    /// Client drive mapping I/O settings.
    /// Read from HKLM\SOFTWARE\Policies\Obrotro\ICA\IOSettings (value name = property name); see PolicyAccessor for the lookup order.
    /// </summary>
    public class IOSettingsAccessors : PolicyAccessor
    {
        public IOSettingsAccessors(LockSetting lockSetting, CacheSetting cacheSetting)
            : base(NoSession, lockSetting, cacheSetting)
        {
        }

        public int CdmLockAndReadQuota { get { return GetInt(0); } }
        public int CdmRequestTimeout { get { return GetInt(0); } }
        public int CdmMaxNetCommands { get { return GetInt(0); } }
        public int CdmMaxThreads { get { return GetInt(0); } }
    }
}
