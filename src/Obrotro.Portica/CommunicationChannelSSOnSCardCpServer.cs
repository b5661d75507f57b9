using System.IO.Pipes;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    #region Server Connection
    internal class CommunicationChannelSSOnSCardCpServer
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
        public CommunicationChannelSSOnSCardCpServer()
        {
            FunctionTrace fTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            PipeSecurity security = new PipeSecurity();
            security.SetAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().Owner, PipeAccessRights.FullControl, AccessControlType.Allow));
            security.SetAccessRule(new PipeAccessRule(new SecurityIdentifier("S-1-5-18"), PipeAccessRights.FullControl, AccessControlType.Allow));
            security.SetAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
            IOCompletionPort iocp = Singleton<IOCompletionPort>.Instance;
            _npServer = new NPServer(iocp, new SSOnSCardCpServerConn(Singleton<CommunicationChannelsFacade>.Instance), "CtxPicaSvcSCardAuthenticator", security);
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
    }

    internal class SSOnSCardCpServerConn : CommunicationChannelServerConn
    {
        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="communicationChannelsFacade">Facade that dispatches the channel messages</param>
        public SSOnSCardCpServerConn(CommunicationChannelsFacade communicationChannelsFacade)
            : base(communicationChannelsFacade)
        {
        }
        #endregion

        /*Constructor used when we do clone*/
        public SSOnSCardCpServerConn(CommunicationChannelsFacade communicationChannelsFacade, NPServer npServer)
            : base(communicationChannelsFacade, npServer)
        {
        }

        public override NPServerConnection Clone(NPServer npServer)
        {
            return new SSOnSCardCpServerConn(CommunicationChannelsFacade, npServer);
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
            CommunicationChannelsFacade.SCardAuthenticatorRegister(this);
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
            CommunicationChannelsFacade.SCardAuthenticatorReceiveMessage(this, message);
            ReadMessage(new Message());
            fTrace.Exit();
        }

        public override void OnWriteMessage(Message message)
        {
        }

        public override void OnDisconnectingIO(IOContext ioContext)
        {
            FunctionTrace fTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            CommunicationChannelsFacade.SCardAuthenticatorUnregister(this);
            fTrace.Exit();
        }

        #endregion
    }

    #endregion Server Connection
}
