using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Threading;

namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// ProtocolCounters structure
    /// </summary>
    internal struct PROTOCOLCOUNTERS
    {
        /// <summary>
        /// RESERVED structure (100 ints)
        /// </summary>
        public struct RESERVED
        {
            public Int32 R0; public Int32 R1; public Int32 R2; public Int32 R3; public Int32 R4;
            public Int32 R5; public Int32 R6; public Int32 R7; public Int32 R8; public Int32 R9;
            public Int32 R10; public Int32 R11; public Int32 R12; public Int32 R13; public Int32 R14;
            public Int32 R15; public Int32 R16; public Int32 R17; public Int32 R18; public Int32 R19;
            public Int32 R20; public Int32 R21; public Int32 R22; public Int32 R23; public Int32 R24;
            public Int32 R25; public Int32 R26; public Int32 R27; public Int32 R28; public Int32 R29;
            public Int32 R30; public Int32 R31; public Int32 R32; public Int32 R33; public Int32 R34;
            public Int32 R35; public Int32 R36; public Int32 R37; public Int32 R38; public Int32 R39;
            public Int32 R40; public Int32 R41; public Int32 R42; public Int32 R43; public Int32 R44;
            public Int32 R45; public Int32 R46; public Int32 R47; public Int32 R48; public Int32 R49;
            public Int32 R50; public Int32 R51; public Int32 R52; public Int32 R53; public Int32 R54;
            public Int32 R55; public Int32 R56; public Int32 R57; public Int32 R58; public Int32 R59;
            public Int32 R60; public Int32 R61; public Int32 R62; public Int32 R63; public Int32 R64;
            public Int32 R65; public Int32 R66; public Int32 R67; public Int32 R68; public Int32 R69;
            public Int32 R70; public Int32 R71; public Int32 R72; public Int32 R73; public Int32 R74;
            public Int32 R75; public Int32 R76; public Int32 R77; public Int32 R78; public Int32 R79;
            public Int32 R80; public Int32 R81; public Int32 R82; public Int32 R83; public Int32 R84;
            public Int32 R85; public Int32 R86; public Int32 R87; public Int32 R88; public Int32 R89;
            public Int32 R90; public Int32 R91; public Int32 R92; public Int32 R93; public Int32 R94;
            public Int32 R95; public Int32 R96; public Int32 R97; public Int32 R98; public Int32 R99;
        }
        /// <summary>
        /// SPECIFIC structure
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 400)]
        public struct SPECIFIC
        {
            [FieldOffset(0)]
            public ICA_COUNTERS IcaCounters;
            [FieldOffset(0)]
            public TSHARE_COUNTERS TShareCounters;
            [FieldOffset(0)]
            public RESERVED Reserved;
        }
        #region Members

        public UInt32 WdBytes;
        public UInt32 WdFrames;
        public UInt32 WaitForOutBuf;
        public UInt32 Frames;
        public UInt32 Bytes;
        public UInt32 CompressedBytes;
        public UInt32 CompressFlushes;
        public UInt32 Errors;
        public UInt32 Timeouts;
        public UInt32 AsyncFramingError;
        public UInt32 AsyncOverrunError;
        public UInt32 AsyncOverflowError;
        public UInt32 AsyncParityError;
        public UInt32 TdErrors;
        public UInt16 ProtocolType;
        public UInt16 Length;
        public SPECIFIC Specific;

        #endregion
    }

    /// <summary>
    /// ICA_COUNTERS structure
    /// </summary>
    public struct ICA_COUNTERS
    {
        // Protocol Status
        public Int32 Reserved;
    }

    /// <summary>
    /// TSHARE_COUNTERS structure
    /// </summary>
    public struct TSHARE_COUNTERS
    {
        // Protocol Status
        public Int32 Reserved;
    }

    /// <summary>
    /// ProtocolStatus structure
    /// </summary>
    internal struct PROTOCOLSTATUS
    {
        public PROTOCOLCOUNTERS Output;
        public PROTOCOLCOUNTERS Input;
        public CACHE_STATISTICS Cache;
        public UInt32 AsyncSignal;
        public UInt32 AsyncSignalMask;
    }

    /// <summary>
    /// THINWIRECACHE structure
    /// </summary>
    public struct THINWIRECACHE
    {
        public UInt32 CacheReads;
        public UInt32 CacheHits;
    }

        /// <summary>
        /// TSHARE_CACHE structure
        /// </summary>
    public struct TSHARE_CACHE
    {
        // Cache Statistics
        public Int32 Reserved;
    }

    /// <summary>
    /// NETWORKCONFIG2W structure
    /// </summary>
    internal struct NETWORKCONFIG2W
    {
        #region Members

        public UInt32 ConnectionId;
        public Byte bResumeEnabled;
        public Byte bSuspended;
        public Byte bWanAccelerator;
        public UInt32 ResumeTimeout;
        public CTX_SOCKADDR LocalAddress;
        public CTX_SOCKADDR RemoteAddress;
        public Byte bSslInUse;
        public UInt32 dwProtocol;
        public UInt32 aiCipher;
        public UInt32 dwCipherStrength;
        public UInt32 aiHash;
        public UInt32 dwHashStrength;
        public UInt32 aiExch;
        public UInt32 dwExchStrength;
        public Byte bHtml5InUse;
        public Byte bCgpInUse;
        public UInt32 CgpServerKeepAlive;
        public UInt32 CgpClientKeepAlive;
        public UInt16 usMessagesPerACKForClientToServerData;
        public UInt16 usMessagesPerACKForServerToClientData;

        #endregion
    }

    /// <summary>
    /// ICA_TIME_SINCE_LAST_INPUT structure
    /// </summary>
    internal struct ICA_TIME_SINCE_LAST_INPUT
    {
        // Time since last input
        public UInt64 timeSinceLastInput;
    }

    /// <summary>
    /// ICA_KEYBOARD_TYPEINFO structure
    /// </summary>
    internal struct ICA_KEYBOARD_TYPEINFO
    {
        #region Members

        public UInt32 reserved;
        public UInt32 keyboardType;
        public UInt32 keyboardSubType;
        public UInt32 keyboardFunctionKey;

        #endregion
    }

    /// <summary>
    /// ICA_SESSIONID_DATA structure
    /// </summary>
    internal struct ICA_SESSIONID_DATA
    {
        #region Members

        public UInt32 Reserved;
        public UInt32 SessionId;

        #endregion
    }


    /// <summary>
    /// ICA_EXTENDED_TERMINATE_REASON
    /// </summary>
    internal enum EXTENDED_TERMINATE_REASONS : int
    {
        DISCONNECT = 0,			// as in no user action
        LOGOFF = 1,			// as in user initiated logoff
        ACK,
        SHUTDOWN,
        RESTART,
        STANDBY,
        HIBERNATE,
    }
    /// <summary>
    /// ICA_EXTENDED_TERMINATE_REASON structure
    /// </summary>
    internal struct ICA_EXTENDED_TERMINATE_REASON
    {
        #region Members

        public Byte reason;

        #endregion
    }

    /// <summary>
    /// ICA_COOKIE_CAPABILITY
    /// </summary>
    internal struct ICA_COOKIE_CAPABILITY
    {
        public byte Version;
        public ushort MaxCookieSize;
    }

    /// <summary>
    /// CapMsiClientFlags
    /// </summary>
    [Flags]
    internal enum CapMsiClientFlags: uint
    {
        MSI_SUPPORTED =                         0x00000001, // per ts-server capabilities doc msiProtocolVersion =1 on all clients
        MSI_ENABLED =                           0x00000002,
        SECONDARY_STREAM =                      0x00000004,
        CGP_CONNECT =                           0x00000008,
        GATEWAY_CONNECT_SUPPORTS_MSI =          0x00000010,
        GATEWAY_CONNECT =                       0x00000020,
        MSI_NO_AUTO_RECONNECT_ON_SECONDARY_STREAM = 0x00000040
    }

    /// <summary>
    /// Cap Multi stream ICA
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 25)]
    [CLSCompliant(false)]
    public struct CAP_MULTI_STREAM_ICA
    {
        [FieldOffset(0)] public UInt16 byteCount;
        [FieldOffset(2)] public UInt16 signature;
        [FieldOffset(4)] public byte MaximumNumberOfStreams;
        [FieldOffset(5)] public byte IcaClientProtocolVersion;
        [FieldOffset(6)] public UInt32 IcaClientFlags;
        [FieldOffset(10)] public byte ClientBrProtocolVersion;
        [FieldOffset(11)] public UInt32 ClientBrFlags;
        [FieldOffset(15)] public byte ServerBrProtocolVersion;
        [FieldOffset(16)] public UInt32 ServerBrFlags;
        [FieldOffset(20)] public byte ServerProtocolVersion;
        [FieldOffset(21)] public UInt32 ServerFlags;
    }

    /// <summary>
    /// KEEP_ALIVE_INFO structure
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct KEEP_ALIVE_INFO
    {
        // How many seconds between channel pings
        public UInt32 KeepAliveDelay;

        // Force ping on primary stream only.
        public UInt32 ForcePing;

        // Write Ping time to the registry
        public UInt32 WritePingTimeToReg;

        // Last time a packet was read for the session (in ticks)
        public Int64 LastTick;
    }

    /// <summary>
    /// DRIVE
    /// </summary>
    [Flags]
    internal enum CdmDriveDeviceFlags: uint
    {
        CDM_REMOVEABLE = (0x00000001),
        CDM_FIXED = (0x00000002),
        CDM_REMOTE = (0x00000004),
        CDM_CDROM = (0x00000008),
        CDM_USB = (0x00000040),
        CDM_READONLY = (0x00000080),
    }

    /// <summary>
    /// MSI_RESULTANT_INFO structure
    /// </summary>
    internal struct MSI_RESULTANT_INFO
    {
        public UInt32 Enabled;
        public UInt32 Timeout;
    }

    // Defines
    internal static class ICA_CONST
    {
        public const int CLIENTVERSION_LENGTH        = 64;
        public const int CLIENTNAME_LENGTH           = 20;
        public const int DEVICE_NAME_LENGTH          = 128;
        public const int DLL_NAME_LENGTH             = 32;
        public const int DOMAIN_LENGTH               = 256;
        public const int TICKET_LENGTH               = 30;
        public const int TICKETTYPE_LENGTH           = 16;
        public const int LAUNCHREF_BASE64LENGTH      = 64;
        public const int FARM_NAME_LENGTH            = 256;
        public const int MAX_DISPLAY_IOCTL_DATA      = 2041;
        public const int MAX_PDCONFIG                = 10;
        public const int PASSWORD_LENGTH             = 256;
        public const int PASSWORD_ENCRYPTED_SIZE     = 528;
        public const int SERVERNAME_LENGTH           = 1024;
        public const int STACK_ADDRESS_LENGTH        = 128;
        public const int ICA_ENDPOINT_LENGTH         = 140;
        public const int USERNAME_LENGTH             = 256;
        public const int VCPRIORITY_LENGTH           = 256;
        public const int VCBUFFERING_LENGTH          = 256;
        public const int VCBANDWIDTH_LENGTH          = 256;
        public const int WDPREFIX_LENGTH             = 12;
        public const int WINSTATIONCOMMENT_LENGTH    = 60;
        public const int WINSTATIONNAME_LENGTH       = 32;
        public const int MAXIMUM_COLOR_DEPTH         = 32;
        public const int DIRECTORY_LENGTH            = 256;
        public const int ACR_KEY_LENGTH              = 32;
        public const int VC_NAME_LENGTH              = 7;
    }

    // Connection type enum constant for WinStationDriver usage
    internal enum ConnectionType
    {
        ICA_CONNECTION = 0,
        ICA_LISTENER   = 1
    }

    // Stack type flags
    internal enum STACKCLASS : int
    {
        PRIMARY     = 0,  // Primary Stack
        SHADOW      = 1,  // Shadow Stack
        PASSTHRU    = 2,  // Passthru Stack
    }
    // Channel class constant defined - WinStationFreeMemory function reads channel name from here
    internal enum CHANNELCLASS : int
    {
        KEYBOARD  = 0,    // Keyboard channel
        MOUSE     = 1,    // Mouse channel
        VIDEO     = 2,    // Video channel
        BEEP      = 3,    // Beep channel
        COMMAND   = 4,    // Command channel
        VIRTUAL   = 5,    // Virtual Channel
    }
    //  Define Max Color Depths
    internal enum SESSION_COLOR_DEPTH : int
    {
        COLOR_DEPTH_4_BIT  =    4,
        COLOR_DEPTH_8_BIT  =    8,
        COLOR_DEPTH_16_BIT =    16,
        COLOR_DEPTH_24_BIT =    24,
        COLOR_DEPTH_32_BIT =    32
    }

    //  Define Display Change reasons
    internal enum DisplayChangeReason : int
    {
        ICA_VIDEO_MODE_STEPDOWN_UNKNOWN   = 0,
        ICA_VIDEO_MODE_STEPDOWN_CLIENT    = 1,
        ICA_VIDEO_MODE_STEPDOWN_LICENSE   = 2,
        ICA_VIDEO_MODE_STEPDOWN_LVBSIZE   = 3,
        ICA_VIDEO_MODE_STEPDOWN_BETA      = 4,
        ICA_VIDEO_MODE_STEPDOWN_RECONNECT = 5,
        ICA_VIDEO_MODE_STEPDOWN_MAX       = 6
    }

    internal enum SasDesktopCmd : int
    {
        DisableSasDesktop = 0,
        EnableSasDesktop = 1
    }

    // defines values for ICA_CHANNEL_COMMAND field of channel command structure
    internal enum ICA_CHANNEL_COMMAND : int
    {
        SWITCH_LOCAL = 0,        // as in	    ICA_CHANNEL_COMMAND cmd=SWITCH_LOCAL;
        BROKEN_CONNECTION = 1,   // as in		ICA_BROKEN_CONNECTION brokenCon;
        REDRAW_RECTANGLE = 2,
        REDRAW_SCREEN = 3,
        STOP_SCREEN_UPDATES = 4,
        SOFT_KEYBOARD = 5,
        SHADOW_HOTKEY = 6,
        DISPLAY_IOCTL = 7,      // ICA_DISPLAY_IOCTL
        REDRAW_EXTENDED_RECTANGLE = 8,  // ICA_REDRAW_RECTANGLE
        PING_CLIENT = 9,
        NEW_CLIENTINFO = 10,    // ICA_MAX_COLOR_DEPTH
        PING_CLIENT_TIMEOUT = 11,
        CONNECTION_SUSPEND = 13,
        CONNECTION_RESUME = 14
    }

    // CallBack TYPE ENUM
    internal enum CALLBACKCLASS : int
    {
        DISABLE = 0,
        ROVING = 1,
        FIXED = 2
    }

    // Shadow Class Enum
    internal enum SHADOWCLASS : int
    {
        DISABLE = 0,
        ENABLE_INPUT_NOTIFY = 1,
        ENABLE_INPUT_NO_NOTIFY = 2,
        ENABLE_NO_INPUT_NOTIFY = 3,
        ENABLE_NO_INPUT_NO_NOTIFY = 4
    }

    // SD_XXXX CLASSES
    internal enum SDCLASS : int
    {
        SD_NONE = 0,
        SD_CONSOLE = 1,
        SD_NETWORK = 2,
        SD_ASYNC = 3,
        SD_OEM_TRANSPORT = 4,
        SD_ISDN = 5,
        SD_X25 = 6,
        SD_MODEM = 7,
        SD_OEM_CONNECT = 8,
        SD_FRAME = 9,
        SD_RELIABLE = 10,
        SD_ENCRYPT = 11,
        SD_COMPRESS = 12,
        SD_TELNET = 13,
        SD_OEM_FILTER = 14,
        SD_NASI = 15,
        SD_TAPI = 16,
        SD_RESERVED1 = 17,
        SD_RESERVED2 = 18,
        SD_RESERVED3 = 19,
        SD_CLASS_MAXIMUM = 20
    }

    // ICA Stack modules supported by behaviour manager lookup to stack modules
    internal enum STACKMODULECLASS : int
    {
        MODULE_PD = 0,
        MODULE_WD = 1
    }

    // ICA Behaviour classes for managing connection behaviours. initial use for pen devices.
    internal enum BROKENBEHAVIOURCLASS : int
    {
        DISCONNECT = 0,
        RESET = 1,
        LOGOFF = 2
    }

    // Broken connection class
    internal enum BROKENCLASS : int
    {
        Unknown = 0,
        Unexpected = 1,
        Disconnect = 2,
        Terminate = 3,
        DisconnectForAcrReconnection = 4
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct SMALL_RECT
    {
        public Int16 Left;
        public Int16 Top;
        public Int16 Right;
        public Int16 Bottom;
    }

    //  ICA Channel command structure
    [StructLayout(LayoutKind.Sequential)]
    internal struct ICA_BROKEN_CONNECTION
    {
        public ICA_CHANNEL_COMMAND Cmd;
        public BROKENCLASS Reason;
        public STACKCLASS  StackClass;
        public IntPtr pIcaStack;
    }

    // Display Ioctl structure
    [StructLayout(LayoutKind.Sequential)]
    internal struct ICA_DISPLAY_IOCTL
    {
        public ICA_CHANNEL_COMMAND Cmd;
        public UInt32 DisplayIOCtlFlags;
        public UInt32 cbDisplayIOCtlData;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct ICA_MAX_COLOR_DEPTH
    {
        public UInt32 reserved;
        public UInt32 MaxColorDepth;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ICA_CACHE
    {
        public THINWIRECACHE ThinWireCache0;
        public THINWIRECACHE ThinWireCache1;
        public THINWIRECACHE ThinWireCache2;
        public THINWIRECACHE ThinWireCache3;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct ICA_REDRAW_RECTANGLE
    {
        public ICA_CHANNEL_COMMAND Cmd;
        public SMALL_RECT Rect;
    }

    //  ICA Channel command structure
    [StructLayout(LayoutKind.Sequential)]
    internal struct ICA_DISPLAY_SET_TO_LOCAL
    {
        public ICA_CHANNEL_COMMAND Cmd;
        public UInt32 restoreConsole;
    }

    //  Picadd virtual channel trigger structure
    [StructLayout(LayoutKind.Sequential)]
    internal struct ICA_SAS_DESKTOP
    {
        public SasDesktopCmd Cmd;
    }

    //  ICA Session Resolution(used by VCLogon) structure
    [StructLayout(LayoutKind.Sequential)]
    internal struct ICA_SESSION_RES_INFO
    {
        public UInt32 reserved;
        public UInt32 RequestedXRes;
        public UInt32 RequestedYRes;
        public UInt32 RequestedBPP;
        public UInt32 SessionXRes;
        public UInt32 SessionYRes;
        public UInt32 SessionBPP;
        public UInt32 Reason;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct PICADDAPI_CONFIG
    {
        // [ClientName] [ClientAddress] [Client Build] [Client Version] -> [RxMSPlay.exe]
        // Values below will be returned when PICA.DLL calls this routine during logon
        #region Members

        public uint KeyboardLayout;
        public uint KeyboardType;
        public uint PreferredIconBPP;
        public uint KeyboardSubType;
        public uint KeyboardFunctionKey;
        public uint InputLocale;

        // max Depth - 4,8,16,24
        public uint MaxColorDepth;
        public uint HorizontalRes;
        public uint VerticalRes;
        public uint EncodingType;
        public uint SerialNumber;
        public uint ClientBuildNumber;

        // string - CLIENTVERSION_LENGTH = 64
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.CLIENTVERSION_LENGTH + 1)]
        public string ClientVersion;
        public uint ClientHardwareId;

        public ushort ClientProductId;

        public bool MousePresent;
        public bool ClientDoubleClickSupport;
        public bool EnableWindowsKey;
        public bool IsAutoReconnect;
        public bool IsPassthrough;
        public bool PromptForPassword;
        public bool DisableCtrlAltDel;
        public bool IsSmartCard;
        public bool IsSeamless;
        public bool WantThinwire2;
        public Byte HightestSupportedVersion;
        public Byte LowestSupportedVersion;
        public Byte ClientEncryptionLevel;
        public uint WDVersionHigh;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.CLIENTNAME_LENGTH + 1)]
        public string ClientName;
        public uint ICABufferLength;

        // Directory the client is executing out of
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.DIRECTORY_LENGTH + 1)]
        public string ClientDirectory;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.LAUNCHREF_BASE64LENGTH)]
        public string LaunchRef;

        // Initial program for a shell replacement. Null-char is used to send nothingg.
        // Used by shell-replacement
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string InitialProgram;

        // Work directory for shell replacement initial one. Nothing if Null-char.
        // Used by shell-replacement
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string WorkDirectory;

        public byte Tw2CachePower;
        public byte Tw2CacheHandlePower;
        public uint Tw2MaxCacheObjSize;
        public uint Tw2MinDiskCacheObjSize;
        public Boolean bWanScalersPresent;

        // Client socketaddress (in case we get a transparent connection)
        public CTX_SOCKADDR ClientSockAddress;

        // Source socketaddress (in case we get a transparent connection)
        public CTX_SOCKADDR SrcSockAddress;

        // Destination socketaddress (in case we get a transparent connection)
        public CTX_SOCKADDR DstSockAddress;

        #endregion
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct PICADDAPI_CLIENT_DATA
    {
        // Get ClientName, ServerName and Domain
        #region Members

        // User name
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.USERNAME_LENGTH + 1)]
        public string UserName;

        // Domain name
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.DOMAIN_LENGTH + 1)]
        public string Domain;

        // ICASSDK: Client Address. This contain client host name
        // Notes: [ClientName] [ + NULL + ] [ExternalAddress] [+NULL+] [InternalIPAddress] [ + NULL + ] [IPPort] [ + NULL + ]->[WinSta.ClientName]
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.SERVERNAME_LENGTH + 1)]
        public string ServerName;

        #endregion
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct PICADDAPI_CREDENTIALS
    {
        #region Members

        // User name
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.USERNAME_LENGTH + 1)]
        public string UserName;

        // Domain name
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.DOMAIN_LENGTH + 1)]
        public string Domain;

        // Size of password data in bytes
        public uint PasswordSize;

        // Pointer to password data
        public IntPtr PasswordData;

        // Used to distinguish domain-validated and user-validated connection
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.TICKETTYPE_LENGTH + 1)]
        public string TicketType;

        // Encrypted 160bit PasswordHash or UThashHash salt + aes salt + sid + crc.
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.TICKET_LENGTH + 1)]
        public string Ticket;

        #endregion
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct VCNAME
    {
        // Holds logical name for channel instance. This field is used to bind to
        // channel instance opened from the client-side product.
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.VC_NAME_LENGTH + 1)]
        public string VcName;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct ICA_TWRECTI
    {
        public short left;
        public short top;
        public short right;
        public short bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct ICA_TW_MONITOR_INFO
    {
        public ICA_TWRECTI Rect;
        public ICA_TWRECTI WorkArea;
    }

    //  The settings structure must match that set in the registry (and any integral arrays
    //  sizes must not exceed those given in SettingsGui.xml
    [StructLayout(LayoutKind.Sequential)]
    internal struct ICA_TW_SETTINGS_DATA
    {
        private const int NUM_OF_THINWIRE_REG_SETTINGS = 15;

        public UInt32 noise;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = NUM_OF_THINWIRE_REG_SETTINGS)]
        public UInt32[] TwRegSettings;
        public UInt32 LargeMemSize;
        public UInt32 LargeMemNum;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct WANSCALER_QUERY_OPTIMIZED_OUTBUF
    {
        public byte IcaClientProtocolVersion; //8bit, 1Byte
        public uint IcaClientFlags; //32 bit,4Byte
        public byte ClientWsProtocolVersion;    //1Byte
        public uint ClientWsFlags;
        public byte ServerWsProtocolVersion;    //1Byte
        public uint ServerWsFlags;               //4Byte
        public byte CpsServerProtocolVersion;    //1Byte
        public uint CpsServerFlags;              //4Byte
        public Boolean bCompressionDisabled; //1Byte
        public Boolean bPrinterCompressionDisabled;  //1Byte
        public Boolean bSessionReliabilityDisabled;  //1Byte
    }
}	// namespace
