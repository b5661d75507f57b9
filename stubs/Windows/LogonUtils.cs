// Stand-in for advapi32.dll's LogonUser, as the session FSM calls it (Singleton<LogonUtils>.Instance.LogonUser)
// to check the client's credentials. Windows accounts and logon tokens do not exist on Linux: the call fails
// with ERROR_NOT_SUPPORTED and no token, which the caller logs (the credentials count as not verified).
using System;
using Obrotro.Utils.Kernel32;

namespace Obrotro.Portica.Base
{
    public class LogonUtils
    {
        public bool LogonUser(string userName, string domain, IntPtr password, int logonType, int logonProvider, out IntPtr token)
        {
            token = IntPtr.Zero;
            LastError.Set(LastError.ERROR_NOT_SUPPORTED);
            return false;
        }
    }
}
