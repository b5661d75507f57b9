/*
 * Waitable pre-logon event for the state machine that carries the user's SID string exactly as
 * given and exposes it read-only through UserSid.
 */
using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    internal class FsmEventPreLogon : FsmWaitableEvent
    {
        private string _userSid;

        public FsmEventPreLogon(string userSid)
            : base(EventIds.PreLogon)
        {
            _userSid = userSid;
        }

        public string UserSid
        {
            get { return _userSid; }
        }
    }
}
