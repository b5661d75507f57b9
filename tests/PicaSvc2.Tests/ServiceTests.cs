using System;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Obrotro.Portica;
using Obrotro.Portica.Base;
using Xunit;

namespace PicaSvc2.Tests
{
    /// <summary>
    /// The service's start and stop, as the SCM stand-in runs them: Service.Main under Mono's ServiceBase.RunService hook,
    /// then OnStart, then OnStop.
    /// </summary>
    public class ServiceTests
    {
        private const string XteKey = @"SOFTWARE\Obrotro\XTEConfig";

        private static System.ServiceProcess.ServiceBase _started;

        private static void RunServices(System.ServiceProcess.ServiceBase[] services)
        {
            _started = services[0];
            typeof(System.ServiceProcess.ServiceBase).GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(_started, new object[] { new string[0] });
        }

        private static bool PipeAnswers(string name)
        {
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut))
            {
                try
                {
                    pipe.Connect(500);
                    return true;
                }
                catch (Exception e) when (e is System.TimeoutException || e is IOException)
                {
                    return false;
                }
            }
        }

        [Fact]
        public void Main_StartsTheServiceToReady_AndOnStopStopsItCleanly()
        {
            string root = Path.Combine(Path.GetTempPath(), "xte" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            string conf = Path.Combine(root, @"conf\httpd.conf");
            File.WriteAllText(conf, "Listen 1\n<VirtualHost *:1>\n");
            FieldInfo hook = typeof(System.ServiceProcess.ServiceBase).GetField("RunService", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(XteKey))
                {
                    key.SetValue("ServerRootPath", root);
                }
                hook.SetValue(null, Delegate.CreateDelegate(hook.FieldType, typeof(ServiceTests).GetMethod("RunServices", BindingFlags.Static | BindingFlags.NonPublic)));

                int returnCode = (int)typeof(PorticaService).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });

                Assert.Equal(0, returnCode);
                Assert.IsType<PorticaService>(_started);
                ManualResetEvent ready = (ManualResetEvent)typeof(SessionManager).GetField("_porticaReadyEvent", BindingFlags.Instance | BindingFlags.NonPublic)
                    .GetValue(Singleton<SessionManager>.Instance);
                Assert.True(ready.WaitOne(0));
                Assert.StartsWith("Console", Singleton<SessionManager>.Instance.RetrieveWinFsm(1).CurrentStateName);
                Assert.True(PipeAnswers("CtxPicaSvcConfig"));

                typeof(System.ServiceProcess.ServiceBase).GetMethod("OnStop", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_started, null);

                Assert.False(PipeAnswers("CtxPicaSvcConfig"));
                string pushed = File.ReadAllText(conf);
                Assert.DoesNotContain("Listen 1\n", pushed);
                Assert.DoesNotContain("*:1>", pushed);
            }
            finally
            {
                hook.SetValue(null, null);
                Registry.LocalMachine.DeleteSubKeyTree(XteKey, false);
                Directory.Delete(root, true);
            }
        }
    }
}
