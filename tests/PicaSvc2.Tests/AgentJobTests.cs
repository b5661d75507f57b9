using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using Microsoft.Win32;
using Obrotro.Portica;
using Obrotro.Portica.Base;
using Obrotro.Portica.Interop;
using Xunit;

namespace PicaSvc2.Tests
{
    /// <summary>
    /// The agents' jobs through the running service (Service.Main, OnStart) and its real named pipes: the agent
    /// connects, identifies with its Windows session, and talks to the session's state machine. Each test uses
    /// its own remote (RDP) session of the wtsapi32 stand-in and ends it; the jobs that only a remote console
    /// (an ICA client on the console session) reaches bring the console back to its logon screen afterwards.
    /// So the order of the tests does not matter.
    /// </summary>
    public sealed class AgentJobTests : IClassFixture<RunningService>, IDisposable
    {
        private const int Wait = 10000;
        private const string UserSid = "S-1-5-21-1-2-3-1001";
        private const int ConsoleId = WtsSessionTable.ConsoleSessionId;
        private const string PortPolicyKey = @"SOFTWARE\Policies\Obrotro\ICA\ICAPolicies";
        private const string PortValue = "IcaListenerPortNumber";
        private const string PorticaKey = @"SOFTWARE\Obrotro\Portica";
        private const string AutoListenValue = "AutoListenDebugModeSelected";

        private readonly RunningService _service;
        private readonly HashSet<string> _keysBefore;
        private readonly List<Action> _restoreRegistry = new List<Action>();

        public AgentJobTests(RunningService service)
        {
            _service = service;
            _keysBefore = RegistryKeys();
        }

        /// <summary>Removes the registry keys that the test's service work created (PolicyWriter, session keys, ICA policies).</summary>
        public void Dispose()
        {
            HashSet<string> keys = RegistryKeys();
            foreach (string name in keys.Where(name => !_keysBefore.Contains(name) && _keysBefore.Contains(name.Substring(0, name.LastIndexOf('\\')))))
            {
                Registry.LocalMachine.DeleteSubKeyTree(name, false);
            }
        }

        private static HashSet<string> RegistryKeys()
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "SOFTWARE" };
            using (RegistryKey software = Registry.LocalMachine.OpenSubKey("SOFTWARE"))
            {
                AddSubKeyNames(software, "SOFTWARE", names);
            }
            return names;
        }

        private static void AddSubKeyNames(RegistryKey key, string path, HashSet<string> names)
        {
            foreach (string name in key.GetSubKeyNames())
            {
                names.Add(path + "\\" + name);
                using (RegistryKey subKey = key.OpenSubKey(name))
                {
                    AddSubKeyNames(subKey, path + "\\" + name, names);
                }
            }
        }

        private static SessionManager Sessions
        {
            get { return Singleton<SessionManager>.Instance; }
        }

        private static CommunicationChannelsFacade Channels
        {
            get { return Singleton<CommunicationChannelsFacade>.Instance; }
        }

        private void SessionChange(SessionChangeReason reason, int sessionId)
        {
            _service.Call("OnSessionChange", SessionTests.Change(reason, sessionId));
        }

        /// <summary>A remote (RDP) session connects: its machine waits at the logon screen.</summary>
        private WinBaseFsm RemoteSessionAtLogonScreen(int sessionId)
        {
            WtsSessionTable.Add(sessionId, "RDP-Tcp#" + sessionId, WTS_CONNECTSTATE_CLASS.WTSConnected);
            SessionChange(SessionChangeReason.RemoteConnect, sessionId);
            WinBaseFsm fsm = Sessions.RetrieveWinFsm(sessionId);
            SessionTests.AssertReaches(fsm, "RemoteSessionLoggedOut");
            return fsm;
        }

        private void Logon(int sessionId, string user)
        {
            WtsSessionTable.Logon(sessionId, user, string.Empty);
            SessionChange(SessionChangeReason.SessionLogon, sessionId);
        }

        /// <summary>
        /// The session ends: the session agent reports the logoff (the machine takes it once it is done with what it
        /// has queued), the machine is destroyed, the channels forget the session and Windows logs it off.
        /// </summary>
        private void EndSession(int sessionId)
        {
            if (Sessions.RetrieveWinFsm(sessionId) != null)
            {
                Sessions.OnSessionAgentSessionChange(SessionChangeReason.SessionLogoff, sessionId);
            }
            Sessions.DestroyWinFsm(sessionId);
            SessionChange(SessionChangeReason.SessionLogoff, sessionId);
            WtsSessionTable.Logoff(sessionId);
        }

        private static NamedPipeClientStream Agent(string pipeName, int sessionId, Func<int, System.Threading.WaitHandle> registered)
        {
            NamedPipeClientStream agent = ChannelTests.Connect(pipeName);
            ChannelTests.Send(agent, ChannelTests.Identity(sessionId));
            Assert.True(registered(sessionId).WaitOne(Wait), pipeName + " agent not registered");
            return agent;
        }

        /// <summary>
        /// An ICA client connects to the console (the ICA driver stand-in listens on a free loopback port; auto-listen
        /// debug mode: no broker validates the connection): the console's machine goes to the remote console logon screen.
        /// </summary>
        private IcaTestClient IcaClientOnConsole(out WinBaseFsm console)
        {
            int port = IcaTests.FreePort();
            SetDword(PortPolicyKey, PortValue, port);
            SetDword(PorticaKey, AutoListenValue, 1);
            IcaTests.ForgetAutoListenDebugMode();
            Assert.True(Singleton<StackManager>.Instance.StartListeners(true));

            IcaTestClient client = new IcaTestClient(port);
            client.Send("name=agentjobs", "user=alice", "domain=", "password=s3cret", "");
            Assert.Equal("accepted", client.ReadLine());
            console = Sessions.RetrieveWinFsm(ConsoleId);
            SessionTests.AssertReaches(console, "RemoteConsoleLoggedOut");
            return client;
        }

        /// <summary>
        /// The ICA client disconnects. The machine has the session agent lock the workstation and waits for the lock,
        /// which Windows reports (SessionLock); then the service ends the ICA session.
        /// </summary>
        private void DisconnectIcaClient(IcaTestClient client, NamedPipeClientStream sessionAgent)
        {
            client.Send("disconnect");
            Message request;
            do
            {
                request = ChannelTests.Receive(sessionAgent);
            }
            while (request.MessageType != (int)PFCMSG.PFCMSG_COM_LOCKWORKSTATION_REQ);
            SessionChange(SessionChangeReason.SessionLock, ConsoleId);
            Assert.Equal("disconnected", client.ReadUntil("disconnected"));
        }

        /// <summary>The ICA client has gone: the listeners stop, and the console is back at its local logon screen.</summary>
        private void EndIcaOnConsole(IcaTestClient client)
        {
            try
            {
                client.Dispose();
                Singleton<StackManager>.Instance.StopListeners(true);
                EndSession(ConsoleId);
                SessionChange(SessionChangeReason.ConsoleConnect, ConsoleId);
                SessionTests.AssertReaches(Sessions.RetrieveWinFsm(ConsoleId), "ConsoleLoggedOut");
            }
            finally
            {
                _restoreRegistry.ForEach(restore => restore());
                IcaTests.ForgetAutoListenDebugMode();
            }
        }

        /// <summary>Sets a DWORD value in HKLM; the test's end removes it (and Dispose the keys it created).</summary>
        private void SetDword(string keyName, string valueName, int value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyName))
            {
                key.SetValue(valueName, value, RegistryValueKind.DWord);
            }
            _restoreRegistry.Add(() =>
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName, true))
                {
                    key.DeleteValue(valueName, false);
                }
            });
        }

        private static object NonPublic(WinBaseFsm fsm, string name)
        {
            FieldInfo field = typeof(WinBaseFsm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
            if (field != null)
            {
                return field.GetValue(fsm);
            }
            return typeof(WinBaseFsm).GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(fsm);
        }

        [Fact]
        public void SessionAgent_AnswersTheTokenRequestOfTheLogon_AndItsLogoffNotificationEndsTheSession()
        {
            const int sessionId = 51;
            WinBaseFsm fsm = RemoteSessionAtLogonScreen(sessionId);
            try
            {
                using (NamedPipeClientStream agent = Agent("CtxPicaSvcSessionAgent", sessionId, Channels.SessionAgentGetRegisteredWaitHandle))
                {
                    // At the logon the machine asks the agent for the user's token, for the service's own process.
                    Logon(sessionId, "bob");
                    var tokenRequest = Assert.IsType<MsgUserTokenHandleReq>(ChannelTests.Receive(agent, new MsgUserTokenHandleReq(0)));
                    Assert.Equal((int)PFCMSG.PFCMSG_COM_UP_GET_USER_TOKEN_HANDLE_REQ, tokenRequest.MessageType);
                    Assert.Equal(Process.GetCurrentProcess().Id, tokenRequest.TargetProcessId);
                    var tokenResponse = new MsgUserTokenHandleRsp();
                    tokenResponse.Handle = 0x4d2;
                    tokenResponse.LinkedId = tokenRequest.LinkedId;
                    ChannelTests.Send(agent, tokenResponse);

                    // Then it has the agent tell the print service of the logon.
                    var printerRequest = Assert.IsType<MsgNotifyPrinterServiceReq>(ChannelTests.Receive(agent, new MsgNotifyPrinterServiceReq(0, 0)));
                    Assert.Equal((int)PFCMSG.PFCMSG_COM_NOTIFY_PRINTER_SERVICE_REQ, printerRequest.MessageType);
                    Assert.Equal((int)SessionChangeReason.SessionLogon, printerRequest.SessionChangeReason);
                    Assert.Equal(sessionId, printerRequest.SessionId);
                    var printerResponse = new MsgNotifyPrinterServiceRsp();
                    printerResponse.LinkedId = printerRequest.LinkedId;
                    ChannelTests.Send(agent, printerResponse);

                    SessionTests.AssertReaches(fsm, "RemoteSessionLoggedOn");
                    Assert.Equal(new IntPtr(0x4d2), fsm.UserTokenHandle);

                    // The agent reports the logoff; the service answers once the machine has taken it.
                    var logoff = new MsgSessionChangeNotificationReq();
                    logoff.SessionChangeEvent = (int)SessionChangeReason.SessionLogoff;
                    logoff.SessionId = sessionId;
                    logoff.LinkedId = 77;
                    ChannelTests.Send(agent, logoff);
                    Message acknowledgment = ChannelTests.Receive(agent);

                    Assert.Equal((int)PFCMSG.PFCMSG_COM_SESSION_CHANGE_RSP, acknowledgment.MessageType);
                    Assert.Equal(77, acknowledgment.LinkedId);
                    if (PorticaService.IsDelayLogoffNotificationEnabled)
                    {
                        Assert.Equal("RemoteSessionLoggingOff", fsm.CurrentStateName);
                    }
                    else
                    {
                        Assert.Equal("Final", fsm.CurrentStateName);
                        Assert.Null(Sessions.RetrieveWinFsm(sessionId));
                    }
                }
            }
            finally
            {
                EndSession(sessionId);
            }
        }

        [Fact]
        public void WinlogonHook_PreLogonPreLogoffAndShutdown_ReachTheSessionsMachine()
        {
            const int sessionId = 61;
            WinBaseFsm fsm = RemoteSessionAtLogonScreen(sessionId);
            try
            {
                using (NamedPipeClientStream hook = Agent("CtxPicaSvcWinlogonHook", sessionId, Channels.WinlogonHookGetRegisteredWaitHandle))
                {
                    Func<WinlogonNotificationType, int, Message> notify = (type, linkedId) =>
                    {
                        var notification = new MsgWinlogonNotificationReq();
                        notification.NotificationType = type;
                        notification.SessionId = sessionId;
                        notification.UserSid = UserSid;
                        notification.LinkedId = linkedId;
                        ChannelTests.Send(hook, notification);
                        return ChannelTests.Receive(hook);
                    };

                    // The reply comes once the machine has taken the notification.
                    Message preLogon = notify(WinlogonNotificationType.PreLogon, 8);
                    Assert.Equal((int)PFCMSG.PFCMSG_COM_WINLOGON_NOTIFICATION_RSP, preLogon.MessageType);
                    Assert.Equal(8, preLogon.LinkedId);
                    Assert.Equal(UserSid, fsm.UserSid);
                    Assert.Equal("RemoteSessionLoggedOut", fsm.CurrentStateName);

                    Logon(sessionId, "bob");
                    SessionTests.AssertReaches(fsm, "RemoteSessionLoggedOn");

                    Message preLogoff = null;
                    SessionTests.AssertHandlerRan(SessionTests.Traced(() => preLogoff = notify(WinlogonNotificationType.PreLogoff, 9)),
                        "RemoteSessionLoggedOn_OnPreLogoff");
                    Assert.Equal(9, preLogoff.LinkedId);

                    Message reboot = null;
                    SessionTests.AssertHandlerRan(SessionTests.Traced(() => reboot = notify(WinlogonNotificationType.ShutdownReboot, 10)),
                        "RemoteSessionLoggedOn_OnShutdown");
                    Assert.Equal(10, reboot.LinkedId);
                    Assert.Equal("RemoteSessionLoggedOn", fsm.CurrentStateName);
                }
            }
            finally
            {
                EndSession(sessionId);
            }
        }

        [Fact]
        public void CredentialProviders_RegistrationsBringUpTheSessionsMachine_AndTheFiltersTicketReachesIt()
        {
            const int sessionId = 81;
            const int smartCardSessionId = 82;
            // Sessions that Windows has but the service has not heard of yet (no RemoteConnect).
            WtsSessionTable.Add(sessionId, "RDP-Tcp#" + sessionId, WTS_CONNECTSTATE_CLASS.WTSConnected);
            WtsSessionTable.Add(smartCardSessionId, "RDP-Tcp#" + smartCardSessionId, WTS_CONNECTSTATE_CLASS.WTSConnected);
            try
            {
                // A provider's registration creates the machine of its session, which recovers into the remote logon screen.
                using (Agent("CtxPicaSvcAuthenticator", sessionId, Channels.AuthenticatorGetRegisteredWaitHandle))
                using (Agent("CtxPicaSvcSCardAuthenticator", smartCardSessionId, Channels.SCardAuthenticatorGetRegisteredWaitHandle))
                using (NamedPipeClientStream filter = Agent("CtxPicaSvcAuthenticatorFilter", sessionId, Channels.AuthenticatorFilterGetRegisteredWaitHandle))
                {
                    WinBaseFsm fsm = Sessions.RetrieveWinFsm(sessionId);
                    WinBaseFsm smartCardFsm = Sessions.RetrieveWinFsm(smartCardSessionId);
                    Assert.NotNull(fsm);
                    Assert.NotNull(smartCardFsm);
                    SessionTests.AssertReaches(fsm, "RemoteSessionLoggedOut");
                    SessionTests.AssertReaches(smartCardFsm, "RemoteSessionLoggedOut");

                    // The filter passes the brokered logon ticket on; the machine joins its two parts and has it validated.
                    var ticket = new MsgBrokeredRemoteSessionTicket();
                    ticket.SessionId = sessionId;
                    ticket.Ticket1 = "T1";
                    ticket.Ticket2 = "\\T2";
                    ChannelTests.Send(filter, ticket);

                    Func<string> validation = () => NonPublic(fsm, "_lastRemoteSessionValidateConnectionStatus").ToString();
                    Stopwatch watch = Stopwatch.StartNew();
                    while (validation() == "NotCalled" && watch.ElapsedMilliseconds < Wait)
                    {
                        System.Threading.Thread.Sleep(10);
                    }
                    // No broker agent answers here (COM), so the validation fails and no SSO credentials go to the provider.
                    Assert.Equal("CalledFromBrokeredTicketEventWithFailure", validation());
                    Assert.Equal("T1T2", ((ClientCredentials)NonPublic(fsm, "Credentials")).Ticket);
                    Assert.Equal("RemoteSessionLoggedOut", fsm.CurrentStateName);
                }
            }
            finally
            {
                EndSession(sessionId);
                EndSession(smartCardSessionId);
            }
        }

        [Fact]
        public void UserAgent_RegisteredInTheRemoteConsole_GetsStartShell_AndStopShellWhenTheClientDisconnects()
        {
            WinBaseFsm console;
            IcaTestClient client = IcaClientOnConsole(out console);
            try
            {
                WtsSessionTable.Logon(ConsoleId, "alice", string.Empty);
                SessionChange(SessionChangeReason.SessionLogon, ConsoleId);
                SessionTests.AssertReaches(console, "RemoteConsoleLoggedOn");

                // The user agent starts in the user's session and registers: the machine has it start the shell.
                // (The session agent is there to lock the workstation at the disconnection.)
                using (NamedPipeClientStream sessionAgent = Agent("CtxPicaSvcSessionAgent", ConsoleId, Channels.SessionAgentGetRegisteredWaitHandle))
                using (NamedPipeClientStream userAgent = Agent("CtxPicaSvcUserAgent", ConsoleId, Channels.UserAgentGetRegisteredWaitHandle))
                {
                    Assert.Equal((int)PFCMSG.PFCMSG_COM_START_SHELL, ChannelTests.Receive(userAgent).MessageType);

                    // The ICA client disconnects: the machine has the agent stop the shell.
                    DisconnectIcaClient(client, sessionAgent);
                    Assert.Equal((int)PFCMSG.PFCMSG_COM_STOP_SHELL, ChannelTests.Receive(userAgent).MessageType);
                }
            }
            finally
            {
                EndIcaOnConsole(client);
            }
        }

        [Fact]
        public void EuemRelay_GetsTheTimingsTheRemoteConsoleRecordsAtPreLogon()
        {
            WinBaseFsm console;
            IcaTestClient client = IcaClientOnConsole(out console);
            try
            {
                using (NamedPipeClientStream sessionAgent = Agent("CtxPicaSvcSessionAgent", ConsoleId, Channels.SessionAgentGetRegisteredWaitHandle))
                using (NamedPipeClientStream relay = Agent("CtxPicaSvcEuemRelay", ConsoleId, Channels.EuemRelayGetRegisteredWaitHandle))
                {
                    // The user's credentials are accepted (winlogon's PreLogon): the machine records two timings.
                    Sessions.OnWinlogonHookNotification(WinlogonNotificationType.PreLogon, ConsoleId, UserSid);

                    var authentication = Assert.IsType<MsgEuemRecordInfo>(ChannelTests.Receive(relay, new MsgEuemRecordInfo(0, 0, null)));
                    var logonScriptStart = Assert.IsType<MsgEuemRecordInfo>(ChannelTests.Receive(relay, new MsgEuemRecordInfo(0, 0, null)));
                    EuemData timings = (EuemData)NonPublic(console, "_euemData");

                    Assert.Equal((int)PFCMSG.PFCMSG_COM_EUEM_RECORD_INFO, authentication.MessageType);
                    Assert.Equal(ConsoleId, authentication.SessionId);
                    Assert.Equal((int)EuemInfoType.CredentialAuthenticationDuration, authentication.InfoType);
                    Assert.Equal(timings.CredentialAuthentication.Duration.ToString(), authentication.Info);
                    Assert.Equal(ConsoleId, logonScriptStart.SessionId);
                    Assert.Equal((int)EuemInfoType.LogonScriptDurationStart, logonScriptStart.InfoType);
                    Assert.Equal(timings.LogonScript.Start.ToString(), logonScriptStart.Info);

                    DisconnectIcaClient(client, sessionAgent);
                }
            }
            finally
            {
                EndIcaOnConsole(client);
            }
        }
    }
}
