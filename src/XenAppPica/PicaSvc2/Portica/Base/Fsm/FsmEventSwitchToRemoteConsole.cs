/*
 * Waitable state-machine event for switching to the remote console. It carries a session id and a
 * user SID string, both set once by the constructor and exposed read-only.
 */
using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    internal class FsmEventSwitchToRemoteConsole : FsmWaitableEvent
    {
        private int _sessionId;
        private string _userSid;


        public FsmEventSwitchToRemoteConsole(int sessionId, string userSid)
            : base(EventIds.SwitchToRemoteConsole)
        {
            _sessionId = sessionId;
            _userSid = userSid;
        }

        public int SessionId
        {
            get { return _sessionId; }
        }

        public string UserSid
        {
            get { return _userSid; }
        }
    }
}
