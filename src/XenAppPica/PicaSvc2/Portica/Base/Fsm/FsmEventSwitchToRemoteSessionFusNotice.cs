/*
 * Waitable state-machine event tagged with the SwitchToRemoteSessionFusNotice id. It carries a
 * session id and a user SID string, both fixed by the constructor and exposed read-only.
 */
using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    internal class FsmEventSwitchToRemoteSessionFusNotice : FsmWaitableEvent
    {
        private int _sessionId;
        private string _userSid;

        public FsmEventSwitchToRemoteSessionFusNotice(int sessionId, string userSid)
            : base(EventIds.SwitchToRemoteSessionFusNotice)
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
