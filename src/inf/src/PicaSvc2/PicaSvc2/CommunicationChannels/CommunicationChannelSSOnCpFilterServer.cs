/*
 * Creates the named-pipe server for the authenticator filter, with an access list that allows the
 * current process owner and the local system account and denies the network group. The constructor
 * builds a template connection bound to the facade. StartAcceptingConnections and Stop switch the
 * server on and off, and a started flag makes repeated calls do nothing.
 */
using System.IO.Pipes;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    /// <summary>
    /// This is the pipe accepting connections from Authenticator Filter
    /// </summary>
    internal class CommunicationChannelSSOnCpFilterServer
    {
        private NPServer _npServer;

        /// <summary>
        /// True from StartAcceptingConnections until the next Stop, so neither call reaches the
        /// NPServer twice in a row.
        /// </summary>
        private bool _bStarted;

        public CommunicationChannelSSOnCpFilterServer()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // SetAccessRule replaces any earlier rule of the same allow or deny type for that
            // identity, so the three rules below each cover a separate principal.
            PipeSecurity ps = new PipeSecurity();
            ps.SetAccessRule(
                new PipeAccessRule(
                    WindowsIdentity.GetCurrent().Owner,
                    PipeAccessRights.FullControl,
                    AccessControlType.Allow
                    )
                );
            ps.SetAccessRule(
                new PipeAccessRule(
                    new SecurityIdentifier("S-1-5-18"), // Local System
                    PipeAccessRights.FullControl,
                    AccessControlType.Allow
                    )
                );
            // Windows checks deny entries before allow entries, so a caller whose token carries
            // the Network group is refused even if it also matches an allow rule above.
            ps.SetAccessRule(
                new PipeAccessRule(
                    new SecurityIdentifier("S-1-5-2"), // Network
                    PipeAccessRights.FullControl,
                    AccessControlType.Deny
                    )
                );
            IOCompletionPort ioCompletionPort = Singleton<IOCompletionPort>.Instance;
            // This connection has no NPServer of its own; it is the template that Clone copies,
            // and every copy keeps the same facade.
            _npServer = new NPServer(ioCompletionPort, new SSOnCpFilterServerConn(Singleton<CommunicationChannelsFacade>.Instance), "CtxPicaSvcAuthenticatorFilter", ps);
            ft.Exit();
        }

        public void StartAcceptingConnections()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            if (false == _bStarted)
            {
                _npServer.StartAcceptingConnections(2);
                _bStarted = true;
            }
            ft.Exit();
        }

        public void Stop()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            if (true == _bStarted)
            {
                _npServer.Stop();
                _bStarted = false;
            }
            ft.Exit();
        }
    }
}
