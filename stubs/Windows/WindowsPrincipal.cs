// Stand-in for System.Security.Principal.WindowsPrincipal.IsInRole(SecurityIdentifier), which Mono leaves
// unimplemented: declared in Obrotro.Portica beside the WindowsIdentity stand-in, whose user and group SIDs
// (the host's Unix account and groups; Administrators for root and the sudo/wheel/admin groups) it checks.
using System.Security.Principal;

namespace Obrotro.Portica
{
    public class WindowsPrincipal : System.Security.Principal.WindowsPrincipal
    {
        private readonly WindowsIdentity _identity;

        public WindowsPrincipal(WindowsIdentity identity)
            : base(identity)
        {
            _identity = identity;
        }

        public new bool IsInRole(SecurityIdentifier sid)
        {
            if (sid == null)
            {
                return false;
            }
            return sid == _identity.User || _identity.GroupSids.Contains(sid);
        }
    }
}
