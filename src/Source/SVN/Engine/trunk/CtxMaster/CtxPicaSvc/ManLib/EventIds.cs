/*
 * Holds the fixed set of state-machine event identifiers used by the service. Each static readonly
 * field builds one FsmEventId from an EventIdsEnum member cast to int, together with
 * typeof(EventIdsEnum). Every id here therefore carries the same enum type. The fields are created
 * once, when the class is first used, and nothing in the class changes them afterwards.
 */
using Obrotro.Portica;
using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    /// <summary>
    /// With no access modifier the class is internal to its assembly; it has no instance members,
    /// so all use goes through the static fields.
    /// </summary>
    class EventIds
    {
        // Events given to us by WM_WTS_SESSION_CHANGE (there is a one-to-one mapping)
        public static readonly FsmEventId RemoteConsoleConnect = new FsmEventId( (int)EventIdsEnum.RemoteConsoleConnect, typeof(EventIdsEnum));
        /// <summary>
        /// Adding an id here needs a matching EventIdsEnum member, since each initializer names it
        /// directly; the int cast means the value follows the enum's own numbering.
        /// </summary>
        public static readonly FsmEventId RemoteConsoleDisconnect = new FsmEventId( (int)EventIdsEnum.RemoteConsoleDisconnect, typeof(EventIdsEnum));
        public static readonly FsmEventId RemoteConsoleCancel = new FsmEventId((int)EventIdsEnum.RemoteConsoleCancel, typeof(EventIdsEnum));

        public static readonly FsmEventId Logon = new FsmEventId( (int)EventIdsEnum.Logon, typeof(EventIdsEnum));
        public static readonly FsmEventId Logoff = new FsmEventId( (int)EventIdsEnum.Logoff, typeof(EventIdsEnum));
        public static readonly FsmEventId Lock = new FsmEventId( (int)EventIdsEnum.Lock, typeof(EventIdsEnum));
        public static readonly FsmEventId Unlock = new FsmEventId( (int)EventIdsEnum.Unlock, typeof(EventIdsEnum));

        /// <summary>
        /// PreLogon and PreLogoff take their own enum members, so they are ids distinct from Logon
        /// and Logoff above.
        /// </summary>
        public static readonly FsmEventId PreLogon = new FsmEventId((int)EventIdsEnum.PreLogon, typeof(EventIdsEnum));
        public static readonly FsmEventId PreLogoff = new FsmEventId((int)EventIdsEnum.PreLogoff, typeof(EventIdsEnum));

        /// <summary>
        /// Console and remote connect and disconnect get four more ids, separate from the
        /// RemoteConsole ones declared first.
        /// </summary>
        public static readonly FsmEventId ConsoleConnect = new FsmEventId((int)EventIdsEnum.ConsoleConnect, typeof(EventIdsEnum));
        public static readonly FsmEventId ConsoleDisconnect = new FsmEventId((int)EventIdsEnum.ConsoleDisconnect, typeof(EventIdsEnum));   
        public static readonly FsmEventId RemoteConnect = new FsmEventId((int)EventIdsEnum.RemoteConnect, typeof(EventIdsEnum));
        public static readonly FsmEventId RemoteDisconnect = new FsmEventId((int)EventIdsEnum.RemoteDisconnect, typeof(EventIdsEnum));

        // Events that come from WM_POWERBROADCAST
        public static readonly FsmEventId PowerSuspend = new FsmEventId( (int)EventIdsEnum.PowerSuspend, typeof(EventIdsEnum));
        /// <summary>
        /// PowerResume pairs with PowerSuspend; both come from the same enum, as every id in this
        /// class does.
        /// </summary>
        public static readonly FsmEventId PowerResume = new FsmEventId( (int)EventIdsEnum.PowerResume, typeof(EventIdsEnum));

        // Events that come from MSG_CTRL_ALT_DEL
        public static readonly FsmEventId CtrlAltDel = new FsmEventId( (int)EventIdsEnum.CtrlAltDel, typeof(EventIdsEnum));

        // Events that come from service stop message wm_stop
        public static readonly FsmEventId ServiceStop = new FsmEventId( (int)EventIdsEnum.ServiceStop, typeof(EventIdsEnum));

        // Shutdown cmem_shut 
        public static readonly FsmEventId Shutdown = new FsmEventId( (int)EventIdsEnum.Shutdown, typeof(EventIdsEnum));


        // Events received when dealing with certain winstation messages
        public static readonly FsmEventId AuthenticatorRegistered = new FsmEventId( (int)EventIdsEnum.AuthenticatorRegistered, typeof(EventIdsEnum));
        /// <summary>
        /// SCardAuthenticatorRegistered is its own id rather than a variant of
        /// AuthenticatorRegistered, so the two differ by value.
        /// </summary>
        public static readonly FsmEventId SCardAuthenticatorRegistered = new FsmEventId( (int)EventIdsEnum.SCardAuthenticatorRegistered, typeof(EventIdsEnum));
        public static readonly FsmEventId UserAgentRegistered = new FsmEventId((int)EventIdsEnum.UserAgentRegistered, typeof(EventIdsEnum));

        /// <summary>
        /// Three switch targets, each with its own id: console, remote console and remote session.
        /// </summary>
        public static readonly FsmEventId SwitchToConsole = new FsmEventId((int)EventIdsEnum.SwitchToConsole, typeof(EventIdsEnum));
        public static readonly FsmEventId SwitchToRemoteConsole = new FsmEventId((int)EventIdsEnum.SwitchToRemoteConsole, typeof(EventIdsEnum));
        public static readonly FsmEventId SwitchToRemoteSession = new FsmEventId((int)EventIdsEnum.SwitchToRemoteSession, typeof(EventIdsEnum));
        /// <summary>
        /// FusNotice and FusAccept come as a pair for each of the two remote targets, giving four
        /// ids apart from the plain SwitchTo ones.
        /// </summary>
        public static readonly FsmEventId SwitchToRemoteSessionFusNotice = new FsmEventId((int)EventIdsEnum.SwitchToRemoteSessionFusNotice, typeof(EventIdsEnum));
        public static readonly FsmEventId SwitchToRemoteSessionFusAccept = new FsmEventId((int)EventIdsEnum.SwitchToRemoteSessionFusAccept, typeof(EventIdsEnum));
        public static readonly FsmEventId SwitchToRemoteConsoleFusNotice = new FsmEventId((int)EventIdsEnum.SwitchToRemoteConsoleFusNotice, typeof(EventIdsEnum));
        public static readonly FsmEventId SwitchToRemoteConsoleFusAccept = new FsmEventId((int)EventIdsEnum.SwitchToRemoteConsoleFusAccept, typeof(EventIdsEnum));

        public static readonly FsmEventId LogoffUserCmd = new FsmEventId((int)EventIdsEnum.LogoffUserCmd, typeof(EventIdsEnum));
        public static readonly FsmEventId DisconnectUserCmd = new FsmEventId((int)EventIdsEnum.DisconnectUserCmd, typeof(EventIdsEnum));   
        public static readonly FsmEventId AutoLogonTimeoutCmd = new FsmEventId((int)EventIdsEnum.AutoLogonTimeoutCmd, typeof(EventIdsEnum));

        /// <summary>
        /// The last two ids; like the rest, their values come only from EventIdsEnum, so this class
        /// adds no numbering of its own.
        /// </summary>
        public static readonly FsmEventId BrokeredRemoteSessionTicket = new FsmEventId((int)EventIdsEnum.BrokeredRemoteSessionTicket, typeof(EventIdsEnum));
        public static readonly FsmEventId RemotePCTakeoverControl = new FsmEventId((int)EventIdsEnum.RemotePCTakeoverControl, typeof(EventIdsEnum));

    }
}
