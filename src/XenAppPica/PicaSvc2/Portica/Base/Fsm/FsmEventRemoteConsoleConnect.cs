/*
 * Waitable state-machine event for a remote console connection. It bundles the ICA connection, its
 * client stack, the remote IP address and whether the connection was already accepted, all fixed
 * at construction. It also carries a Result flag whose first value comes from the constructor.
 */
using System.Collections.Generic;
using System.Net;
using Obrotro.Portica.ICA;
using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    internal class FsmEventRemoteConsoleConnect : FsmWaitableEvent
    {
        private IcaConnection _connection;
        private IcaClientStack _stack;
        private IPAddress _remoteIPAddress;
        private bool _connectionAlreadyAccepted;
        private bool _result;

        public FsmEventRemoteConsoleConnect(IcaConnection connection, IcaClientStack stack, IPAddress remoteIPAddress,
            bool connectionAlreadyAccepted, bool result)
            : base(EventIds.RemoteConsoleConnect)
        {
            _connection = connection;
            _stack = stack;
            _remoteIPAddress = remoteIPAddress;
            _connectionAlreadyAccepted = connectionAlreadyAccepted;
            _result = result;
        }

        public IcaConnection Connection
        {
            get { return _connection; }
        }

        public IcaClientStack Stack
        {
            get { return _stack; }
        }

        public IPAddress RemoteIPAddress
        {
            get { return _remoteIPAddress; }
        }

        public bool ConnectionAlreadyAccepted
        {
            get { return _connectionAlreadyAccepted; }
        }

        /// <summary>
        /// This is the only property with a setter: a write replaces the value the constructor
        /// took, and later readers see the latest write.
        /// </summary>
        public bool Result
        {
            get { return _result; }
            set { _result = value; }
        }
    }
}
