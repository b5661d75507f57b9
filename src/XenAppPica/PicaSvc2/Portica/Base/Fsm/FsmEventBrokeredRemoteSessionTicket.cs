/*
 * Non-waitable state-machine event for a brokered remote session that carries two ticket strings.
 * Both are set once in the constructor and exposed read-only through Ticket1 and Ticket2.
 */
using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    internal class FsmEventBrokeredRemoteSessionTicket : FsmEvent
    {
        private string _ticket1;
        private string _ticket2;

        public FsmEventBrokeredRemoteSessionTicket(string ticket1, string ticket2)
            : base(EventIds.BrokeredRemoteSessionTicket)
        {
            _ticket1 = ticket1;
            _ticket2 = ticket2;
        }

        public string Ticket1
        {
            get { return _ticket1; }
        }

        public string Ticket2
        {
            get { return _ticket2; }
        }
    }
}
