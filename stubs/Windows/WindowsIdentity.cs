// Stand-in for System.Security.Principal.WindowsIdentity where Mono leaves members unimplemented (Owner, User):
// declared in Obrotro.Portica so that the service's files (which import System.Security.Principal) see it first,
// without changing a line of theirs. It derives from the BCL class, so it goes wherever that one is expected.
// On Linux, as in Mono's WindowsIdentity, a user token is the user's uid. The SIDs are Samba's for Unix accounts:
// the user is S-1-22-1-<uid>; its groups are S-1-22-2-<gid>.
using System;
using System.Collections.Generic;
using System.Security.Principal;
using Obrotro.Utils.Kernel32;

namespace Obrotro.Portica
{
    public class WindowsIdentity : System.Security.Principal.WindowsIdentity
    {
        public WindowsIdentity(IntPtr userToken)
            : base(userToken)
        {
        }

        /// <summary>The identity of the process (its uid).</summary>
        public static new WindowsIdentity GetCurrent()
        {
            using (System.Security.Principal.WindowsIdentity current = System.Security.Principal.WindowsIdentity.GetCurrent())
            {
                return new WindowsIdentity(current.Token);
            }
        }

        /// <summary>The uid this identity stands for.</summary>
        internal long Uid
        {
            get { return Token.ToInt64(); }
        }

        /// <summary>The user's SID.</summary>
        public new SecurityIdentifier User
        {
            get { return new SecurityIdentifier(UnixAccounts.UnixUserAuthority + Uid); }
        }

        /// <summary>The default owner of what the identity creates: the user itself.</summary>
        public new SecurityIdentifier Owner
        {
            get { return User; }
        }

        /// <summary>The SIDs of the groups the identity belongs to, with the well-known groups every logged-on user is in.</summary>
        internal IList<SecurityIdentifier> GroupSids
        {
            get
            {
                List<SecurityIdentifier> sids = new List<SecurityIdentifier>();
                if (UnixAccounts.UserName(Uid) == null)
                {
                    return sids;
                }

                sids.Add(new SecurityIdentifier(WellKnownSidType.WorldSid, null));
                sids.Add(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null));
                sids.Add(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null));
                sids.Add(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null));

                bool administrator = Uid == 0;
                foreach (long gid in UnixAccounts.GroupIds(Uid))
                {
                    sids.Add(new SecurityIdentifier(UnixAccounts.UnixGroupAuthority + gid));
                    string group = UnixAccounts.GroupName(gid);
                    administrator |= group == "sudo" || group == "wheel" || group == "admin";
                }
                if (administrator)
                {
                    sids.Add(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
                }
                if (Uid == 0)
                {
                    sids.Add(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null));
                }
                return sids;
            }
        }
    }
}
