/*
 * Two internal code tables. COM_STATUS names standard HRESULT values, and EventIdsEnum numbers
 * session, power and registration events in blocks that start at round numbers. Members without an
 * explicit value take the previous value plus one.
 */
namespace Obrotro.Portica
{
    /// <summary>
    /// The uint base lets the failure codes, which have the top bit set, be written as plain hex
    /// literals.
    /// </summary>
    internal enum COM_STATUS : uint
    {
        S_OK = 0,
        S_FALSE = 1,
        E_UNEXPECTED = 0x8000FFFF,
        E_NOTIMPL = 0x80004001,
        E_NOINTERFACE = 0x80004002,
        E_POINTER = 0x80004003,
        E_ABORT = 0x80004004,
        E_FAIL = 0x80004005,
        E_ACCESSDENIED = 0x80070005,
        E_HANDLE = 0x80070006,
        E_OUTOFMEMORY = 0x8007000E,
        E_INVALIDARG = 0x80070057,
    }

    internal enum EventIdsEnum
    {
        // 1
        RemoteConsoleConnect = 1,
        RemoteConsoleDisconnect = 2,
        RemoteConsoleCancel = 3,

        // 20
        Logon = 20,
        /// <summary>
        /// Counts on from Logon: Logoff is 21, Lock 22, and so on up to RemoteDisconnect at 29.
        /// </summary>
        Logoff,

        Lock,
        Unlock,

        PreLogon,
        PreLogoff,

        ConsoleConnect,
        ConsoleDisconnect,
        RemoteConnect,
        RemoteDisconnect,

        // 40
        PowerSuspend = 40,
        /// <summary>
        /// PowerResume is 41, and the block runs on through Shutdown at 44.
        /// </summary>
        PowerResume,
        CtrlAltDel,
        ServiceStop,
        Shutdown,

        // 50
        AuthenticatorRegistered = 50,
        SCardAuthenticatorRegistered,
        UserAgentRegistered,

        // 70
        SwitchToConsole = 70,
        /// <summary>
        /// SwitchToRemoteConsole is 71, and the block runs on through
        /// SwitchToRemoteConsoleFusAccept at 76; the next block restarts explicitly at 80.
        /// </summary>
        SwitchToRemoteConsole,
        SwitchToRemoteSession,
        SwitchToRemoteSessionFusNotice,
        SwitchToRemoteSessionFusAccept,
        SwitchToRemoteConsoleFusNotice,
        SwitchToRemoteConsoleFusAccept,
        LogoffUserCmd = 80,
        DisconnectUserCmd = 81,
        AutoLogonTimeoutCmd = 82,

        // 90,
        BrokeredRemoteSessionTicket = 90,

        // 100
        RemotePCTakeoverControl = 100
    }
}
