using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Text;
using Microsoft.Win32;
using Obrotro.Portica;
using Obrotro.Portica.Base;
using Obrotro.Portica.Interop;
using Obrotro.Portica.Properties;
using Xunit;

namespace PicaSvc2.Tests
{
    /// <summary>
    /// The ICA interface and DVC controller jobs through the running service (Service.Main, OnStart) and its real
    /// named pipes. The service runs in its default (brokered) mode: it reaches the broker agent by COM activation,
    /// which Mono does not have, so every broker call fails as when the broker agent is not running.
    /// And the entry point's install, uninstall and add-service-SID commands.
    /// </summary>
    public class IfaceJobTests : IClassFixture<RunningService>
    {
        private const int ConsoleId = WtsSessionTable.ConsoleSessionId;
        private const string PolicyKey = @"SOFTWARE\Policies\Obrotro\ICA\ICAPolicies";
        private const string PortValue = "IcaListenerPortNumber";
        private const string PorticaKey = @"SOFTWARE\Obrotro\Portica";
        private const string AutoListenValue = "AutoListenDebugModeSelected";

        public IfaceJobTests(RunningService service)
        {
            Assert.NotNull(service.Service);
        }

        [Fact]
        public void IcaIface_AppEventAndReverseSeamlessAppsGoToTheBroker_AndAppLaunchInfoIsAnsweredWithDefaults()
        {
            Guid consoleKey = Singleton<SessionManager>.Instance.RetrieveWinFsm(ConsoleId).SessionKey;
            Guid rsSessionKey = Guid.NewGuid();
            Message answer = null;

            List<string> trace = SessionTests.Traced(() =>
            {
                using (NamedPipeClientStream client = ChannelTests.Connect("CtxPicaSvcIcaIface"))
                {
                    ChannelTests.Send(client, new MsgNotifyAppEvent { SessionId = ConsoleId, NotificationType = AppEventNotificationType.AppKilled, BrowserName = "Notepad" });
                    ChannelTests.Send(client, new MsgEnumRSAppsReq { SessionKey = rsSessionKey.ToString(), LinkedId = 11 });
                    ChannelTests.Send(client, new MsgAppLaunchInfoReq { BrowserName = "Notepad", LinkedId = 10 });

                    // One connection's messages are handled in order. The broker gives no reverse-seamless list
                    // (null), so that request has no answer, and the first answer is the launch info's.
                    answer = ChannelTests.Receive(client, new MsgAppLaunchInfoRsp(default(MsgAppLaunchInfoRsp.AppDetails)));
                }
            });

            // The app event of the console session's application goes to the broker with the session's key.
            Assert.Contains(trace, line => line.Contains("BrokerAgentFacade.BrokerAgentNotifyAppEvent SessionKey: " + consoleKey + " Event: AppEvent_AppKilled BrowserName: Notepad"));
            Assert.Contains(trace, line => line.Contains("BrokerAgentFacade.BrokerAgentEnumerateReverseSeamlessApps SessionKey: " + rsSessionKey));

            // Without the broker's launch info the answer carries the defaults AppCenter expects.
            Assert.Equal((int)PFCMSG.PFCMSG_COM_GET_APPLAUNCHINFO_RSP, answer.MessageType);
            Assert.Equal(10, answer.LinkedId);
            MsgAppLaunchInfoRsp.AppDetails expected = new MsgAppLaunchInfoRsp.AppDetails
            {
                DisplayName = "", ConfiguredFTAs = "", CommandLineExecutable = "", CommandLineArguments = "",
                WorkingDirectory = "", CpuPriorityLevel = "", AudioRequired = 0, WaitForPrinterCreation = 0, Encryption = 0
            };
            Assert.Equal(expected, ((MsgAppLaunchInfoRsp)answer).Details);
        }

        [Fact]
        public void DvcController_GetsTheModuleDataOfTheConnectedIcaClient()
        {
            const string module = "vd=CTXDVC;version=3";
            int port = IcaTests.FreePort();
            StackManager stack = Singleton<StackManager>.Instance;
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(PolicyKey))
            {
                key.SetValue(PortValue, port, RegistryValueKind.DWord);
            }
            // Auto-listen debug mode: no broker validates the connection (PorticaService reads it once, so forget its answer).
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(PorticaKey))
            {
                key.SetValue(AutoListenValue, 1, RegistryValueKind.DWord);
            }
            IcaTests.ForgetAutoListenDebugMode();
            try
            {
                Assert.True(stack.StartListeners(true));
                using (IcaTestClient ica = new IcaTestClient(port))
                {
                    ica.Send("name=laptop", "module=" + module, "");
                    Assert.Equal("accepted", ica.ReadLine());
                    WinBaseFsm console = Singleton<SessionManager>.Instance.RetrieveWinFsm(ConsoleId);
                    SessionTests.AssertReaches(console, "RemoteConsoleLoggedOut");

                    Message answer;
                    using (NamedPipeClientStream dvc = ChannelTests.Connect("CtxPicaSvcDvcController"))
                    {
                        ChannelTests.Send(dvc, new MsgGetClientModuleDataReq { LinkedId = 11 });
                        answer = ChannelTests.Receive(dvc, new MsgGetClientModuleDataRsp(null));
                    }
                    Assert.Equal((int)PFCMSG.PFCMSG_COM_GET_CLIENTMODULEDATARSP, answer.MessageType);
                    Assert.Equal(11, answer.LinkedId);
                    Assert.Equal(Encoding.UTF8.GetBytes(module), ((MsgGetClientModuleDataRsp)answer).Data);
                }
            }
            finally
            {
                stack.StopListeners(true);
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(PolicyKey, true))
                {
                    key.DeleteValue(PortValue, false);
                }
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(PorticaKey, true))
                {
                    key.DeleteValue(AutoListenValue, false);
                }
                IcaTests.ForgetAutoListenDebugMode();
                // What the connection's client wrote for policy filtering (FilterEvidence).
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\WOW6432Node\Obrotro\Portica\Policy", false);
            }
        }

        [Theory]
        [InlineData("-install")]
        [InlineData("-uninstall")]
        [InlineData("-addservice", "PicaSvcTestService")]
        public void Main_InstallAndUninstallRegisterNothing_AndAddServiceFindsNoServiceControlManager(params string[] args)
        {
            int exitCode = -1;
            List<string> trace = SessionTests.Traced(() => exitCode = RunningService.Main(args));

            Assert.DoesNotContain(trace, line => line.Contains("Start service"));
            // Mono's AssemblyInstaller runs no [RunInstaller] type: the installation succeeds with nothing done.
            // Adding the service's SID needs the SCM (from Windows Vista on; a Linux kernel below 6 reads as XP/2003).
            if (args[0] == "-addservice" && Environment.OSVersion.Version.Major >= 6)
            {
                Assert.Equal(1, exitCode);
                Assert.Contains(trace, line => line.Contains("adding service PicaSvcTestService"));
                Assert.Contains(trace, line => line.Contains("PorticaInstallException: " + Resources.Install_OpenSCMError));
            }
            else
            {
                Assert.Equal(0, exitCode);
            }
        }
    }
}
