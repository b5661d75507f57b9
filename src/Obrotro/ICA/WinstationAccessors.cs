using Obrotro.GroupPolicy.Accessors;

namespace Obrotro.ICA
{
    /// <summary>
    /// Winstation settings: listener binding, instance count, output buffers, keep-alive ping.
    /// Read from HKLM\SOFTWARE\Policies\Obrotro\ICA\Winstation (value name = property name); see PolicyAccessor for the lookup order.
    /// </summary>
    public class WinstationAccessors : PolicyAccessor
    {
        public WinstationAccessors()
            : this(LockSetting.NoLock, CacheSetting.None)
        {
        }

        public WinstationAccessors(LockSetting lockSetting, CacheSetting cacheSetting)
            : base(NoSession, lockSetting, cacheSetting)
        {
        }

        public bool LocalhostOnlyAccess { get { return GetBool(false); } }
        public bool WsConfigEnable { get { return GetBool(true); } }
        public int WsConfigCount { get { return GetInt(1); } }
        public int WsConfigOutputBufferLength { get { return GetInt(530); } }
        public int WsConfigOutputBufferCount { get { return GetInt(6); } }
        public int WsConfigOutputBufferDelay { get { return GetInt(100); } }
        public int WsConfigInteractiveDelay { get { return GetInt(10); } }
        public int WsConfigKeepAliveForcePing { get { return GetInt(0); } }
    }
}
