/*
 * Non-waitable logon event for the state machine that carries the user name and domain passed at
 * construction. Both are stored as given and are read-only afterwards.
 */
using System.Security.Principal;
using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    internal class FsmEventLogon : FsmEvent
    {
        private string _username;
        private string _domain;


        public FsmEventLogon(string username, string domain)
            : base(EventIds.Logon)
        {
            _username = username;
            _domain = domain;
        }

        public string Username
        {
            get { return _username; }
        }

        public string Domain
        {
            get { return _domain; }
        }

    }
}
