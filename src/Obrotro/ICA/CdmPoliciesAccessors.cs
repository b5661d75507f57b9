using Obrotro.GroupPolicy.Accessors;

namespace Obrotro.ICA
{
    /// <summary>
    /// Client drive mapping policies: which client drives are mapped.
    /// Read from HKLM\SOFTWARE\Policies\Obrotro\ICA\CdmPolicies (value name = property name); see PolicyAccessor for the lookup order.
    /// </summary>
    public class CdmPoliciesAccessors : PolicyAccessor
    {
        public CdmPoliciesAccessors(int sessionId)
            : base(sessionId, LockSetting.NoLock, CacheSetting.None)
        {
        }

        public bool AllowCdromDrives { get { return GetBool(true); } }
        public bool AllowFixedDrives { get { return GetBool(true); } }
        public bool AllowFloppyDrives { get { return GetBool(true); } }
        public bool AllowNetworkDrives { get { return GetBool(true); } }
        public bool AllowRemoveableDrives { get { return GetBool(true); } }
        public bool ReadOnlyMappedDrive { get { return GetBool(false); } }
    }
}
