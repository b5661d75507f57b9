/*
 * Exposes listener, reliability, reconnect, timer and keep-alive policy as typed properties, each
 * looked up under its own name with the default shown in its getter. Three constructors build a
 * machine-wide accessor; the int constructor binds one session, so that session's values are read
 * before the machine ones.
 */
using Obrotro.GroupPolicy.Accessors;
using Obrotro.Portica.ICA;

namespace Obrotro.ICA
{
    /// <summary>
    /// ICA policies: listener ports, session reliability, auto client reconnect, session timers, keep-alives.
    /// Read from HKLM\SOFTWARE\Policies\Obrotro\ICA\ICAPolicies (value name = property name); see PolicyAccessor for the lookup order.
    /// </summary>
    public class ICAPoliciesAccessors : PolicyAccessor
    {
        public ICAPoliciesAccessors()
            : this(LockSetting.NoLock, CacheSetting.None)
        {
        }

        public ICAPoliciesAccessors(LockSetting lockSetting)
            : this(lockSetting, CacheSetting.None)
        {
        }

        public ICAPoliciesAccessors(LockSetting lockSetting, CacheSetting cacheSetting)
            : base(NoSession, lockSetting, cacheSetting)
        {
        }

        /// <summary>
        /// Passing PolicyAccessor.NoSession here gives the same lookup as the parameterless
        /// constructor.
        /// </summary>
        public ICAPoliciesAccessors(int sessionId)
            : base(sessionId, LockSetting.NoLock, CacheSetting.None)
        {
        }

        public bool AcceptSessionReliabilityConnections { get { return GetBool(false); } }
        public bool AcceptWebSocketsConnections { get { return GetBool(false); } }
        public bool AllowAutoClientReconnect { get { return GetBool(true); } }
        public bool EnableSessionConnectionTimer { get { return GetBool(false); } }
        public bool EnableSessionDisconnectTimer { get { return GetBool(false); } }
        public bool EnableSessionIdleTimer { get { return GetBool(false); } }
        public bool MultiStream { get { return GetBool(false); } }
        /// <summary>
        /// Port defaults apply only when no source holds a value, and a string value such as "2000"
        /// is parsed as an integer.
        /// </summary>
        public int IcaListenerPortNumber { get { return GetInt(1494); } }
        public int SessionReliabilityPort { get { return GetInt(2598); } }
        public int WebSocketsPort { get { return GetInt(8008); } }
        public int ACRTimeout { get { return GetInt(300); } }
        public int ICAKeepAliveTimeout { get { return GetInt(60); } }
        public int SendICAKeepAlives { get { return GetInt(0); } }
        public int SessionConnectionTimerInterval { get { return GetInt(1440); } }
        public int SessionIdleTimerInterval { get { return GetInt(1440); } }
        public int SessionDisconnectTimerPeriod { get { return GetInt(1440); } }
        /// <summary>
        /// A multi-valued setting comes back as one string, with NUL separators between its
        /// entries.
        /// </summary>
        public string MultiPortPolicy { get { return GetString(string.Empty); } }
        /// <summary>
        /// Accepts a member name in any case or its number; anything unreadable gives Off.
        /// </summary>
        public ACRLogEventsEnum ACRLogEvents { get { return GetEnum(ACRLogEventsEnum.Off); } }
        public ACRRequireAuthEnum ACRRequireAuth { get { return GetEnum(ACRRequireAuthEnum.Off); } }
        public HdxDataTransportEnum HDXAdaptiveTransport { get { return GetEnum(HdxDataTransportEnum.Disabled); } }
    }
}
