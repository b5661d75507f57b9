namespace Obrotro.Portica
{
    abstract partial class WinBaseFsm
    {
        /// <summary>
        /// The states SessionManager compares CurrentStateEnumIndex with when it enumerates the session keys.
        /// The states Win7MainFsm has map onto their StateIdsEnum value; the ones it never reaches get values of their own.
        /// </summary>
        public enum EnumeratedWinStates
        {
            ConsoleLoggedOn = StateIdsEnum.ConsoleLoggedOn,
            ConsoleLoggedOnAndLocked = StateIdsEnum.ConsoleLocked,
            ConsoleDisconnected = StateIdsEnum.ConsoleDisconnected,
            RemoteSessionLoggedOn = StateIdsEnum.RemoteSessionLoggedOn,
            RemoteSessionLoggedOnAndLocked = StateIdsEnum.RemoteSessionLocked,

            ConsoleLoggedOnSasRequestActive = 0x101,
            ConsoleLoggedOnAndLockedSasRequestActive = 0x102,
            ConsoleDisconnectedLogoffThresholdActive = 0x103,
            ConsoleDisconnectProcessingTakeover = 0x104,
            ConsolePasswordChange3rdPartyProcessRunning = 0x105,
            ConsolePasswordChange3rdPartyProcessRunningDisconnected = 0x106,
            RemoteSessionLoggedOnPendingDisconnect = 0x107
        }
    }
}
