/*
 * Mirrors wtsapi32.h types so that native Remote Desktop Services calls can be made and their
 * session records read in managed code.
 */
using System.Runtime.InteropServices;

namespace Obrotro.Portica.Interop
{
    // From wtsapi32.h
    enum WTS_INFO_CLASS
    {
        /// <summary>
        /// Values are implicit and positional from 0, so WTSSessionId is 4; reordering or inserting
        /// entries would shift every later value off its native number.
        /// </summary>
        WTSInitialProgram,
        WTSApplicationName,
        WTSWorkingDirectory,
        WTSOEMId,
        WTSSessionId,
        WTSUserName,
        WTSWinStationName,
        WTSDomainName,
        WTSConnectState,
        WTSClientBuildNumber,
        WTSClientName,
        WTSClientDirectory,
        WTSClientProductId,
        WTSClientHardwareId,
        WTSClientAddress,
        WTSClientDisplay,
        WTSClientProtocolType,
        WTSIdleTime,
        WTSLogonTime,
        WTSIncomingBytes,
        WTSOutgoingBytes,
        WTSIncomingFrames,
        WTSOutgoingFrames,
        WTSClientInfo,
        WTSSessionInfo
    }

    // From wtsapi32.h
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
    struct WTS_SESSION_INFO
    {
        public uint SessionId;
        public string WinStationName;
        public WTS_CONNECTSTATE_CLASS State;
    }

}
