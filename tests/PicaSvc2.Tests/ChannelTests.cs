/*
 * Runs the service's named pipe servers and talks to them from a real pipe client. Each test
 * registers the message types it needs, starts a server through its singleton, connects a
 * NamedPipeClientStream and writes and reads whole frames through MessageSerializer. The
 * constructor starts the IOCompletionPort workers before any server is started. Dispose works in
 * reverse order: the started servers first, then the SendReceiveManager and the completion port,
 * then the registered message types. Session-agent tests also remove the per-session wait events
 * they left on the shared facade.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Portica;
using Obrotro.Portica.Base;
using Obrotro.Portica.Configuration;
using Xunit;

namespace PicaSvc2.Tests
{
    /// <summary>
    /// The named pipe channels as PorticaService.OnStart starts them (message types registered, the IOCP
    /// workers started, the server's StartAcceptingConnections), driven by a client on the real pipe.
    /// </summary>
    public class ChannelTests : IDisposable
    {
        /// <summary>
        /// Timeout in milliseconds for every connect, read, join and wait-handle check, so a server
        /// that never answers fails the test instead of blocking it.
        /// </summary>
        private const int Wait = 5000;
        /// <summary>
        /// HRESULT the config server puts in RetCode when a request names a value the configuration
        /// does not have.
        /// </summary>
        private const int E_INVALIDARG = unchecked((int)0x80070057);

        /// <summary>
        /// Message types this test registered, so Dispose can unregister exactly these and no
        /// others.
        /// </summary>
        private readonly List<PFCMSG> _registeredTypes = new List<PFCMSG>();
        /// <summary>
        /// Stop-and-release actions queued by the Start helpers, so Dispose stops only the servers
        /// this test started.
        /// </summary>
        private readonly List<Action> _stopServers = new List<Action>();

        public ChannelTests()
        {
            // Four completion-port workers, started before any server because the servers' pipe
            // I/O is completed on this port.
            Singleton<IOCompletionPort>.Instance.Start(4);
        }

        public void Dispose()
        {
            foreach (Action stopServer in _stopServers)
            {
                stopServer();
            }
            // Each singleton is stopped and then released.
            Singleton<SendReceiveManager>.Instance.Stop();
            Singleton<SendReceiveManager>.Release();
            Singleton<IOCompletionPort>.Instance.Stop();
            Singleton<IOCompletionPort>.Release();
            foreach (PFCMSG messageType in _registeredTypes)
            {
                // Unregistered last, after the servers and workers that decode incoming frames
                // have been stopped.
                Message.UnregisterMessageType(messageType);
            }
        }

        [Fact]
        public void ConfigRequest_ComesBackWithItsValueAndLinkedId()
        {
            // The config server answers from ConfigurationManager, so the manager must be
            // initialized before any request arrives.
            Assert.True(Singleton<ConfigurationManager>.Instance.Initialize());
            // The request prototype lets the server decode the client's frames; the response
            // prototype lets Receive return the typed response instead of a bare Message.
            Register(PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_STRING_VALUE_REQ, new MsgConfigGetReq<StringValueReq>());
            Register(PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_STRING_VALUE_RSP, new MsgConfigGetRsp<StringValueRsp, string>(0, null));
            StartConfigServer();

            using (NamedPipeClientStream client = Connect("CtxPicaSvcConfig"))
            {
                // Both requests are written before either reply is read, so the replies come back
                // in request order with their own LinkedIds.
                Send(client, ConfigStringRequest(ConfigSession.Protocol, 42));
                Send(client, ConfigStringRequest("/Portica/Session/NoSuchValue", 43));

                var found = Assert.IsType<MsgConfigGetRsp<StringValueRsp, string>>(Receive(client));
                var missing = Assert.IsType<MsgConfigGetRsp<StringValueRsp, string>>(Receive(client));

                Assert.Equal(42, found.LinkedId);
                Assert.Equal(0, found.RetCode);
                Assert.Equal("ICA", found.Value);
                Assert.Equal(43, missing.LinkedId);
                // An unknown name still gets a response, linked to 43, with E_INVALIDARG instead
                // of a value.
                Assert.Equal(E_INVALIDARG, missing.RetCode);
            }
        }

        [Fact]
        public void Server_AcceptsMoreClientsThanItsPendingAccepts()
        {
            Assert.True(Singleton<ConfigurationManager>.Instance.Initialize());
            Register(PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_STRING_VALUE_REQ, new MsgConfigGetReq<StringValueReq>());
            StartConfigServer();

            var clients = new List<NamedPipeClientStream>();
            try
            {
                // All four clients connect before any request is sent, so each connection must
                // have been accepted while the others are still open.
                for (int i = 0; i < 4; i++)
                {
                    clients.Add(Connect("CtxPicaSvcConfig"));
                }
                for (int i = 0; i < clients.Count; i++)
                {
                    Send(clients[i], ConfigStringRequest(ConfigSession.Protocol, 100 + i));
                    // Each reply carries its own client's LinkedId, for example 102 for the third
                    // client, which shows replies are not crossed between connections.
                    Assert.Equal(100 + i, Receive(clients[i]).LinkedId);
                }
            }
            finally
            {
                // Runs even when an assertion fails partway through the loop, so no pipe is left
                // open.
                clients.ForEach(client => client.Dispose());
            }
        }

        [Fact]
        public void SessionChannel_MessageBeforeIdentification_IsNotMappedToASession()
        {
            const int sessionId = 4711;
            StartSessionAgentServer();

            using (NamedPipeClientStream client = Connect("CtxPicaSvcSessionAgent"))
            {
                var request = new MsgSessionChangeNotificationReq();
                request.SessionChangeEvent = (int)SessionChangeReason.SessionLock;
                request.SessionId = sessionId;
                request.LinkedId = 7;
                // Sent as the first message, without a MsgClientIdentity before it.
                Send(client, request);

                Message response = Receive(client);

                // The request is still answered, with a session change response linked to 7.
                Assert.Equal((int)PFCMSG.PFCMSG_COM_SESSION_CHANGE_RSP, response.MessageType);
                Assert.Equal(7, response.LinkedId);
                // Session 4711 is not recorded as having an agent, because the connection never
                // identified itself.
                Assert.False(Singleton<CommunicationChannelsFacade>.Instance.SessionAgentIsRegistered(sessionId));
            }
        }

        [Fact]
        public void SessionChannel_IdentifiedClient_IsRegisteredUntilItCloses()
        {
            const int sessionId = 4712;
            CommunicationChannelsFacade facade = Singleton<CommunicationChannelsFacade>.Instance;
            StartSessionAgentServer();

            using (NamedPipeClientStream client = Connect("CtxPicaSvcSessionAgent"))
            {
                // The identity message alone registers this connection under session 4712.
                Send(client, Identity(sessionId));

                // Registration happens on the server's I/O path, so the test waits on the handle
                // rather than checking the state at once.
                Assert.True(facade.SessionAgentGetRegisteredWaitHandle(sessionId).WaitOne(Wait));
                Assert.True(facade.SessionAgentIsRegistered(sessionId));
            }

            // Leaving the using block closes the pipe; unregistration is also asynchronous and is
            // awaited the same way.
            Assert.True(facade.SessionAgentGetUnregisteredWaitHandle(sessionId).WaitOne(Wait));
            Assert.False(facade.SessionAgentIsRegistered(sessionId));
            // Without these calls the per-session events would stay on the singleton facade after
            // the test.
            facade.RemoveRegisteredEventsForAllFacades(sessionId);
            facade.RemoveUnregisteredEventsForAllFacades(sessionId);
        }

        [Fact]
        public void ServiceRequest_IsCompletedByTheClientsResponse()
        {
            const int sessionId = 4713;
            CommunicationChannelsFacade facade = Singleton<CommunicationChannelsFacade>.Instance;
            SendReceiveManager sendReceiveManager = Singleton<SendReceiveManager>.Instance;
            StartSessionAgentServer();

            using (NamedPipeClientStream client = Connect("CtxPicaSvcSessionAgent"))
            {
                Send(client, Identity(sessionId));
                Assert.True(facade.SessionAgentGetRegisteredWaitHandle(sessionId).WaitOne(Wait));

                var request = new MsgUserTokenHandleReq(1234);
                // The context is entered before the request is sent, so a response that arrives at
                // once still finds it. The request's nonzero LinkedId, checked below against the
                // received copy, is the key the reply must carry.
                SendReceiveContext context = sendReceiveManager.EnterSendReceiveContext(request);
                facade.SessionAgentSendMessage(sessionId, request);

                Message received = Receive(client);
                var response = new MsgUserTokenHandleRsp();
                response.Handle = 99;
                // Echoing the received LinkedId is what links this response to the waiting
                // context.
                response.LinkedId = received.LinkedId;
                Send(client, response);

                Assert.True(sendReceiveManager.WaitForSendReceiveContext(context, Wait));
                // Leave is called only after the wait, and the context's fields are read after it.
                sendReceiveManager.LeaveSendReceiveContext(context);
                Assert.Equal((int)PFCMSG.PFCMSG_COM_UP_GET_USER_TOKEN_HANDLE_REQ, received.MessageType);
                Assert.NotEqual(0, context.LinkedId);
                Assert.Equal(context.LinkedId, received.LinkedId);
                Assert.Equal(99, Assert.IsType<MsgUserTokenHandleRsp>(context.MessageToReceive).Handle);
            }
            facade.RemoveRegisteredEventsForAllFacades(sessionId);
            facade.RemoveUnregisteredEventsForAllFacades(sessionId);
        }

        [Fact]
        public void SendReceiveManagerStop_ReleasesAnInfiniteWait()
        {
            SendReceiveManager sendReceiveManager = Singleton<SendReceiveManager>.Instance;
            // This request is never sent, so only Stop can end the wait on its context.
            SendReceiveContext context = sendReceiveManager.EnterSendReceiveContext(new MsgLockWorkstationReq(true));

            // Starts true, so a false result can only come from the wait returning false.
            bool received = true;
            var waiter = new Thread(() => received = sendReceiveManager.WaitForSendReceiveContext(context, Timeout.Infinite));
            waiter.Start();
            sendReceiveManager.Stop();

            // Join has a timeout, so a wait that Stop does not release fails the test instead of
            // hanging it.
            Assert.True(waiter.Join(Wait));
            Assert.False(received);
            // A wait ended by Stop leaves no received message on the context.
            Assert.Null(context.MessageToReceive);
        }

        private void Register(PFCMSG messageType, Message prototype)
        {
            Message.RegisterMessageType(messageType, prototype);
            // Recorded so Dispose can unregister it.
            _registeredTypes.Add(messageType);
        }

        private void StartConfigServer()
        {
            Singleton<CommunicationChannelConfigServer>.Instance.StartAcceptingConnections();
            _stopServers.Add(() =>
            {
                Singleton<CommunicationChannelConfigServer>.Instance.Stop();
                Singleton<CommunicationChannelConfigServer>.Release();
            });
        }

        private void StartSessionAgentServer()
        {
            // The server decodes session change requests and user token responses coming from the
            // client, so both types must be registered before it accepts connections.
            Register(PFCMSG.PFCMSG_COM_SESSION_CHANGE_REQ, new MsgSessionChangeNotificationReq());
            Register(PFCMSG.PFCMSG_COM_UP_GET_USER_TOKEN_HANDLE_RSP, new MsgUserTokenHandleRsp());
            Singleton<CommunicationChannelSessionAgentServer>.Instance.StartAcceptingConnections();
            _stopServers.Add(() =>
            {
                Singleton<CommunicationChannelSessionAgentServer>.Instance.Stop();
                Singleton<CommunicationChannelSessionAgentServer>.Release();
            });
        }

        private static MsgConfigGetReq<StringValueReq> ConfigStringRequest(string name, int linkedId)
        {
            var request = new MsgConfigGetReq<StringValueReq>();
            request.Name = name;
            request.LinkedId = linkedId;
            return request;
        }

        internal static MsgClientIdentity Identity(int sessionId)
        {
            var identity = new MsgClientIdentity();
            identity.SessionId = sessionId;
            return identity;
        }

        internal static NamedPipeClientStream Connect(string pipeName)
        {
            // "." is the local machine.
            var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
            client.Connect(Wait);
            return client;
        }

        internal static void Send(Stream client, Message message)
        {
            byte[] frame = MessageSerializer.ToFrame(message);
            client.Write(frame, 0, frame.Length);
            // Flush pushes the whole frame out before the test starts waiting for a reply.
            client.Flush();
        }

        /// <summary>The next message; one of a type the service does not receive is read into <paramref name="buffer"/>'s type.</summary>
        internal static Message Receive(Stream client, Message buffer = null)
        {
            // The blocking pipe read runs on a task so the wait below can put a time limit on it.
            // A null buffer falls back to a plain Message.
            Task<Message> read = Task.Run(() => MessageSerializer.ReadFrame(client, buffer ?? new Message()));
            Assert.True(read.Wait(Wait), "no message within the wait");
            Assert.NotNull(read.Result);
            return read.Result;
        }
    }
}
