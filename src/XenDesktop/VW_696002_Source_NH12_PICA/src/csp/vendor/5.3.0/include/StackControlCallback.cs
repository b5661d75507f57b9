/*
 * Declares a COM interface family and the data it exchanges. The interfaces carry notifications
 * for session, listener, connection and application events, and lookups of launch details and
 * reverse-seamless applications by browser name or session key. IStackControlCallback3 adds
 * connection validation, which takes a ConnectionDetails and returns a ValidationResult3. The
 * structs use sequential layout with fixed packing, and most enums carry explicit numbers, so
 * field order, packing and values have to stay matched to the native side. Each interface version
 * extends the previous one by a single added method.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.StackControlCallback
{
    /// <summary>
    /// Stack2 passes this flag to Stack1 in the GetAppLaunchInfo and GetAppLaunchInfo2 methods to indicate
    /// whether an application is being launched normally or pre-launched.
    /// </summary>
    public enum APPLICATION_FLAGS
    {
        /// <summary>
        /// Application is being launched normally.
        /// </summary>
        APPLICATION_FLAG_NONE = 0,
        /// <summary>
        /// Pre-launch of an application is being indicated to Stack1 when the user logs on.
        /// </summary>
        APPLICATION_FLAG_PRELAUNCH = 1,
    }
    /// <summary>
    /// Specifies Stack1 called NotifyAppEvent with event about given application.
    /// </summary>
    public enum AppEvent
    {
        /// <summary>
        /// Application was launched.
        /// </summary>
        AppEvent_AppLaunch,

        /// <summary>
        /// Application stops running.
        /// </summary>
        AppEvent_AppKilled,
        /// <summary>
        /// Aliases AppEvent_AppLaunch, so both names are 0 and a switch or ToString cannot tell
        /// them apart; AppEvent_AppKilled is 1.
        /// </summary>
        AppEvent_RSAppReady = AppEvent_AppLaunch,
    }

    /// <summary>
    /// Sequential layout with Pack = 8 fixes every field's offset, so fields cannot be reordered or
    /// retyped unless the native definition changes in step.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    [Guid("2EB54B18-0CEA-4FC3-9977-A2D01B406B57")]
    public struct AppLaunchInfo
    {
        public long Encryption;
        public string[] ConfiguredFTAs;
        [MarshalAs(UnmanagedType.BStr)] public string DisplayName;
        [MarshalAs(UnmanagedType.BStr)] public string CommandLineExecutable;
        [MarshalAs(UnmanagedType.BStr)] public string CommandLineArguments;
        [MarshalAs(UnmanagedType.BStr)] public string WorkingDirectory;
        [MarshalAs(UnmanagedType.BStr)] public string CpuPriorityLevel;
        public int AudioRequired;
        public int WaitForPrinterCreation;
    }

    /// <summary>
    /// This struct is not a prefix extension of AppLaunchInfo. AllowedUsers sits between
    /// ConfiguredFTAs and DisplayName, which moves every later field, so the two structs cannot be
    /// reinterpreted as each other. Flags is appended last.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    [Guid("ADCAF371-6DFD-4E9F-8FE9-6C9D62B0E391")]
    public struct AppLaunchInfo2
    {
        public long Encryption;
        public string[] ConfiguredFTAs;
        public string[] AllowedUsers;
        [MarshalAs(UnmanagedType.BStr)] public string DisplayName;
        [MarshalAs(UnmanagedType.BStr)] public string CommandLineExecutable;
        [MarshalAs(UnmanagedType.BStr)] public string CommandLineArguments;
        [MarshalAs(UnmanagedType.BStr)] public string WorkingDirectory;
        [MarshalAs(UnmanagedType.BStr)] public string CpuPriorityLevel;
        public int AudioRequired;
        public int WaitForPrinterCreation;
        public APPLICATION_FLAGS Flags;
    }

    /// <summary>
    /// UNDEFINED is 0, which is also the default value of an unset CONNECTION_MODE field such as
    /// ValidationResult3.ConnectionMode.
    /// </summary>
    public enum CONNECTION_MODE
    {
        UNDEFINED = 0,                          // Stack2 is older version and reported undefined connection mode.
        BROKERED = 1,                           // Launch is brokered by an DDC standard connection broker.
        UNBROKERED = 2,                         // Launch is authorised by local PolicyEngine2.
        THIRD_PARTY_BROKER = 3,                 // Launch is authorised over external connection broker.
        THIRD_PARTY_BROKER_WITH_LICENSING = 4,  // Launch is authorised over external connection broker.
        LEASED_CONNECTION = 5,                  // ICA1 is holding data.
        VDA_HIGH_AVAILABILITY_MODE = 6,

    };

    /// <summary>
    /// Packed to 4 bytes, unlike the 8-byte AppLaunchInfo structs; the packing has to stay matched
    /// to the native declaration.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    [Guid("F9CB5594-EE39-42F2-A2CC-818417BF8D7A")]

    public struct ConnectionDetails
    {
        public byte[] LaunchRefHash;
        public byte[] TicketHash;
        public string[] SessionKeys;
        [MarshalAs(UnmanagedType.BStr)] public string ClientAddress;
        [MarshalAs(UnmanagedType.BStr)] public string ClientName;
        [MarshalAs(UnmanagedType.BStr)] public string BrowserName;
        [MarshalAs(UnmanagedType.BStr)] public string UserSid;
        public IP_ADDRESS_TYPE ClientAddressType;
        public PROTOCOL_TYPE Protocol;
        public int ClientHardwareID;
        public int RdsCalId;
    }

    /// <summary>
    /// Numbering starts at 1, so default(ENCRYPTION_LEVEL), which is 0, matches no named level.
    /// </summary>
    public enum ENCRYPTION_LEVEL
    {
        ENCRYPTION_LEVEL_BASIC = 1,
        ENCRYPTION_LEVEL_RC5LOGIN = 2,
        ENCRYPTION_LEVEL_RC540 = 3,
        ENCRYPTION_LEVEL_RC556 = 4,
        ENCRYPTION_LEVEL_RC5128 = 5
    };

    public enum INITIAL_PROGRAM_TYPE
    {
        INITIAL_PROGRAM_TYPE_DESKTOP = 0,
        INITIAL_PROGRAM_TYPE_APP = 1,
        INITIAL_PROGRAM_TYPE_UNKNOWN = 2
    };

    public enum IP_ADDRESS_TYPE
    {
        IP_ADDRESS_TYPE_IPV4 = 0,
        IP_ADDRESS_TYPE_IPV6 = 1,
        IP_ADDRESS_TYPE_FQDN = 2,
    };

    /// <summary>
    /// No method is marked PreserveSig, so each one occupies an HRESULT-returning slot whose C#
    /// return value travels as a trailing out parameter, and errors cross the boundary as HRESULTs.
    /// Slot order follows declaration order, so members must not be reordered.
    /// </summary>
    [Guid("E3367604-F4A7-4B5F-B315-D2D0AA8CE569")]
    [ComImport]
    public interface IStackControlCallback
    {
        void NotifySessionEvent(
            [In] Guid SessionKey,
            [In] SESSION_EVENT Event,
            [In] SESSION_EVENT_REASON ReasonCode,
            [In] int RdsCalId);

        INITIAL_PROGRAM_TYPE IsPublishedApp(
            [In][MarshalAs(UnmanagedType.BStr)] string BrowserName);

        void NotifyListenerStateChange(
            [In] ListenerState ListenerState,
            [In] PROTOCOL_TYPE protocolType);

        void NotifyAppEvent(
            [In] Guid SessionKey,
            [In] AppEvent Event,
            [In][MarshalAs(UnmanagedType.BStr)] string BrowserName);

        /// <summary>
        /// Returns the struct by value through the return slot; GetAppLaunchInfo2 on
        /// IStackControlCallback2 returns the larger AppLaunchInfo2 for the same BrowserName.
        /// </summary>
        AppLaunchInfo GetAppLaunchInfo(
            [In][MarshalAs(UnmanagedType.BStr)] string BrowserName);

        RSApp[] EnumerateReverseSeamlessApps(
            [In] Guid SessionKey);

        void NotifyConnectEvent(
            [In] PROTOCOL_TYPE protocolType);
    }

    [Guid("0D32021F-1C82-4969-8E30-3379255F4F6E")]
    [ComImport]
    public interface IStackControlCallback2 : IStackControlCallback
    {
        AppLaunchInfo2 GetAppLaunchInfo2(
            [In][MarshalAs(UnmanagedType.BStr)] string BrowserName);
    }

    [Guid("F134435E-32C2-4CFB-81AA-8B7D0BAEE6B4")]
    [ComImport]
    public interface IStackControlCallback3 : IStackControlCallback2
    {
        /// <summary>
        /// ConnectionDetails is a struct passed by value, so changes made to it inside the call are
        /// not seen by the caller; all results come back in the returned ValidationResult3.
        /// </summary>
        ValidationResult3 ValidateConnection3(
            [In] ConnectionDetails details);
    }

    public enum LICENSE_RESULT
    {
        LICENSE_RESULT_LICENSED = 0,
        LICENSE_RESULT_NO_LICENSES_FOUND = 1,      // There were no licenses to permit us to do this connection
        LICENSE_RESULT_OUT_OF_LICENSES = 2,
        LICENSE_RESULT_TRIAL_PERIOD_EXPIRED = 3,
        LICENSE_RESULT_ANONYMOUS = 4,
    };

    public enum ListenerState
    {
        ListenerState_Disabled = 0,
        ListenerState_Listening = 1,
        ListenerState_AutoClientReconnect = 2
    };

    public enum PROTOCOL_TYPE
    {
        PROTOCOL_TYPE_CONSOLE = 0,
        PROTOCOL_TYPE_ICA = 1,
        PROTOCOL_TYPE_RDP = 2
    };

    /// <summary>
    /// The three long members come first and the BStr strings last; Pack = 8 keeps the longs 8-byte
    /// aligned at the start.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    [Guid("9E2D971E-A2F6-4949-9A0B-B7DEFB0B5C41")]
    public struct RSApp
    {
        public long AddtoStartMenu;
        public long AddToClientDesktop;
        public long UseArbitraryParameters;
        public byte[] Icon;
        public string[] ConfiguredFTAs;
        [MarshalAs(UnmanagedType.BStr)] public string DisplayName;
        [MarshalAs(UnmanagedType.BStr)] public string BrowserName;
        [MarshalAs(UnmanagedType.BStr)] public string Description;
        [MarshalAs(UnmanagedType.BStr)] public string CommandLineExecutable;
        [MarshalAs(UnmanagedType.BStr)] public string CommandLineArguments;
        [MarshalAs(UnmanagedType.BStr)] public string WorkingDirectory;
        [MarshalAs(UnmanagedType.BStr)] public string StartMenuFolder;
    }

    /// <summary>
    /// Values are explicit and leave gaps at 1 and 6, so casting either of those numbers gives an
    /// unnamed SESSION_EVENT that falls to a switch's default branch.
    /// </summary>
    public enum SESSION_EVENT
    {
            SESSION_EVENT_LOGON = 0,
            SESSION_EVENT_CONNECT = 2,
            SESSION_EVENT_DISCONNECT = 3,
            SESSION_EVENT_SHADOWCONNECT = 4,
            SESSION_EVENT_SHADOWDISCONNECT = 5,
            SESSION_EVENT_PRELOGOFF = 7,
            SESSION_EVENT_LOGONCOMPLETE = 8,
            SESSION_EVENT_RECONNECT = 9,
            SESSION_EVENT_LINGER = 10,
            SESSION_EVENT_TERMINATE = 11,
    }

    public enum SESSION_EVENT_REASON
    {
        SESSION_EVENT_REASON_NONE = 0,
        SESSION_EVENT_REASON_LOGOFF = 1,
        SESSION_EVENT_REASON_CONNECTION_FAILURE = 2,
        SESSION_EVENT_REASON_CONNECTION_TIMEOUT = 3,
        SESSION_EVENT_REASON_MINIMUM_ECRYPTION_LEVEL_NOT_MET = 4,
        SESSION_EVENT_REASON_HANDSHAKE = 5,
        SESSION_EVENT_REASON_TICKETING = 6,
        SESSION_EVENT_REASON_POLICY = 7,
        SESSION_EVENT_REASON_SWITCHING_TO_REMOTE_DISPLAY = 8,
        SESSION_EVENT_REASON_LOGON = 9,
        SESSION_EVENT_REASON_SHELL = 10
    }

    /// <summary>
    /// Starts at 1, so a ValidationResult3 whose ValidateResult was never set holds 0, which
    /// matches no named result.
    /// </summary>
    public enum VALIDATE_RESULT
    {
        ALLOW = 1,
        DENIED = 2,
        DENIED_UNLICENSED = 3,
        ALLOWED_ANONYMOUS = 4,
        ALLOWED_ANONYMOUS_DISABLEAUTOLOGOFF = 5,
    };

    /// <summary>
    /// Pack = 4 with sequential order. IsReconnect and IsSessionToLinger are 16-bit shorts, so
    /// their size as well as their position affects every later offset, and CredentialsType comes
    /// last.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    [Guid("F494D913-A66C-4005-8B59-4F1AAF62A396")]
    public struct ValidationResult3
    {
        public byte[] RdsCal;
        public byte[] EncryptedPassword;
        public Guid SessionKey;
        [MarshalAs(UnmanagedType.BStr)] public string UserName;
        [MarshalAs(UnmanagedType.BStr)] public string Domain;
        [MarshalAs(UnmanagedType.BStr)] public string LicenseMessageTitle;
        [MarshalAs(UnmanagedType.BStr)] public string LicenseMessage;
        [MarshalAs(UnmanagedType.BStr)] public string BrokeredUserSid;
        public short IsReconnect;
        public int CredSecAlgorithm;
        public ENCRYPTION_LEVEL EncryptionLevel;
        public VALIDATE_RESULT ValidateResult;
        public CONNECTION_MODE ConnectionMode;
        public short IsSessionToLinger;
         [MarshalAs(UnmanagedType.BStr)]public string CredentialsType;
    }
}
