/*
 * Waitable state-machine event tagged with the SwitchToRemoteConsoleFusNotice id. It carries a
 * session id and a user SID string, both fixed by the constructor and exposed read-only.
 */
using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    internal class FsmEventSwitchToRemoteConsoleFusNotice : FsmWaitableEvent
    {
        private int _sessionId;
        private string _userSid;

        public FsmEventSwitchToRemoteConsoleFusNotice(int sessionId, string userSid)
            : base(EventIds.SwitchToRemoteConsoleFusNotice)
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
