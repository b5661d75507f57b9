using Obrotro.GroupPolicy.Accessors;

namespace Obrotro.ICA
{
    /// <summary>
    /// Virtual channel policies.
    /// Read from HKLM\SOFTWARE\Policies\Obrotro\ICA\VCPolicies (value name = property name); see PolicyAccessor for the lookup order.
    /// </summary>
    public class VCPoliciesAccessors : PolicyAccessor
    {
        public VCPoliciesAccessors(int sessionId)
            : base(sessionId, LockSetting.NoLock, CacheSetting.None)
        {
        }

        public bool AllowDriveRedir { get { return GetBool(true); } }
    }
}
