// Stand-in for the Windows service control manager and terminal services' session notifications (Windows host).
// mono-service runs the service's Main and OnStart/OnStop, but delivers no session change, power or shutdown
// notification. This program runs PicaSvc2.exe's Main the way mono-service does (through Mono's
// ServiceBase.RunService hook), starts the service it hands over, then reads commands on stdin:
//   logon ID USER DOMAIN      a user logs on to Windows session ID (session table + SessionLogon)
//   sessionchange REASON ID   any SessionChangeReason (SessionLock, SessionUnlock, SessionLogoff, ...)
//   power STATUS              any PowerBroadcastStatus (Suspend, ResumeSuspend, ...)
//   shutdown                  the machine shuts down
//   stop                      the SCM stops the service
// and prints what the service returns.
using System;
using System.Reflection;
using System.ServiceProcess;

using Obrotro.Portica;
using Obrotro.Portica.Base;
using Obrotro.Portica.Interop;

namespace Obrotro.ScmHost
{
    using ServiceBase = System.ServiceProcess.ServiceBase;

    static class Program
    {
        static ServiceBase service;

        static int Main(string[] args)
        {
            FieldInfo hook = typeof(ServiceBase).GetField("RunService", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            hook.SetValue(null, Delegate.CreateDelegate(hook.FieldType, typeof(Program).GetMethod("RunServices", BindingFlags.Static | BindingFlags.NonPublic)));

            MethodInfo main = typeof(PorticaService).Assembly.EntryPoint;
            int returnCode = (int)main.Invoke(null, new object[] { args });
            if (service == null)
            {
                return returnCode;
            }

            Console.WriteLine("service started: {0}", service.ServiceName);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }

                try
                {
                    if (!Execute(words))
                    {
                        break;
                    }
                }
                catch (Exception e)
                {
                    Exception inner = e is TargetInvocationException ? e.InnerException : e;
                    Console.WriteLine("error: {0}: {1}", inner.GetType().Name, inner.Message);
                }
            }

            if (line == null)
            {
                Call("OnStop");
                Console.WriteLine("service stopped");
            }

            return 0;
        }

        // Mono's ServiceBase.Run hands the services here, as it does to mono-service.
        static void RunServices(ServiceBase[] services)
        {
            service = services[0];
            Call("OnStart", new object[] { new string[0] });
        }

        static bool Execute(string[] words)
        {
            switch (words[0])
            {
                case "logon":
                    int logonId = int.Parse(words[1]);
                    WtsSessionTable.Logon(logonId, words[2], words.Length > 3 ? words[3] : string.Empty);
                    SessionChange(SessionChangeReason.SessionLogon, logonId);
                    break;

                case "sessionchange":
                    SessionChange((SessionChangeReason)Enum.Parse(typeof(SessionChangeReason), words[1], true), int.Parse(words[2]));
                    break;

                case "power":
                    object handled = Call("OnPowerEvent", (PowerBroadcastStatus)Enum.Parse(typeof(PowerBroadcastStatus), words[1], true));
                    Console.WriteLine("power event handled: {0}", handled);
                    break;

                case "shutdown":
                    Call("OnShutdown");
                    Console.WriteLine("service shut down");
                    return false;

                case "stop":
                    Call("OnStop");
                    Console.WriteLine("service stopped");
                    return false;

                default:
                    Console.WriteLine("unknown command: {0}", words[0]);
                    break;
            }

            return true;
        }

        static void SessionChange(SessionChangeReason reason, int sessionId)
        {
            // SessionChangeDescription has no public constructor: the SCM builds it.
            object description = Activator.CreateInstance(typeof(SessionChangeDescription),
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new object[] { reason, sessionId }, null);
            Call("OnSessionChange", description);
            // The session's state machine takes the event on its own thread: give it a moment before reading its state.
            System.Threading.Thread.Sleep(300);
            WinBaseFsm fsm = Singleton<SessionManager>.Instance.RetrieveWinFsm(sessionId);
            Console.WriteLine("session {0}: {1} -> {2}", sessionId, reason, fsm == null ? "no state machine" : fsm.CurrentStateName);
        }

        static object Call(string method, params object[] args)
        {
            return typeof(ServiceBase).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, args);
        }
    }
}
