// Stand-in for the Windows service control manager, terminal services' session notifications and the broker agent
// (Windows host).
// mono-service runs the service's Main and OnStart/OnStop, but delivers no session change, power or shutdown
// notification. This program runs PicaSvc2.exe's Main the way mono-service does (through Mono's
// ServiceBase.RunService hook), starts the service it hands over, then reads commands on stdin:
//   logon ID USER DOMAIN      a user logs on to Windows session ID (session table + SessionLogon)
//   sessionchange REASON ID   any SessionChangeReason (SessionLock, SessionUnlock, SessionLogoff, ...)
//   power STATUS              any PowerBroadcastStatus (Suspend, ResumeSuspend, ...)
//   shutdown                  the machine shuts down
//   stop                      the SCM stops the service
//   broker METHOD [ARG ...]   the broker agent calls METHOD of IStackControl2 on the service's own StackControl (the
//                             object the COM server hands the broker); ARGs are converted by the parameter types
//                             (Guid, enum member name, number, string)
// and prints what the service returns (for a broker call: the return value and each out value, field by field).
using System;
using System.Globalization;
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

                case "broker":
                    Broker(words);
                    break;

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

        static void Broker(string[] words)
        {
            MethodInfo method = typeof(StackControl).GetMethod(words[1]);
            ParameterInfo[] parameters = method.GetParameters();
            object[] args = new object[parameters.Length];
            int word = 2;
            for (int i = 0; i < parameters.Length; i++)
            {
                Type type = parameters[i].ParameterType;
                if (!parameters[i].IsOut)
                {
                    string text = words[word++];
                    args[i] = type == typeof(Guid) ? Guid.Parse(text)
                            : type.IsEnum ? Enum.Parse(type, text, true)
                            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                }
            }

            object result = method.Invoke(new StackControl(), args);
            if (method.ReturnType != typeof(void))
            {
                Print("return", result);
            }
            for (int i = 0; i < parameters.Length; i++)
            {
                if (parameters[i].IsOut)
                {
                    Print(parameters[i].Name, args[i]);
                }
            }
            Console.WriteLine("{0}: done", method.Name);
        }

        // A value, each element of an array, or each field of a struct.
        static void Print(string name, object value)
        {
            Array array = value as Array;
            Type type = value == null ? null : value.GetType();
            if (array != null)
            {
                Console.WriteLine("{0}: {1} element(s)", name, array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    Print(name + "[" + i + "]", array.GetValue(i));
                }
            }
            else if (type != null && type.IsValueType && !type.IsPrimitive && !type.IsEnum && type != typeof(Guid))
            {
                foreach (FieldInfo field in type.GetFields())
                {
                    Print(name + "." + field.Name, field.GetValue(value));
                }
            }
            else
            {
                Console.WriteLine("{0} = {1}", name, value ?? "null");
            }
        }

        static object Call(string method, params object[] args)
        {
            return typeof(ServiceBase).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, args);
        }
    }
}
