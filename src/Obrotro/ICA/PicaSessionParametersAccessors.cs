/*
 * Exposes the connected client's identity, display, encryption, tracing and thread settings as
 * typed, machine-wide properties, each read under its own property name through the PolicyAccessor
 * getters.
 */
using Obrotro.GroupPolicy.Accessors;

namespace Obrotro.ICA
{
    /// <summary>
    /// Session parameters: the connected client's data, farm, tracing and thread settings.
    /// Read from HKLM\SOFTWARE\Policies\Obrotro\ICA\PicaSessionParameters (value name = property name); see PolicyAccessor for the lookup order.
    /// </summary>
    public class PicaSessionParametersAccessors : PolicyAccessor
    {
        public PicaSessionParametersAccessors()
            : this(LockSetting.NoLock, CacheSetting.None)
        {
        }

        public PicaSessionParametersAccessors(LockSetting lockSetting)
            : this(lockSetting, CacheSetting.None)
        {
        }

        /// <summary>
        /// All three constructors end here with no session, so only the in-memory, machine policy
        /// and published sources are consulted.
        /// </summary>
        public PicaSessionParametersAccessors(LockSetting lockSetting, CacheSetting cacheSetting)
            : base(NoSession, lockSetting, cacheSetting)
        {
        }

        /// <summary>
        /// Strings default to empty, so to callers an unset value and an empty one look the same.
        /// </summary>
        public string ClientName { get { return GetString(string.Empty); } }
        public string ClientAddress { get { return GetString(string.Empty); } }
        public string ClientVersion { get { return GetString(string.Empty); } }
        public string ConnectedViaIpAddress { get { return GetString(string.Empty); } }
        public string InitialProgram { get { return GetString(string.Empty); } }
        public string PublishedName { get { return GetString(string.Empty); } }
        public string WorkDirectory { get { return GetString(string.Empty); } }
        public string FarmName { get { return GetString(string.Empty); } }
        public string FileLogPath { get { return GetString(string.Empty); } }
        public int ClientAddressFamily { get { return GetInt(0); } }
        public int ClientBuildNumber { get { return GetInt(0); } }
        public int ClientHardwareId { get { return GetInt(0); } }
        public int ClientProductId { get { return GetInt(0); } }
        public int ConnectedViaIpAddressFamily { get { return GetInt(0); } }
        public int EncryptionLevel { get { return GetInt(0); } }
        public int HRes { get { return GetInt(0); } }
        public int VRes { get { return GetInt(0); } }
        public int UIModuleVersionH { get { return GetInt(0); } }
        /// <summary>
        /// Read through GetUInt, so a stored value with the top bit set, such as 0x80000000, keeps
        /// its magnitude instead of turning negative.
        /// </summary>
        public uint UIModuleFlags { get { return GetUInt(0); } }
        public int UIPreferredIconBPP { get { return GetInt(0); } }
        public int FunctionTraceLevel { get { return GetInt(0); } }
        public int FileLogLevel { get { return GetInt(0); } }
        /// <summary>
        /// The non-zero defaults below apply only when no source holds the value; a 0 configured
        /// explicitly is returned as 0.
        /// </summary>
        public int ThreadShutdownTimeout { get { return GetInt(2000); } }
        public int WdInputBufferLength { get { return GetInt(2048); } }
        /// <summary>
        /// True for "true" in any case or for a nonzero number; other text falls back to false.
        /// </summary>
        public bool FullArmorFarm { get { return GetBool(false); } }
        public bool IsPublishedApp { get { return GetBool(false); } }
        public bool WanScalersPresent { get { return GetBool(false); } }
    }
}
