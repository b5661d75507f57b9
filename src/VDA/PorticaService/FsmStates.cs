/*
 * Defines the shared state identifiers for the session finite-state machines: one static
 * FsmStateId per member of StateIdsEnum, grouped into common, console, remote-console and
 * remote-session states. Each identifier is built by pairing the enum member's integer value with
 * typeof(StateIdsEnum).
 */
using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    /// <summary>
    /// Every identifier is static readonly, so it is created once when the class is first used and
    /// then shared by all code that reads it.
    /// </summary>
    internal class StateIds
    {        
        /// <summary>
        /// An instance carries nothing, because every member is static.
        /// </summary>
        public StateIds()
        {
        }
   
        //COMMON STATES
        public static readonly FsmStateId Initial               = new FsmStateId((int)StateIdsEnum.Initial, typeof(StateIdsEnum));
        /// <summary>
        /// Initial and Final belong to no session kind, unlike the grouped states that follow.
        /// </summary>
        public static readonly FsmStateId Final                 = new FsmStateId((int)StateIdsEnum.Final, typeof(StateIdsEnum));                

        //CONSOLE STATES
        public static readonly FsmStateId ConsoleLoggedOut      = new FsmStateId((int)StateIdsEnum.ConsoleLoggedOut, typeof(StateIdsEnum));
        public static readonly FsmStateId ConsoleLoggedOn       = new FsmStateId((int)StateIdsEnum.ConsoleLoggedOn, typeof(StateIdsEnum));
        public static readonly FsmStateId ConsoleLocked         = new FsmStateId((int)StateIdsEnum.ConsoleLocked, typeof(StateIdsEnum));
        public static readonly FsmStateId ConsoleLockPending    = new FsmStateId((int)StateIdsEnum.ConsoleLockPending, typeof(StateIdsEnum));
        public static readonly FsmStateId ConsoleDisconnected   = new FsmStateId((int)StateIdsEnum.ConsoleDisconnected, typeof(StateIdsEnum));
        public static readonly FsmStateId ConsoleLoggingOff     = new FsmStateId((int)StateIdsEnum.ConsoleLoggingOff, typeof(StateIdsEnum));

        //REMOTE CONSOLE STATES
        public static readonly FsmStateId RemoteConsoleLoggedOut              = new FsmStateId((int)StateIdsEnum.RemoteConsoleLoggedOut, typeof(StateIdsEnum));
        public static readonly FsmStateId RemoteConsoleLoggedOn               = new FsmStateId((int)StateIdsEnum.RemoteConsoleLoggedOn, typeof(StateIdsEnum));
        public static readonly FsmStateId RemoteConsoleLocked                 = new FsmStateId((int)StateIdsEnum.RemoteConsoleLocked, typeof(StateIdsEnum));
        /// <summary>
        /// Only the remote-console group has a reconnect-locked state plus separate disconnected
        /// lock-pending and disconnected locked states; the remote-session group below has a single
        /// Disconnected state.
        /// </summary>
        public static readonly FsmStateId RemoteConsoleReconnectLocked        = new FsmStateId((int)StateIdsEnum.RemoteConsoleReconnectLocked, typeof(StateIdsEnum));
        public static readonly FsmStateId RemoteConsoleDisconnectedLoggedOut  = new FsmStateId((int)StateIdsEnum.RemoteConsoleDisconnectedLoggedOut, typeof(StateIdsEnum));
        public static readonly FsmStateId RemoteConsoleDisconnectedLockPending= new FsmStateId((int)StateIdsEnum.RemoteConsoleDisconnectedLockPending, typeof(StateIdsEnum));
        public static readonly FsmStateId RemoteConsoleDisconnectedLocked     = new FsmStateId((int)StateIdsEnum.RemoteConsoleDisconnectedLocked, typeof(StateIdsEnum));
        public static readonly FsmStateId RemoteConsoleLoggingOff             = new FsmStateId((int)StateIdsEnum.RemoteConsoleLoggingOff, typeof(StateIdsEnum));

        //REMOTE SESSION STATES
        public static readonly FsmStateId RemoteSessionLoggedOut        = new FsmStateId((int)StateIdsEnum.RemoteSessionLoggedOut, typeof(StateIdsEnum));
        /// <summary>
        /// Remote sessions have five states in all, with no lock-pending or reconnect variants.
        /// </summary>
        public static readonly FsmStateId RemoteSessionLoggedOn         = new FsmStateId((int)StateIdsEnum.RemoteSessionLoggedOn, typeof(StateIdsEnum));
        public static readonly FsmStateId RemoteSessionLocked           = new FsmStateId((int)StateIdsEnum.RemoteSessionLocked, typeof(StateIdsEnum));
        public static readonly FsmStateId RemoteSessionDisconnected     = new FsmStateId((int)StateIdsEnum.RemoteSessionDisconnected, typeof(StateIdsEnum));
        public static readonly FsmStateId RemoteSessionLoggingOff       = new FsmStateId((int)StateIdsEnum.RemoteSessionLoggingOff, typeof(StateIdsEnum));
    }   
}
