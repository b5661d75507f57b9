using System.IO.Pipes;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    #region start user agent listener
    internal class CommunicationChannelUserAgentServer
    {
        #region Member Variables

        /// <summary>
        /// Named pipe server
        /// </summary>
        private NPServer _npServer;

        /// <summary>
        /// Start Accepting Connections for the first time
        /// </summary>
        private bool _bStarted = false;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public CommunicationChannelUserAgentServer()
        {
            FunctionTrace fTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            PipeSecurity security = new PipeSecurity();
            security.SetAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().Owner, PipeAccessRights.FullControl, AccessControlType.Allow));
            security.SetAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
            IOCompletionPort iocp = Singleton<IOCompletionPort>.Instance;
            _npServer = new NPServer(iocp,
                                     new UserAgentServerConn(Singleton<CommunicationChannelsFacade>.Instance),
                                     "CtxPicaSvcUserAgent",
                                     security);
            fTrace.Exit();
        }

        #endregion

        public void StartAcceptingConnections()
        {
            FunctionTrace fTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            if (!_bStarted)
            {
                _npServer.StartAcceptingConnections(2);
                _bStarted = true;
            }

            fTrace.Exit();
        }

        /// <summary>
        /// Stop the named pipe server
        /// </summary>
        public void Stop()
        {
            FunctionTrace fTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            if (_bStarted)
            {
                _npServer.Stop();
                _bStarted = false;
            }

            fTrace.Exit();
        }

        public NPServer NPServer
        {
            get
            {
                return _npServer;
            }
        }
    }
    #endregion start user agent listener

    internal class UserAgentServerConn : CommunicationChannelServerConn
    {
        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        public UserAgentServerConn(CommunicationChannelsFacade communicationChannelsFacade)
            : base(communicationChannelsFacade)
        {
        }
        #endregion

        /*Constructor used when we do clone*/
        public UserAgentServerConn(CommunicationChannelsFacade communicationChannelsFacade, NPServer npServer)
            : base(communicationChannelsFacade, npServer)
        {
        }

        public override NPServerConnection Clone(NPServer npServer)
        {
            return new UserAgentServerConn(CommunicationChannelsFacade, npServer);
        }

        #region NPServer Callbacks Overrides
        /// <summary>
        /// Overriden from NPServerConnection class. OnConnectedIO will be called when a connection to a client is made.
        /// This also calls ReadMessage so we can read the messages from a client.
        /// </summary>
        /// <param name="ioContext"></param>
        public override void OnConnectedIO(IOContext ioContext)
        {
            FunctionTrace fTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            CommunicationChannelsFacade.UserAgentRegister(this);
            ReadMessage(new Message());
            fTrace.Exit();
        }

        /// <summary>
        /// Overriden from NPServerConnection class. OnReadMessage will be called when message is recvd from a client..
        /// This also calls ReadMessage again so we can read further messages from a client.
        /// </summary>
        /// <param name="message"></param>
        public override void OnReadMessage(Message message)
        {
            FunctionTrace fTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            CommunicationChannelsFacade.UserAgentReceiveMessage(this, message);
            ReadMessage(new Message());
            fTrace.Exit();
        }

        public override void OnWriteMessage(Message message)
        {
        }

        public override void OnDisconnectingIO(IOContext ioContext)
        {
            FunctionTrace fTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            CommunicationChannelsFacade.UserAgentUnregister(this);
            fTrace.Exit();
        }

        #endregion
    }
}
