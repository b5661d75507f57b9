using Obrotro.GroupPolicy.Accessors;
using Obrotro.Portica.ICA;

namespace Obrotro.ICA
{
    /// <summary>
    /// Graphics policies: Thinwire queueing and caching, display degrade, frame rate, display memory.
    /// Read from HKLM\SOFTWARE\Policies\Obrotro\ICA\GraphicsPolicies (value name = property name); see PolicyAccessor for the lookup order.
    /// </summary>
    public class GraphicsPoliciesAccessors : PolicyAccessor
    {
        public GraphicsPoliciesAccessors()
            : this(LockSetting.NoLock, CacheSetting.None)
        {
        }

        public GraphicsPoliciesAccessors(LockSetting lockSetting, CacheSetting cacheSetting)
            : base(NoSession, lockSetting, cacheSetting)
        {
        }

        public bool AllowQueueandToss { get { return GetBool(true); } }
        public bool AllowImageCaching { get { return GetBool(true); } }
        public bool DisplayDegradeNotifyUser { get { return GetBool(false); } }
        public EnumDisplayDegrade DisplayDegradePolicy { get { return GetEnum(EnumDisplayDegrade.Speed); } }
        public int FramesPerSecond { get { return GetInt(24); } }
        public int MaxDisplayMemory { get { return GetInt(65536); } }
        public int PersistentCache { get { return GetInt(3000000); } }
    }
}
