/*
 * Mirrors the native winstation configuration so it can be passed by ref to the driver when a
 * connection is accepted. The nested structs for creation settings, the OEM id and the winstation
 * driver settings come first, followed by a fixed array of protocol-driver entries. Sequential
 * layout makes the field order here the native memory order, so adding, removing or reordering a
 * field shifts every field after it.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// Winstation configuration handed to the stack when it listens and accepts:
    /// create flags, OEM id, winstation driver settings and the protocol drivers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct WSCONFIGW
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct WINSTATIONCREATEW
        {
            public UInt32 fEnableWinStation;
            public UInt32 MaxInstanceCount;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct OEMID
        {
            /// <summary>
            /// Exactly 4 UTF-16 characters with no terminator; an array shorter than 4 elements
            /// cannot be marshalled.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public char[] id;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WINSTATIONCONFIGW
        {
            public OEMID OEMId;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WDCONFIGW
        {
            /// <summary>
            /// Each ByValTStr field is a fixed block of SizeConst UTF-16 characters; a longer
            /// string is cut so the last character stays a terminator.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.DLL_NAME_LENGTH + 1)]
            public string WdName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.DLL_NAME_LENGTH + 1)]
            public string WdDLL;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.WDPREFIX_LENGTH + 1)]
            public string WdPrefix;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.FARM_NAME_LENGTH + 1)]
            public string FarmName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.DLL_NAME_LENGTH + 1)]
            public string ReducerDLL;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.VCPRIORITY_LENGTH + 1)]
            public string Priority;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.VCBUFFERING_LENGTH + 1)]
            public string Buffering;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.VCBANDWIDTH_LENGTH + 1)]
            public string Bandwidth;
            /// <summary>
            /// Under default packing, two bytes of padding follow this 16-bit field so that WdFlag
            /// starts on a 4-byte boundary.
            /// </summary>
            public UInt16 ReducerOverrideMask;
            public UInt32 WdFlag;
            public UInt32 WdInputBufferLength;
            public UInt32 IMEFileRemap;
            public UInt32 ModifyUnicodeKeyboard;
            public UInt32 UnicodeInjectionFlag;
            public UInt32 CookieMaxSize;
            public UInt32 CookieQueryTimeout;
            public UInt32 MaxLargeLVBMemSize;
            public UInt32 MaxLargeLVBMemNum;
            public UInt32 MaxServerLVB;
            public UInt32 ThinWireFlags;
            public UInt32 TWFlowCtrlTimeout;
            public UInt32 CDMFlowCtrlTimeout;
            public UInt32 CPMFlowCtrlTimeout;
            public UInt32 SessionBandwidthCap;
            public UInt32 LineLoadingPercent;
            public UInt32 MaxICAPacketLength;
            public UInt32 CongestionMonitoring;
            public UInt32 V3MediumThresholdKbitsPerSec;
            public UInt32 V3HeavyThresholdKbitsPerSec;
            public UInt32 ActiveLatencyPeriodInSeconds;
            public UInt32 DriveOptimizeDisable;
            public UInt32 DirectoryCachingTimeoutInMs;
            public UInt32 StartThreshold;
            public UInt32 StopThreshold;
            public UInt32 EnableMouseFeedback;
            public UInt32 CredentialsQueryTimeout;
        }

        public WINSTATIONCREATEW Create;
        public WINSTATIONCONFIGW Config;
        public WDCONFIGW Wd;
        /// <summary>
        /// Marshalled as MAX_PDCONFIG embedded entries; an array shorter than that cannot be
        /// marshalled, so allocate it at full length before passing the struct.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = ICA_CONST.MAX_PDCONFIG)]
        public PDCONFIGW[] Pd;
    }
}
