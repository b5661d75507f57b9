// Stand-in for advapi32's LookupAccountSid as ServiceControl calls it (Authorization.GetAccountNameFromSid).
// Windows' well-known SIDs and authorities resolve to their fixed Windows names; the host's Unix users and groups
// resolve through their Samba SIDs (S-1-22-1-uid, S-1-22-2-gid). Any other SID is not mapped (ERROR_NONE_MAPPED).
using System;
using System.Collections.Generic;
using System.Security.Principal;

namespace Obrotro.Utils.Kernel32
{
    public static class Authorization
    {
        // Fixed names Windows gives these SIDs: SID -> (domain, account).
        private static readonly Dictionary<string, string[]> _wellKnown = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "S-1-1-0", new[] { "", "Everyone" } },
            { "S-1-5-2", new[] { "NT AUTHORITY", "NETWORK" } },
            { "S-1-5-4", new[] { "NT AUTHORITY", "INTERACTIVE" } },
            { "S-1-5-6", new[] { "NT AUTHORITY", "SERVICE" } },
            { "S-1-5-11", new[] { "NT AUTHORITY", "Authenticated Users" } },
            { "S-1-5-18", new[] { "NT AUTHORITY", "SYSTEM" } },
            { "S-1-5-19", new[] { "NT AUTHORITY", "LOCAL SERVICE" } },
            { "S-1-5-20", new[] { "NT AUTHORITY", "NETWORK SERVICE" } },
            { "S-1-5-32", new[] { "BUILTIN", "BUILTIN" } },
            { "S-1-5-32-544", new[] { "BUILTIN", "Administrators" } },
            { "S-1-5-32-545", new[] { "BUILTIN", "Users" } },
            { "S-1-5-80", new[] { "NT SERVICE", "NT SERVICE" } },
            { "S-1-5-80-0", new[] { "NT SERVICE", "ALL SERVICES" } },
            { "S-1-15-2-1", new[] { "APPLICATION PACKAGE AUTHORITY", "ALL APPLICATION PACKAGES" } },
            { "S-1-22-1", new[] { UnixAccounts.UnixUserDomain, UnixAccounts.UnixUserDomain } },
            { "S-1-22-2", new[] { UnixAccounts.UnixGroupDomain, UnixAccounts.UnixGroupDomain } }
        };

        public static bool GetAccountNameFromSid(string sid, ref string accountName, ref string domainName)
        {
            SecurityIdentifier identifier;
            try
            {
                identifier = new SecurityIdentifier(sid);
            }
            catch (Exception)
            {
                LastError.Set(LastError.ERROR_INVALID_SID);
                return false;
            }

            string value = identifier.Value;
            string[] names;
            if (_wellKnown.TryGetValue(value, out names))
            {
                domainName = names[0];
                accountName = names[1];
                return true;
            }

            long id;
            if (value.StartsWith(UnixAccounts.UnixUserAuthority) && long.TryParse(value.Substring(UnixAccounts.UnixUserAuthority.Length), out id)
                && UnixAccounts.UserName(id) != null)
            {
                domainName = UnixAccounts.UnixUserDomain;
                accountName = UnixAccounts.UserName(id);
                return true;
            }
            if (value.StartsWith(UnixAccounts.UnixGroupAuthority) && long.TryParse(value.Substring(UnixAccounts.UnixGroupAuthority.Length), out id)
                && UnixAccounts.GroupName(id) != null)
            {
                domainName = UnixAccounts.UnixGroupDomain;
                accountName = UnixAccounts.GroupName(id);
                return true;
            }

            // Only the SIDs in the table above and the host's Unix user and group SIDs resolve
            // here; any other SID fails with ERROR_NONE_MAPPED. That includes local and domain
            // accounts (S-1-5-21-...) and well-known SIDs missing from the table, such as
            // BUILTIN\Guests, which Windows' LookupAccountSid resolves to names.
            LastError.Set(LastError.ERROR_NONE_MAPPED);
            return false;
        }
    }
}
