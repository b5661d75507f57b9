// Stand-in support for the Windows account database: the host's Unix accounts (/etc/passwd, /etc/group),
// with the SIDs Samba gives them (S-1-22-1-<uid> "Unix User", S-1-22-2-<gid> "Unix Group").
// Used by the WindowsIdentity/WindowsPrincipal and Authorization stand-ins.
using System;
using System.Collections.Generic;
using System.IO;

namespace Obrotro.Utils.Kernel32
{
    internal static class UnixAccounts
    {
        public const string UnixUserAuthority = "S-1-22-1-";
        public const string UnixGroupAuthority = "S-1-22-2-";
        public const string UnixUserDomain = "Unix User";
        public const string UnixGroupDomain = "Unix Group";

        private static IEnumerable<string[]> Entries(string path)
        {
            string[] lines;
            try
            {
                lines = File.ReadAllLines(path);
            }
            catch (Exception)
            {
                yield break;
            }
            foreach (string line in lines)
            {
                if (line.Length > 0 && line[0] != '#')
                {
                    yield return line.Split(':');
                }
            }
        }

        /// <summary>The user name of a uid, or null.</summary>
        public static string UserName(long uid)
        {
            foreach (string[] e in Entries("/etc/passwd"))
            {
                if (e.Length > 3 && e[2] == uid.ToString())
                {
                    return e[0];
                }
            }
            return null;
        }

        /// <summary>The group name of a gid, or null.</summary>
        public static string GroupName(long gid)
        {
            foreach (string[] e in Entries("/etc/group"))
            {
                if (e.Length > 2 && e[2] == gid.ToString())
                {
                    return e[0];
                }
            }
            return null;
        }

        /// <summary>The primary group and the supplementary groups of a uid (empty when the uid is unknown).</summary>
        public static IList<long> GroupIds(long uid)
        {
            List<long> gids = new List<long>();
            string name = null;
            foreach (string[] e in Entries("/etc/passwd"))
            {
                long gid;
                if (e.Length > 3 && e[2] == uid.ToString() && long.TryParse(e[3], out gid))
                {
                    name = e[0];
                    gids.Add(gid);
                    break;
                }
            }
            if (name == null)
            {
                return gids;
            }
            foreach (string[] e in Entries("/etc/group"))
            {
                long gid;
                if (e.Length > 3 && long.TryParse(e[2], out gid) && !gids.Contains(gid)
                    && Array.IndexOf(e[3].Split(','), name) >= 0)
                {
                    gids.Add(gid);
                }
            }
            return gids;
        }
    }
}
