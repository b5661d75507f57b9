/*
 * Interop types and constants shared by the service. They include a struct carrying bind
 * parameters to a kernel virtual channel and an interface for starting, stopping, binding,
 * configuring and notifying such channels. The remaining types are enums for stack and session
 * states, Win32 message box flags, conflict modes, two connection callbacks, and a Winlogon
 * notification struct. Both structs use sequential layout, so declaration order is the native
 * field order: reordering or inserting fields shifts every later offset.
 */
using System;
using System.Runtime.InteropServices;
using Security;
using System.Security.Principal;
using System.Security;


namespace Obrotro.Portica
{
    #region  		CDM_IOCtrl
    /// <summary>
    /// The Unicode char set makes TransportName marshal as inline UTF-16 characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct IOCTL_CDM_BIND_INFO
    {
        public uint Status;
        public uint FaultParameter;
        public uint LogonId;
        /// <summary>
        /// Declared as ulong, so this field is 64 bits wide in both 32-bit and 64-bit processes,
        /// unlike IntPtr.
        /// </summary>
        public ulong IcaDeviceHandle;
        public uint Version;
        public uint QualityOfService;
        public uint CacheSize;
        public uint CacheAlwaysWT;
        public uint UserPolicy_Driver;
        public uint TransportNameLength;
        /// <summary>
        /// ByValTStr with SizeConst 32 embeds a fixed 32-character buffer (64 bytes under Unicode)
        /// in the struct. Marshalling truncates longer strings and reserves the last slot for the
        /// terminating null, so at most 31 characters are kept.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string TransportName;
    }
    #endregion

    #region VirtualChannelControl
    /// <summary>
    /// This file contains the class IVirtualChannelControl,
    /// an interface providing assest access to kernel-mode VirtualChannels, such as
    /// CDM and VE.
    /// </summary>
    interface IVirtualChannelControl
    {
        // Start the channel on the local machine
        bool Start();

        // Stop the channel.
        bool Stop();

        // Send a bind command to the device.
        bool Bind(ref IOCTL_CDM_BIND_INFO bindInfo);

        // Send an unbind command to the device.
        bool Unbind(ref IOCTL_CDM_UNBIND_INFO unbindInfo);

        // Send config parameters to the channel
        bool SetConfiguration();

        // Notify the channel of certain events.
        bool NotifySuspended(UInt32 SessionId);
        /// <summary>
        /// Takes the same SessionId as NotifySuspended, and it is the counterpart of that call.
        /// </summary>
        bool NotifyResumed(UInt32 SessionId);
    }
    #endregion

    #region IcaStackStateEnum
    /// <summary>
    /// With no explicit values, the members number from Offline = 0 to Reconnecting = 7, so
    /// default(IcaStackStateEnum) and any uninitialised field read as Offline.
    /// </summary>
    public enum IcaStackStateEnum
    {
        Offline,
        Available,
        Listening,
        Connected,
        Disconnected,
        ConsoleLoggedIn,
        Active,
        Reconnecting
    }
    #endregion  		

    #region MessageBox
    /// <summary>
    /// These values are Win32 MessageBox style bits that are combined with OR. The low nibble
    /// selects the buttons, the next nibble the icon, 0x100 to 0x300 the default button, and 0x1000
    /// or 0x2000 the modality. For example, MB_YESNO | MB_ICONQUESTION | MB_DEFBUTTON2 = 0x4 | 0x20
    /// | 0x100 = 0x124.
    /// </summary>
    static class MessageBoxStyles
    {
        public const uint MB_OK                      = 0x00000000;
        public const uint MB_OKCANCEL                = 0x00000001;
        public const uint MB_ABORTRETRYIGNORE        = 0x00000002;
        public const uint MB_YESNOCANCEL             = 0x00000003;
        public const uint MB_YESNO                   = 0x00000004;
        public const uint MB_RETRYCANCEL             = 0x00000005;
        public const uint MB_CANCELTRYCONTINUE       = 0x00000006;
        public const uint MB_ICONHAND                = 0x00000010;
        public const uint MB_ICONQUESTION            = 0x00000020;
        public const uint MB_ICONEXCLAMATION         = 0x00000030;
        public const uint MB_ICONASTERISK            = 0x00000040;
        public const uint MB_USERICON                = 0x00000080;
        /// <summary>
        /// Each of these four aliases reuses an icon value above, so choose one name per icon, not
        /// several.
        /// </summary>
        public const uint MB_ICONWARNING             = MB_ICONEXCLAMATION;
        public const uint MB_ICONERROR               = MB_ICONHAND;
        public const uint MB_ICONINFORMATION         = MB_ICONASTERISK;
        public const uint MB_ICONSTOP                = MB_ICONHAND;
        /// <summary>
        /// MB_DEFBUTTON1 and MB_APPLMODAL are zero: they apply when no bit of their group is set,
        /// and ORing them in changes nothing.
        /// </summary>
        public const uint MB_DEFBUTTON1              = 0x00000000;
        public const uint MB_DEFBUTTON2              = 0x00000100;
        public const uint MB_DEFBUTTON3              = 0x00000200;
        public const uint MB_DEFBUTTON4              = 0x00000300;
        public const uint MB_APPLMODAL               = 0x00000000;
        public const uint MB_SYSTEMMODAL             = 0x00001000;
        public const uint MB_TASKMODAL               = 0x00002000;
        public const uint MB_HELP                    = 0x00004000;
        public const uint MB_NOFOCUS                 = 0x00008000;
        public const uint MB_SETFOREGROUND           = 0x00010000;
        public const uint MB_DEFAULT_DESKTOP_ONLY    = 0x00020000;
        public const uint MB_TOPMOST                 = 0x00040000;
        public const uint MB_RIGHT                   = 0x00080000;
        public const uint MB_RTLREADING              = 0x00100000;
        public const uint MB_SERVICE_NOTIFICATION    = 0x00200000;
        /// <summary>
        /// This flag shares 0x00040000 with MB_TOPMOST, so a combined value cannot show which of
        /// the two was meant.
        /// </summary>
        public const uint MB_SERVICE_NOTIFICATION_NT3X = 0x00040000;
    }
    #endregion

    #region RpcaConnectConstants
    /// <summary>
    /// The only two values are 1 and 2, with no zero member, so default(RpcaModes) matches neither
    /// name.
    /// </summary>
    enum RpcaModes
    {
        RemoteUserWins = 0x001,
        LocalUserWins = 0x002,
    }

    #endregion  		

    #region StateIdsEnum
    /// <summary>
    /// The values fall into ranges: 0x01–0x02 are generic, 0x0b–0x10 console, 0x15–0x1c remote
    /// console and 0x28–0x2c remote session. Casting an integer from a gap, or zero, gives an
    /// unnamed value without error.
    /// </summary>
    enum StateIdsEnum
    {
        Initial                            = 0x00000001,
        Final                              = 0x00000002,
        ConsoleLoggedOut                   = 0x0000000b,
        ConsoleLoggedOn                    = 0x0000000c,
        ConsoleLocked                      = 0x0000000d,
        ConsoleLockPending                 = 0x0000000e,
        ConsoleDisconnected                = 0x0000000f,
        ConsoleLoggingOff                  = 0x00000010,
        RemoteConsoleLoggedOut             = 0x00000015,
        RemoteConsoleLoggedOn              = 0x00000016,
        RemoteConsoleLocked                = 0x00000017,
        RemoteConsoleReconnectLocked       = 0x00000018,
        RemoteConsoleDisconnectedLoggedOut = 0x00000019,
        RemoteConsoleDisconnectedLockPending = 0x0000001a,
        RemoteConsoleDisconnectedLocked    = 0x0000001b,
        RemoteConsoleLoggingOff            = 0x0000001c,
        RemoteSessionLoggedOut             = 0x00000028,
        RemoteSessionLoggedOn              = 0x00000029,
        RemoteSessionLocked                = 0x0000002a,
        RemoteSessionDisconnected          = 0x0000002b,
        RemoteSessionLoggingOff            = 0x0000002c,
    };

    #endregion

    #region WinLogonEx
    /// <summary>
    /// Abort delegate
    /// </summary>
    /// <param name="config"></param>
    /// <param name="endpoint"></param>
    /// <param name="endpointLength"></param>
    delegate void WaitConnectionAbortDelegate(Obrotro.Portica.ICA.WSCONFIGW config, Obrotro.Portica.ICA.ICA_ENDPOINT endpoint, UInt32 endpointLength);

    /// <summary>
    /// ProcessAcceptedConnnection delegate
    /// </summary>
    /// <param name="config"></param>
    /// <param name="endpoint"></param>
    /// <param name="endpointLength"></param>
    delegate void ProcessAcceptedConnnectionDelegate(Obrotro.Portica.ICA.WSCONFIGW config, Obrotro.Portica.ICA.ICA_ENDPOINT endpoint, UInt32 endpointLength);


    /// <summary>
    /// With two Int32 fields followed by six pointer-sized ones, the struct takes 8 + 6×4 = 32
    /// bytes in a 32-bit process and 8 + 6×8 = 56 bytes in a 64-bit one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
    public struct WLX_NOTIFICATION_INFO {
        public Int32    Size;
        public Int32    Flags;
        /// <summary>
        /// LPWStr marshals each string as a pointer to a null-terminated UTF-16 string, not as
        /// inline characters like TransportName.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string   UserName;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string   Domain;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string   WindowStation;
        /// <summary>
        /// The handles are held as raw IntPtr values, so nothing in this struct closes them.
        /// </summary>
        public IntPtr   hUserToken;
        public IntPtr   hDesktop;
        /// <summary>
        /// A raw function pointer; to call it from managed code, it must first be turned into a
        /// delegate, for example with Marshal.GetDelegateForFunctionPointer.
        /// </summary>
        public IntPtr   pStatusCallback;
    };

    #endregion

}   // namespace
