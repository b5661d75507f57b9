/*
 * Starts the service in process by invoking its assembly's entry point while ServiceBase's static
 * RunService delegate field points at RunServices. That hook captures the service Main passes on
 * and calls its OnStart instead of handing it to a service controller. The constructor's finally
 * block resets the field to null and clears the captured instance, so one construction cannot leak
 * its hook or service into the next. Dispose calls OnStop through the same reflective Call path
 * and deletes the registry tree the service wrote. The test seeds a server-root registry value and
 * a config file, then checks the ready event, the console machine, a pipe that answers only while
 * running, and the rewritten file.
 */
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
    /// The service as the SCM stand-in runs it: Service.Main under Mono's ServiceBase.RunService hook, which hands the
    /// service over to be started (OnStart); Dispose stops it (OnStop). Used as a class fixture by the agents' job tests.
    /// </summary>
    public sealed class RunningService : IDisposable
    {
        /// <summary>
        /// Static because RunServices is reached through a static delegate; it only carries the
        /// service from RunServices back to the constructor while Main runs.
        /// </summary>
        private static System.ServiceProcess.ServiceBase _handedOver;

        public RunningService()
        {
            // If no such field exists, hook is null and the next line throws, so the fixture fails
            // before Main is invoked.
            FieldInfo hook = typeof(System.ServiceProcess.ServiceBase).GetField("RunService", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            hook.SetValue(null, Delegate.CreateDelegate(hook.FieldType, typeof(RunningService).GetMethod("RunServices", BindingFlags.Static | BindingFlags.NonPublic)));
            try
            {
                // Main reaches RunServices synchronously, so once it returns OnStart has run and
                // _handedOver is set; if Main never handed a service over, Service stays null and
                // Dispose skips OnStop.
                ReturnCode = Main();
                Service = _handedOver;
            }
            finally
            {
                hook.SetValue(null, null);
                _handedOver = null;
            }
        }

        public System.ServiceProcess.ServiceBase Service { get; private set; }

        public int ReturnCode { get; private set; }

        /// <summary>Service.Main, the process's entry point.</summary>
        public static int Main(params string[] args)
        {
            // args is wrapped in an object array so the entry point receives it as its single
            // string-array argument rather than as a spread parameter list.
            return (int)typeof(PorticaService).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        private static void RunServices(System.ServiceProcess.ServiceBase[] services)
        {
            // Only the first service in the array is kept and started.
            _handedOver = services[0];
            Call(_handedOver, "OnStart", new object[] { new string[0] });
        }

        /// <summary>Calls one of the service's On* methods, as the SCM does.</summary>
        public object Call(string method, params object[] args)
        {
            return Call(Service, method, args);
        }

        private static object Call(System.ServiceProcess.ServiceBase service, string method, object[] args)
        {
            // The lookup finds ServiceBase's own non-public instance method, and Invoke on the
            // derived instance runs its override by virtual dispatch.
            return typeof(System.ServiceProcess.ServiceBase).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, args);
        }

        public void Dispose()
        {
            // Setting Service to null afterwards makes a second Dispose skip OnStop.
            if (Service != null)
            {
                Call("OnStop");
                Service = null;
            }
            // What the service published for its sessions (PolicyWriter).
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Obrotro\ICA", false);
        }
    }

    /// <summary>The service's start and stop, as the SCM stand-in runs them.</summary>
    public class ServiceTests
    {
        private const string XteKey = @"SOFTWARE\Obrotro\XTEConfig";

        /// <summary>
        /// Connects with a 500 ms timeout; a timeout or I/O error counts as no server listening,
        /// and any other exception propagates to the test.
        /// </summary>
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
            // A fresh directory per run, so separate runs never share a config file.
            string root = Path.Combine(Path.GetTempPath(), "xte" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            string conf = Path.Combine(root, @"conf\httpd.conf");
            File.WriteAllText(conf, "Listen 1\n<VirtualHost *:1>\n");
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(XteKey))
                {
                    key.SetValue("ServerRootPath", root);
                }

                using (RunningService running = new RunningService())
                {
                    Assert.Equal(0, running.ReturnCode);
                    Assert.IsType<PorticaService>(running.Service);
                    ManualResetEvent ready = (ManualResetEvent)typeof(SessionManager).GetField("_porticaReadyEvent", BindingFlags.Instance | BindingFlags.NonPublic)
                        .GetValue(Singleton<SessionManager>.Instance);
                    // WaitOne(0) reads the event's state without blocking, so it must already be
                    // set when the constructor returns.
                    Assert.True(ready.WaitOne(0));
                    Assert.StartsWith("Console", Singleton<SessionManager>.Instance.RetrieveWinFsm(1).CurrentStateName);
                    Assert.True(PipeAnswers("CtxPicaSvcConfig"));
                }

                // After Dispose, the pipe must no longer accept connections.
                Assert.False(PipeAnswers("CtxPicaSvcConfig"));
                string pushed = File.ReadAllText(conf);
                // Neither the seeded Listen line nor the port-1 virtual host may remain, which
                // shows the service replaced the seeded content.
                Assert.DoesNotContain("Listen 1\n", pushed);
                Assert.DoesNotContain("*:1>", pushed);
            }
            finally
            {
                // Passing false means a key that was never created does not throw during cleanup.
                Registry.LocalMachine.DeleteSubKeyTree(XteKey, false);
                Directory.Delete(root, true);
            }
        }
    }
}
