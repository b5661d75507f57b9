using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using Obrotro.Portica;
using Obrotro.Portica.Base;
using Obrotro.Portica.ICA;
using Obrotro.Portica.Interop;
using Obrotro.Utils.Kernel32;
using Xunit;

namespace PicaSvc2.Tests
{
    /// <summary>
    /// ICA listening and connections, through StackManager and its IcaListener as SessionManager drives them.
    /// The ICA driver stand-in listens on 127.0.0.1 at the policy's ICA port (a free port here, set in the
    /// policy registry), and a TcpClient plays the ICA client: its first lines are its data and credentials.
    /// </summary>
    public class IcaTests : IDisposable
    {
        private const int Wait = 10000;
        private const string PolicyKey = @"SOFTWARE\Policies\Obrotro\ICA\ICAPolicies";
        private const string PortValue = "IcaListenerPortNumber";
        private const string PorticaKey = @"SOFTWARE\Obrotro\Portica";
        private const string AutoListenValue = "AutoListenDebugModeSelected";

        private readonly int _port;
        private readonly SessionManager _sessionManager;
        private readonly List<IcaTestClient> _clients = new List<IcaTestClient>();

        public IcaTests()
        {
            _port = FreePort();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(PolicyKey))
            {
                key.SetValue(PortValue, _port, RegistryValueKind.DWord);
            }
            // Auto-listen debug mode: no broker validates the connection (PorticaService reads it once, so forget its answer).
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(PorticaKey))
            {
                key.SetValue(AutoListenValue, 1, RegistryValueKind.DWord);
            }
            ForgetAutoListenDebugMode();

            _sessionManager = SessionTests.StartSessionManager();
        }

        public void Dispose()
        {
            try
            {
                _sessionManager.Shutdown();
                foreach (IcaTestClient client in _clients)
                {
                    client.Dispose();
                }
            }
            finally
            {
                Singleton<SessionManager>.Release();
                WtsSessionTable.Reset();
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(PolicyKey, true))
                {
                    if (key != null)
                    {
                        key.DeleteValue(PortValue, false);
                    }
                }
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(PorticaKey, true))
                {
                    if (key != null)
                    {
                        key.DeleteValue(AutoListenValue, false);
                    }
                }
                ForgetAutoListenDebugMode();
                // What the service published for the sessions (PolicyWriter) and for policy filtering (FilterEvidence).
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Obrotro\ICA", false);
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\WOW6432Node\Obrotro\Portica\Policy", false);
            }
        }

        internal static void ForgetAutoListenDebugMode()
        {
            typeof(PorticaService).GetField("_bIsAutoListenDebugModeSelectedAlreadyCalled", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
            typeof(PorticaService).GetField("_bIsAutoListenDebugModeSelected", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
        }

        internal static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static StackManager Stack
        {
            get { return Singleton<StackManager>.Instance; }
        }

        // Connect a client that sends its first lines, and wait until the service has accepted it.
        private IcaTestClient Connect(params string[] hello)
        {
            IcaTestClient client = new IcaTestClient(_port);
            _clients.Add(client);
            client.Send(hello);
            client.Send("");
            Assert.Equal("accepted", client.ReadLine());
            return client;
        }

        private static IcaSession WaitForSession(Func<IcaSession, bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < Wait)
            {
                using (LockedItem<IcaSession> item = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                {
                    if (item != null && item.Item != null && condition(item.Item))
                    {
                        return item.Item;
                    }
                }
                Thread.Sleep(20);
            }
            return null;
        }

        private static void AssertReaches(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < Wait)
            {
                Thread.Sleep(20);
            }
            Assert.True(condition());
        }

        [Fact]
        public void Listener_AcceptsLoopbackClient_WhoseDataAndCredentialsReachTheStack_AndItsDropRaisesIcaDisconnect()
        {
            List<BROKENCLASS> reasons = new List<BROKENCLASS>();
            Stack.IcaDisconnect += args => { lock (reasons) { reasons.Add(args.Reason); } };
            Assert.True(Stack.StartListeners(true));
            Assert.Equal(StackManager.StackState.Listening, Stack.State);

            IcaTestClient client = Connect("name=testclient", "resolution=1280x1024", "user=alice", "domain=LAB", "password=s3cret");
            IcaSession session = WaitForSession(s => s.ID != 0);
            Assert.NotNull(session);
            Assert.Equal(IPAddress.Loopback, session.RemoteIPAddr);

            PICADDAPI_CONFIG config = new PICADDAPI_CONFIG();
            Assert.True(session.Stack.GetClientData(ref config));
            Assert.Equal("testclient", config.ClientName);
            Assert.Equal(1280u, config.HorizontalRes);
            Assert.Equal(1024u, config.VerticalRes);
            Assert.Equal(IPAddress.Loopback, config.ClientSockAddress.IPAddress);

            ClientCredentials credentials;
            Assert.True(session.Stack.GetCredentials(out credentials, config));
            using (credentials)
            using (UnmanagedBuffer password = new UnmanagedBuffer(credentials.PassSize, null))
            {
                Assert.Equal("alice", credentials.UserName);
                Assert.Equal("LAB", credentials.DomainName);
                Assert.True(credentials.GetClearTextPassword(password));
                Assert.Equal("s3cret", Marshal.PtrToStringUni(password.Address));
            }

            // The client goes away without a word: an unexpected break.
            client.Dispose();
            AssertReaches(() => { lock (reasons) { return reasons.Count > 0; } });
            lock (reasons)
            {
                Assert.Equal(BROKENCLASS.Unexpected, reasons[0]);
            }
        }

        [Fact]
        public void AcrCookieIssuedAtLogon_IsAcceptedOnReconnect_AndAWrongOneRefused()
        {
            Assert.True(Stack.StartListeners(true));
            IcaTestClient first = Connect("name=testclient", "user=alice", "domain=", "password=s3cret");
            Assert.NotNull(WaitForSession(s => s.ID != 0));
            WinBaseFsm console = _sessionManager.RetrieveWinFsm(WtsSessionTable.ConsoleSessionId);
            AssertReaches(() => console.CurrentStateName == "RemoteConsoleLoggedOut");

            // (A local account: no domain. A DOMAIN\user has no identity under Mono for IcaSession.SetDisconnectEventForUser.)
            WtsSessionTable.Logon(WtsSessionTable.ConsoleSessionId, "alice", "");
            _sessionManager.OnSessionChange(Change(SessionChangeReason.SessionLogon, WtsSessionTable.ConsoleSessionId));
            string cookie = first.ReadUntil("cookie=");
            Assert.NotNull(cookie);

            // The user locks the session, then the connection drops: the stack listens for the client's reconnection.
            _sessionManager.OnSessionChange(Change(SessionChangeReason.SessionLock, WtsSessionTable.ConsoleSessionId));
            AssertReaches(() => console.CurrentStateName == "RemoteConsoleLocked");
            first.Dispose();
            AssertReaches(() => console.CurrentStateName == "ConsoleLocked" && Stack.ListenType == StackManager.ListenSubstate.Acr);

            // With the cookie issued at logon the console's machine takes the reconnection as an auto client reconnection
            // (and the client gets a new cookie).
            IcaTestClient right = Connect("name=testclient", cookie);
            AssertReaches(() => console.CurrentStateName == "RemoteConsoleReconnectLocked");
            Assert.True(IsAcrConnection(console));
            string renewed = right.ReadUntil("cookie=");
            Assert.NotNull(renewed);
            Assert.NotEqual(cookie, renewed);
            right.Dispose();
            AssertReaches(() => console.CurrentStateName == "ConsoleLocked" && Stack.ListenType == StackManager.ListenSubstate.Acr);

            // With a wrong cookie it is a plain reconnection to the locked console.
            IcaTestClient wrong = Connect("name=testclient", "cookie=" + new string('0', 64));
            AssertReaches(() => console.CurrentStateName == "RemoteConsoleReconnectLocked");
            Assert.False(IsAcrConnection(console));

            // The client ends the session itself: a disconnect, after which the service closes the connection.
            List<BROKENCLASS> reasons = new List<BROKENCLASS>();
            Stack.IcaDisconnect += args => { lock (reasons) { reasons.Add(args.Reason); } };
            wrong.Send("disconnect");
            Assert.Equal("disconnected", wrong.ReadUntil("disconnected"));
            lock (reasons)
            {
                Assert.Equal(new[] { BROKENCLASS.Disconnect }, reasons.ToArray());
            }
        }

        // The ACR decision the session machine took for the current connection.
        private static bool IsAcrConnection(WinBaseFsm fsm)
        {
            return (bool)typeof(WinBaseFsm).GetField("_bAcrConnection", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(fsm);
        }

        private static SessionChangeDescription Change(SessionChangeReason reason, int sessionId)
        {
            return (SessionChangeDescription)Activator.CreateInstance(typeof(SessionChangeDescription),
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new object[] { reason, sessionId }, null);
        }
    }

    /// <summary>A line-based ICA client over loopback TCP, with bounded reads.</summary>
    internal sealed class IcaTestClient : IDisposable
    {
        private readonly TcpClient _tcp;
        private readonly StreamReader _reader;
        private readonly StreamWriter _writer;

        public IcaTestClient(int port)
        {
            _tcp = new TcpClient();
            _tcp.Connect(IPAddress.Loopback, port);
            _tcp.ReceiveTimeout = 10000;
            NetworkStream stream = _tcp.GetStream();
            _reader = new StreamReader(stream);
            _writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
        }

        public void Send(params string[] lines)
        {
            foreach (string line in lines)
            {
                _writer.WriteLine(line);
            }
        }

        // The next line from the service, or null at end of stream.
        public string ReadLine()
        {
            return _reader.ReadLine();
        }

        // Read lines until one starts with prefix; returns it (or null at end of stream).
        public string ReadUntil(string prefix)
        {
            string line;
            while ((line = _reader.ReadLine()) != null && !line.StartsWith(prefix))
            {
            }
            return line;
        }

        public void Dispose()
        {
            _tcp.Close();
        }
    }
}
