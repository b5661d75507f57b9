/*
 * Exposes winstation driver names, virtual channel lists, flow control timeouts, buffer sizes and
 * thresholds as typed, machine-wide properties, each read under its own property name through the
 * PolicyAccessor getters.
 */
using Obrotro.GroupPolicy.Accessors;

namespace Obrotro.ICA
{
    /// <summary>
    /// Winstation driver settings: driver names, virtual channel priorities, buffers and thresholds.
    /// Read from HKLM\SOFTWARE\Policies\Obrotro\ICA\WDSettings (value name = property name); see PolicyAccessor for the lookup order.
    /// </summary>
    public class WDSettingsAccessors : PolicyAccessor
    {
        public WDSettingsAccessors()
            : this(LockSetting.NoLock, CacheSetting.None)
        {
        }

        /// <summary>
        /// Passes NoSession, so no per-session key is consulted for these settings.
        /// </summary>
        public WDSettingsAccessors(LockSetting lockSetting, CacheSetting cacheSetting)
            : base(NoSession, lockSetting, cacheSetting)
        {
        }

        /// <summary>
        /// Driver and transport names fall back to these literals only when no source has the
        /// value; an empty string that is configured is returned as empty.
        /// </summary>
        public string WDName { get { return GetString("ICA 3.0"); } }
        public string WdDLL { get { return GetString("wdica"); } }
        public string WdPrefix { get { return GetString("ICA"); } }
        public string ReducerDLL { get { return GetString("icareduc"); } }
        public string PicaTdTcpPdName { get { return GetString("tcp"); } }
        public string PicaTdTcpPdDLL { get { return GetString("tdica"); } }
        /// <summary>
        /// A string such as "2" is also accepted and is parsed with the invariant culture.
        /// </summary>
        public int PicaTdTcpPdClass { get { return GetInt(2); } }
        public int PicaTdTcpPdFlag { get { return GetInt(0); } }
        public int WdFlag { get { return GetInt(0); } }
        /// <summary>
        /// Every call returns a new array. A single string value comes back as a one-element array,
        /// and a multi-valued one gives one entry per element.
        /// </summary>
        public string[] VirtualChannelPriority { get { return GetStrings(new string[0]); } }
        public string[] VirtualChannelBuffering { get { return GetStrings(new string[0]); } }
        public string[] VirtualChannelBandwidthCap { get { return GetStrings(new string[0]); } }
        /// <summary>
        /// True for "true"/"false" text or for any nonzero number; unreadable values give false.
        /// </summary>
        public bool IMEFileRemap { get { return GetBool(false); } }
        public bool ModifyUnicodeKeyboard { get { return GetBool(false); } }
        public bool CongestionMonitoring { get { return GetBool(false); } }
        /// <summary>
        /// The integers from here down all default to 0, so an explicit 0 and an unset value cannot
        /// be told apart.
        /// </summary>
        public int ActiveLatencyPeriodInSeconds { get { return GetInt(0); } }
        public int CDMFlowCtrlTimeout { get { return GetInt(0); } }
        public int CPMFlowCtrlTimeout { get { return GetInt(0); } }
        public int TWFlowCtrlTimeout { get { return GetInt(0); } }
        public int CookieMaxSize { get { return GetInt(0); } }
        public int CookieQueryTimeout { get { return GetInt(0); } }
        public int CredentialsQueryTimeout { get { return GetInt(0); } }
        public int DirectoryCachingTimeoutInMs { get { return GetInt(0); } }
        public int DriveOptimizeDisable { get { return GetInt(0); } }
        public int EnableMouseFeedback { get { return GetInt(0); } }
        public int MouseClickStartThreshold { get { return GetInt(0); } }
        public int MouseClickStopThreshold { get { return GetInt(0); } }
        public int LineLoadingPercent { get { return GetInt(0); } }
        public int MaxICAPacketLength { get { return GetInt(0); } }
        public int MaxLargeLVBMemNum { get { return GetInt(0); } }
        public int MaxLargeLVBMemSize { get { return GetInt(0); } }
        public int ReducerOverrideMask { get { return GetInt(0); } }
        public int SessionBandwidthCap { get { return GetInt(0); } }
        public int UnicodeInjectionFlags { get { return GetInt(0); } }
        public int V3HeavyThresholdKbitsPerSec { get { return GetInt(0); } }
        public int V3MediumThresholdKbitsPerSec { get { return GetInt(0); } }
    }
}
