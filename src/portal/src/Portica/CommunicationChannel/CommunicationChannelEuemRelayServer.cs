/*
 * Hosts the CtxPicaSvcEuemRelay named pipe. Its constructor builds an ACL that gives the process
 * token owner and LocalSystem full control while denying network logons, then creates an NPServer
 * on the shared IOCompletionPort with an EuemRelayServerConn template tied to the facade
 * singleton. StartAcceptingConnections and Stop toggle _bStarted, so a repeated call in one state
 * changes nothing.
 */
using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Obrotro.Portica
{
    class CommunicationChannelEuemRelayServer
    {
        #region Data Members
        private NPServer _npServer;
        private bool _bStarted;
        #endregion
        #region Constructors
        public CommunicationChannelEuemRelayServer()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Principals without an allow entry here, such as administrators or interactive users
            // who are neither the owner nor LocalSystem, cannot open the pipe.
            PipeSecurity pipeSecurity = new PipeSecurity();

            pipeSecurity.SetAccessRule(
                new PipeAccessRule(WindowsIdentity.GetCurrent().Owner,
                                   PipeAccessRights.FullControl,
                                   AccessControlType.Allow));

            pipeSecurity.SetAccessRule(
                new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                                   PipeAccessRights.FullControl,
                                   AccessControlType.Allow));

            // Canonical ordering puts this deny ahead of the allows, so a network logon is refused
            // regardless of them.
            pipeSecurity.SetAccessRule(
                new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
                                   PipeAccessRights.FullControl,
                                   AccessControlType.Deny));

            IOCompletionPort iocp = Singleton<IOCompletionPort>.Instance;
            _npServer = new NPServer(iocp, new EuemRelayServerConn(Singleton<CommunicationChannelsFacade>.Instance), "CtxPicaSvcEuemRelay", pipeSecurity);

            functionTrace.Exit();
        }
        #endregion
        #region Public Methods
        public void StartAcceptingConnections()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            if (!_bStarted)
            {
                // The flag is set only after NPServer accepts the call, so an exception leaves the
                // server marked as not started.
                _npServer.StartAcceptingConnections(2);
                _bStarted = true;
            }

            functionTrace.Exit();
        }

        public void Stop()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            if (_bStarted)
            {
                // Stop runs only when started, and clearing the flag permits a later start call.
                _npServer.Stop();
                _bStarted = false;
            }

            functionTrace.Exit();
        }
        #endregion
        #region Public Properties
        /// <summary>
        /// Returns the NPServer even when stopped, since Stop does not release it.
        /// </summary>
        public NPServer NPServer
        {
            get
            {
                return (_npServer);
            }
        }
        #endregion
    }
}
