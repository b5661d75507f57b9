using Obrotro.GroupPolicy.Accessors;

namespace Obrotro.ICA
{
    /// <summary>
    /// ICA settings.
    /// Read from HKLM\SOFTWARE\Policies\Obrotro\ICA\ICASettings (value name = property name); see PolicyAccessor for the lookup order.
    /// </summary>
    public class ICASettingsAccessors : PolicyAccessor
    {
        public ICASettingsAccessors(LockSetting lockSetting, CacheSetting cacheSetting)
            : base(NoSession, lockSetting, cacheSetting)
        {
        }

        public bool EnforceAutoLogon { get { return GetBool(false); } }
    }
}
