/*
 * Flag values for execute and activate permissions; each member is a distinct bit, so several can
 * be combined with bitwise OR.
 */
using System;
using System.ServiceProcess;

namespace Obrotro.Portica.ComServer
{
    [Flags]
    public enum ComRights : Int32
    {
        Execute             = 1,
        ExecuteLocal        = 2,
        ExecuteRemote       = 4,
        ActivateLocal       = 8,
        ActivateRemote      = 16,
    }
}
