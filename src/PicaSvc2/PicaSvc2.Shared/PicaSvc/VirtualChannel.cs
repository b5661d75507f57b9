/*
 * Wraps a client drive mapping device behind IOCTL requests. VirtualChannelDriver turns Start,
 * Stop, Bind and Unbind into DeviceIoControl calls, and each call goes through SendIoctl, which
 * opens the device, sends one input buffer and closes it again. DriveRedirector overrides
 * SetConfiguration to build a configuration struct from built-in defaults, group policy values and
 * a UNC prefix taken from a networking provider DLL, then sends it with CDM_SETCONFIG.
 * LegacyCdmRedirector instead packs its policy values into the CDM_START request itself.
 * UnmanagedBuffer.AllocCopy copies each struct into unmanaged memory, so the field order and
 * layout of each struct are the byte format the driver reads.
 */
using Obrotro.ICA.Settings;
using Obrotro.Portica.Base;
using Obrotro.Portica.Configuration;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// This file contains the virtual channel driver wrappers.
namespace Obrotro.Portica
{
    /// <summary>
    /// Base wrapper whose virtual methods each map to one control code. Subclasses override Start
    /// or SetConfiguration to attach a configuration payload. The notification and configuration
    /// hooks here report success without touching the device.
    /// </summary>
    internal class VirtualChannelDriver : Driver , IVirtualChannelControl
    {
        #region IO CONTROL CODES
        // CTL_CODE(FILE_DEVICE_CDM, FUNCTION, access, METHOD_BUFFERED)
        public enum IOCTL : UInt32
        {
            // Bind
            CDM_BIND = 0x8000E000,

            // Unbind
            CDM_UNBIND = 0x8000E004,

            // Start
            CDM_START = 0x8000E058,

            // Stop
            CDM_STOP = 0x8000E05C,

            // Get configuration
            CDM_GETCONFIG = 0x80006060,

            // Set configuration
            CDM_SETCONFIG = 0x8000E064,
        }
        #endregion

        //////////////////////////////////////////////////////////////////////////////////////////////
        #region FUNCTION IDS
        private const UInt32 FILE_DEVICE_CDM = 0x00008000;

        /// <summary>
        /// Each value is the function field of the matching IOCTL code. CTL_CODE shifts it left by
        /// 2, so BIND 0x800 becomes 0x2000. Adding access bits 0xC000 and FILE_DEVICE_CDM shifted
        /// into the high word (0x80000000) gives CDM_BIND 0x8000E000. GETCONFIG carries access bits
        /// 0x4000 instead, which gives 0x80006060.
        /// </summary>
        private enum FUNCTION : UInt32
        {
            BIND = 0x800,

            UNBIND = 0x801,

            START = 0x816,

            STOP = 0x817,

            GETCONFIG = 0x818,

            SETCONFIG = 0x819,
        }
        #endregion

        //////////////////////////////////////////////////////////////////////////////////////////////
        #region CONSTRUCTORS

        // This will set up the driver to talk to the named virtual channel device.
        public VirtualChannelDriver(string name, string device)
            : base(name, device)
        {
        }

        #endregion
        //////////////////////////////////////////////////////////////////////////////////////////////
        #region PUBLIC/VIRTUAL METHODS

        public virtual bool Start()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // A zero-length buffer means the request carries no input, so the driver sees only the
            // control code.
            UnmanagedBuffer buffer = new UnmanagedBuffer(0, MethodBase.GetCurrentMethod());
            // False covers two cases that are not told apart: the device could not be opened, or
            // DeviceIoControl reported failure.
            bool success = SendIoctl(IOCTL.CDM_START, buffer);
            trace.Exit("Result:{0}", success);

            return success;
        }

        public virtual bool Stop()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Same empty-payload pattern as Start, but with CDM_STOP.
            UnmanagedBuffer buffer = new UnmanagedBuffer(0, MethodBase.GetCurrentMethod());
            bool success = SendIoctl(IOCTL.CDM_STOP, buffer);
            trace.Exit("Result:{0}", success);

            return success;
        }

        public virtual bool Bind(ref IOCTL_CDM_BIND_INFO bindInfo)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // The struct is marshalled into a fresh unmanaged block, and the using statement frees
            // that block after the call. Nothing is copied back, so bindInfo is unchanged on
            // return even though it is passed by reference.
            using (UnmanagedBuffer buffer = UnmanagedBuffer.AllocCopy(bindInfo, MethodBase.GetCurrentMethod()))
            {
                bool success = SendIoctl(IOCTL.CDM_BIND, buffer);
                trace.Exit("Result:{0}", success);

                return success;
            }
        }

        public virtual bool Unbind(ref IOCTL_CDM_UNBIND_INFO unbindInfo)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Mirrors Bind: the unbind struct is copied in, sent as CDM_UNBIND, and the block is
            // released when the using block exits.
            using (UnmanagedBuffer buffer = UnmanagedBuffer.AllocCopy(unbindInfo, MethodBase.GetCurrentMethod()))
            {
                bool success = SendIoctl(IOCTL.CDM_UNBIND, buffer);
                trace.Exit("Result:{0}", success);

                return success;
            }
        }

        /// <summary>
        /// The base class has no configuration to send, so it reports success without a device
        /// call. DriveRedirector overrides this with a real CDM_SETCONFIG request.
        /// </summary>
        public virtual bool SetConfiguration()
        {
            return true;
        }

        /// <summary>
        /// Notify that this session has been suspended
        /// </summary>
        public virtual bool NotifySuspended(UInt32 SessionId)
        {
            // No device call is made and the session id is not used; the method simply returns
            // true.
            return true;
        }

        /// <summary>
        /// Notify that this session has been resumed
        /// </summary>
        public virtual bool NotifyResumed(UInt32 SessionId)
        {
            // Like NotifySuspended, this makes no device call and returns true whatever the
            // session id.
            return true;
        }

        #endregion
        //////////////////////////////////////////////////////////////////////////////////////////////
        #region MANAGED WRAPPERS FOR THE MANAGED METHODS

        //
        // Remarks: Sends an IO control request to the driver, opening and closing the device around it.
        //
        // Arguments.
        //      Code - the IO control code to send
        //      buffer - the input buffer for the request
        //
        protected bool SendIoctl(IOCTL Code, UnmanagedBuffer buffer)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool success = false;

            // The device is opened for this single request and closed right after, so no handle is
            // kept between calls. If Open fails, nothing is sent and the method returns false.
            if (base.Open())
            {
                UInt32 lpBytesReturned = 0;
                // No output buffer is passed (null pointer, size 0), so the driver can only report
                // success or failure. lpBytesReturned is not read afterwards.
                success = base.DeviceIoControl(
                    (UInt32)Code,
                    buffer.Address,
                    buffer.Size,
                    IntPtr.Zero,
                    0,
                    ref lpBytesReturned,
                    IntPtr.Zero);
                // Close is reached only after a successful Open, so there is never an unmatched
                // close.
                base.Close();
            }

            trace.Exit();
            return success;
        }
        #endregion
    }

    internal class DriveRedirector : VirtualChannelDriver
    {
        #region CDMAPI STRUCTURES
        /// <summary>
        /// The sequential Unicode layout makes this the byte image the driver reads. It holds
        /// twelve 4-byte fields (48 bytes), then UncPrefix inlined as 32 UTF-16 characters (64
        /// bytes), for 112 bytes in all. Reordering or resizing any field changes what the driver
        /// sees.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Configuration
        {
            public UInt32 Version;
            public UInt32 RequestTimeout;
            public UInt32 MaxNetCommands;
            public UInt32 CacheTimeout;
            public UInt32 DirCacheTimeout;
            public UInt32 RemoveableCacheTimeout;
            public UInt32 CacheFlags;
            public UInt32 CacheSize;
            public UInt32 DisableAsyncRead;
            public UInt32 DisableAsyncWrite;
            public UInt32 ExecuteFromMappedDrive;
            public UInt32 ReadOnlyMappedDrive;

            /// <summary>
            /// ByValTStr with SizeConst 32 stores the string in place, truncated to at most 31
            /// characters plus a terminating null.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = UNC_PREFIX_MAX)]
            public string UncPrefix;
        }
        /// <summary>
        /// Struct passed to the provider's GetUncInfo export. The caller sets Size before the call;
        /// with this layout it is 4 + 64 = 68 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct UNC_INFO
        {
            public UInt32 Size;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = UNC_PREFIX_MAX)]
            public string Prefix;
        }
        #endregion
        //////////////////////////////////////////////////////////////////////////////////////////////
        #region CDMAPI CONSTANTS
        private const int UNC_PREFIX_MAX = 32;
        #endregion
        //////////////////////////////////////////////////////////////////////////////////////////////
        #region PICA PROVIDER HANDLE
        // Saved module handle to PICA Client networking provider
        public static IntPtr PicaProvider;

        /// <summary>
        /// Reads the provider DLL path from the PICAClientNetwork service key, loads the DLL, and
        /// stores its module handle in the static PicaProvider shared by all instances. If the key
        /// or the value is missing, the handle is left as it was. An ApplicationException during
        /// loading resets the handle to zero; other exception types reach the caller.
        /// </summary>
        public static void InitPicaProvider()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                string providerPath = null;
                Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Services\PICAClientNetwork\NetworkProvider");
                if (regKey != null)
                {
                    providerPath = (string)regKey.GetValue("ProviderPath");
                }
                if (providerPath != null)
                {
                    trace.Log("ProviderPath:{0}", providerPath);
                    PicaProvider = Dll.LoadWin32Library(providerPath);
                }
                else
                {
                    trace.Log("No provider path found in registry");
                }
            }
            catch (ApplicationException e)
            {
                trace.Except(e);
                PicaProvider = IntPtr.Zero;
            }
            trace.Exit();
        }

        /// <summary>
        /// Managed signature for the unmanaged GetUncInfo export. info is passed by reference so
        /// the provider can fill Prefix in place.
        /// </summary>
        public delegate uint GetUncInfoDelegate(ref UNC_INFO info);

        /// <summary>
        /// Returns the provider's status. When no provider module could be loaded, it returns 0 and
        /// leaves info exactly as the caller set it.
        /// </summary>
        public static uint GetUncInfo(ref UNC_INFO info)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            uint status = 0;

            // Loading is lazy and is tried again on every call while the handle is still zero.
            if (PicaProvider == IntPtr.Zero)
            {
                InitPicaProvider();
            }

            if (PicaProvider != IntPtr.Zero)
            {
                // The export is looked up by name on every call and wrapped in a managed delegate
                // before it is invoked.
                IntPtr procAddr = Dll.GetProcAddress(PicaProvider, "GetUncInfo");
                GetUncInfoDelegate operation = (GetUncInfoDelegate)Marshal.GetDelegateForFunctionPointer(procAddr, typeof(GetUncInfoDelegate));
                status = operation(ref info);
            }
            trace.Exit();
            return status;
        }
        #endregion
        //////////////////////////////////////////////////////////////////////////////////////////////
        #region CONSTRUCTORS

        // This will set up the driver to talk to the named virtual channel device.
        public DriveRedirector(string name, string device)
            : base(name, device)
        {
        }
        #endregion
        //////////////////////////////////////////////////////////////////////////////////////////////
        #region PUBLIC METHODS

        public override bool SetConfiguration()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            ConfigurationManager configManager = Singleton<ConfigurationManager>.Instance;

            // Fields start from fixed defaults. The policy values below then overwrite the seven
            // numeric fields from RequestTimeout to CacheSize, so the defaults only matter for the
            // remaining fields.
            Configuration config = new Configuration();

            config.Version = 1;

            /////////////////////////////////////////////////////////////////////////////////////////
            // DEFAULT CDM CONFIGURATION VALUES
            /////////////////////////////////////////////////////////////////////////////////////////

            config.RequestTimeout = 600;
            config.MaxNetCommands = 16;
            config.CacheTimeout = 60;
            config.DirCacheTimeout = 30;
            config.RemoveableCacheTimeout = 10;
            config.CacheFlags = 0;
            config.CacheSize = 4096;
            config.DisableAsyncRead = 0;
            config.DisableAsyncWrite = 0;
            config.ExecuteFromMappedDrive = 0;
            // ReadOnlyMappedDrive is not read from policy below, so it is always sent as 0.
            config.ReadOnlyMappedDrive = 0;
            config.UncPrefix = "Client";

            /////////////////////////////////////////////////////////////////////////////////////////
            // QUERY AD SETTINGS
            // We only need to fetch 32bit values
            /////////////////////////////////////////////////////////////////////////////////////////
           
            trace.Log("Attempting to obtain AD policy settings");

            // Each numeric policy value below is cast straight to UInt32 and stored without any
            // range check.
            Obrotro.ICA.CDMSettingsAccessors accessor = new Obrotro.ICA.CDMSettingsAccessors(Obrotro.GroupPolicy.Accessors.LockSetting.UnlockedOnly, Obrotro.GroupPolicy.Accessors.CacheSetting.WriteOnly);

            // First fetch the 32bit values
            config.RequestTimeout = (UInt32)accessor.RequestTimeout;
            config.MaxNetCommands = (UInt32)accessor.MaxNetCmds;
            config.CacheTimeout = (UInt32)accessor.CacheTimeout;
            config.DirCacheTimeout = (UInt32)accessor.DirCacheTimeout;
            config.RemoveableCacheTimeout = (UInt32)accessor.RemovableCacheTimeout;
            config.CacheFlags = (UInt32)accessor.CacheFlags;
            config.CacheSize = (UInt32)accessor.CacheSize;

            trace.Log("config.RequestTimeout = {0}", config.RequestTimeout);
            trace.Log("config.MaxNetCommands = {0}", config.MaxNetCommands);
            trace.Log("config.CacheTimeout = {0}", config.CacheTimeout);
            trace.Log("config.DirCacheTimeout = {0}", config.DirCacheTimeout);
            trace.Log("config.RemoveableCacheTimeout = {0}", config.RemoveableCacheTimeout);
            trace.Log("config.CacheFlags = {0}", config.CacheFlags);
            trace.Log("config.CacheSize = {0}", config.CacheSize);

            // Now fetch the bool values.
            bool optionalValueFound = false;

            // The boolean policies can only switch a flag on: true sets it to 1, and false leaves
            // the default 0.
            optionalValueFound = accessor.DisableAsyncRead;
            if(optionalValueFound)
            {
                config.DisableAsyncRead = 1;
            }

            trace.Log("config.DisableAsyncRead = {0}", config.DisableAsyncRead);

            optionalValueFound = accessor.DisableAsyncWrite;
            if (optionalValueFound)
            {
                config.DisableAsyncWrite = 1;
            }

            trace.Log("config.DisableAsyncWrite = {0}", config.DisableAsyncWrite);

            optionalValueFound = accessor.ExecuteFromMappedDrive;
            if (optionalValueFound)
            {
                config.ExecuteFromMappedDrive = 1;
            }

            trace.Log("config.ExecuteFromMappedDrive = {0}", config.ExecuteFromMappedDrive);

            // Just call it and see if it fails.
            UNC_INFO info = new UNC_INFO();
            // Size tells the provider how large the struct is, which is 68 bytes with this layout.
            info.Size = (uint)Marshal.SizeOf(info);
            // A zero status replaces the default "Client" prefix with info.Prefix; any non-zero
            // status keeps the default.
            if (GetUncInfo(ref info) == 0)
                config.UncPrefix = info.Prefix;

            // The 112-byte marshalled struct is the only input to CDM_SETCONFIG, and the buffer is
            // freed when the using block exits after the request.
            using (UnmanagedBuffer buffer = UnmanagedBuffer.AllocCopy(config, MethodBase.GetCurrentMethod()))
            {
                bool success = SendIoctl(IOCTL.CDM_SETCONFIG, buffer);
                trace.Exit("Result:{0}", success);
                return success;
            }
        }

        #endregion
    }

    /// <summary>
    /// Driver variant that takes its configuration as the payload of CDM_START rather than through
    /// CDM_SETCONFIG.
    /// </summary>
    internal class LegacyCdmRedirector : VirtualChannelDriver
    {
        #region LEGACY CDMAPI STRUCTURES
        /// <summary>
        /// Eleven UInt32 fields marshalled in declaration order, 44 bytes in all, which the driver
        /// reads as the CDM_START input.
        /// </summary>
        private struct Configuration
        {
            public UInt32 Size;
            public UInt32 Version;
            public UInt32 LockAndReadQuota;
            public UInt32 RequestTimeOut;
            public UInt32 MaxNetThreads;
            public UInt32 MaxThreads;
            public UInt32 AudioAdaptiveBufferEnable;
            public UInt32 AudioInitialBufferNumber;
            public UInt32 AudioMinBufferNumber;
            public UInt32 AudioBufferToLatencyRatio;
            public UInt32 AudioMinPlaybackTime;
        }
        #endregion
        //////////////////////////////////////////////////////////////////////////////////////////////
        #region CONSTRUCTORS

        // This will set up the driver to talk to the named virtual channel device.
        public LegacyCdmRedirector(string name, string device)
            : base(name, device)
        {
        }
        #endregion
        //////////////////////////////////////////////////////////////////////////////////////////////
        #region PUBLIC METHODS

        public override bool Start()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            ConfigurationManager configManager = Singleton<ConfigurationManager>.Instance;
            
            // Version is fixed at 1. The four CDM values below come from policy, and the five
            // audio values are constants.
            Configuration config = new Configuration();

            config.Version = 1;

            /////////////////////////////////////////////////////////////////////////////////////////
            // QUERY AD SETTINGS
            // We only need to fetch 32bit values
            /////////////////////////////////////////////////////////////////////////////////////////
           
            trace.Log("Attempting to obtain AD policy settings");

            Obrotro.ICA.IOSettingsAccessors accessor = new Obrotro.ICA.IOSettingsAccessors(Obrotro.GroupPolicy.Accessors.LockSetting.UnlockedOnly, Obrotro.GroupPolicy.Accessors.CacheSetting.WriteOnly);
            // Policy values are cast to UInt32 and copied in unchanged. Note that the
            // CdmMaxNetCommands setting lands in the MaxNetThreads field.
            config.LockAndReadQuota = (UInt32)accessor.CdmLockAndReadQuota;
            config.RequestTimeOut = (UInt32)accessor.CdmRequestTimeout;
            config.MaxNetThreads = (UInt32)accessor.CdmMaxNetCommands;
            config.MaxThreads = (UInt32)accessor.CdmMaxThreads;

            trace.Log("config.LockAndReadQuota = {0}", config.LockAndReadQuota);
            trace.Log("config.RequestTimeOut = {0}", config.RequestTimeOut);
            trace.Log("config.MaxNetThreads = {0}", config.MaxNetThreads);
            trace.Log("config.MaxThreads = {0}", config.MaxThreads);

            // Setting AudioAdaptiveBufferEnable to 1 to enable Adaptive Buffer
            config.AudioAdaptiveBufferEnable = 1;
            // These audio fields are fixed numbers and are never taken from policy.
            config.AudioInitialBufferNumber = 10;
            config.AudioMinBufferNumber = 5;
            config.AudioBufferToLatencyRatio = 4;
            config.AudioMinPlaybackTime = 150;

            // This config replaces the empty buffer that the base Start sends, so the driver
            // receives its settings in the same request that starts it.
            using (UnmanagedBuffer buffer = UnmanagedBuffer.AllocCopy(config, MethodBase.GetCurrentMethod()))
            {
                bool success = SendIoctl(IOCTL.CDM_START, buffer);
                trace.Exit("Result:{0}", success);
                return success;
            }
        }

        /// <summary>
        /// Behaves the same as the base Stop: CDM_STOP with an empty buffer.
        /// </summary>
        public override bool Stop()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            UnmanagedBuffer buffer = new UnmanagedBuffer(0, MethodBase.GetCurrentMethod());
            bool success = SendIoctl(IOCTL.CDM_STOP, buffer);
            trace.Exit("Result:{0}", success);

            return success;
        }

        #endregion
    }
}
