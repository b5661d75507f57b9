/*
 * Emits named checkpoint lines to System.Diagnostics.Trace for the stages of a connection and
 * session, from listening and connect through display switch, shell launch, policy calculation and
 * teardown. Every public method passes a fixed checkpoint name and the caller's session id to
 * Pulse, which formats and writes one line; nothing is stored between calls, so they can come in
 * any order.
 */
using System.Diagnostics;

namespace CDE
{
    /// <summary>
    /// Stress-test (CDE/QTest) checkpoints of the ICA connection life cycle. Each checkpoint is written to the
    /// trace with the session id it concerns, so that an automation module can follow a connection.
    /// </summary>
    internal static class IcaStressEvent
    {
        public static void IcaConnect(uint sessionId) { Pulse("IcaConnect", sessionId); }

        public static void IcaConnectComplete(uint sessionId) { Pulse("IcaConnectComplete", sessionId); }

        public static void IcaConnectionAcceptComplete(uint sessionId) { Pulse("IcaConnectionAcceptComplete", sessionId); }

        public static void IcaDisconnect(uint sessionId) { Pulse("IcaDisconnect", sessionId); }

        public static void BrokenConnection(uint sessionId) { Pulse("BrokenConnection", sessionId); }

        public static void StartListeningComplete(uint sessionId) { Pulse("StartListeningComplete", sessionId); }

        public static void StopListeningComplete(uint sessionId) { Pulse("StopListeningComplete", sessionId); }

        public static void SwitchDisplayToRemote(uint sessionId) { Pulse("SwitchDisplayToRemote", sessionId); }

        public static void SwitchDisplayToRemoteComplete(uint sessionId) { Pulse("SwitchDisplayToRemoteComplete", sessionId); }

        public static void NewSessionCreated(uint sessionId) { Pulse("NewSessionCreated", sessionId); }

        public static void RdpConnect(uint sessionId) { Pulse("RdpConnect", sessionId); }

        public static void SessionDestroyed(uint sessionId) { Pulse("SessionDestroyed", sessionId); }

        /// <summary>
        /// The Cde_ prefix is not part of the traced text: this writes "ShellLaunchComplete", and
        /// the two RSOP methods below drop it the same way.
        /// </summary>
        public static void Cde_ShellLaunchComplete(uint sessionId) { Pulse("ShellLaunchComplete", sessionId); }

        public static void Cde_CalculateRSOP(uint sessionId) { Pulse("CalculateRSOP", sessionId); }

        public static void Cde_CalculateRSOPComplete(uint sessionId) { Pulse("CalculateRSOPComplete", sessionId); }

        private static void Pulse(string checkpoint, uint sessionId)
        {
            // Session id 42 gives "CDE IcaConnect session 0x0000002A" under category "CDE",
            // because X8 pads the id to eight hex digits. Trace.WriteLine is conditional on the
            // TRACE symbol, so a build without it emits nothing.
            Trace.WriteLine(string.Format("CDE {0} session 0x{1:X8}", checkpoint, sessionId), "CDE");
        }
    }
}
