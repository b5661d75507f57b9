/*
 * Part of a class derived from WinBaseFsm, adding only a constructor that builds a per-session
 * name.
 */
namespace Obrotro.Portica
{
    using System.Runtime.CompilerServices;

    internal partial class Win7MainFsm : WinBaseFsm
    {
        /// <summary>
        /// The base gets a name ending in the session id, so session 3 yields "Win7MainFsm_3".
        /// </summary>
        public Win7MainFsm(int sessionId, bool createdAsConsoleSession) : base("Win7MainFsm_" + sessionId, sessionId, createdAsConsoleSession)
        {
        }
    }
}
