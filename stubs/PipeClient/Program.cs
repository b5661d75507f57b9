// PipeClient: stands in for the agents that talk to PicaSvc2 over its named pipes (session agent, winlogon
// hook, FUS choice dialog hook, credential providers, user agent, config clients, ICA interface, DVC
// controller, EUEM relay). It speaks the service's own message classes (linked from src/Obrotro/Portica/Base).
//
// usage: PipeClient PIPE [--session ID] [--reply] [--timeout SECONDS] [TYPE [Field=Value ...]]
//   PIPE       the pipe name, e.g. CtxPicaSvcConfig (on Mono the socket /tmp/CoreFxPipe_PIPE)
//   --session  first identify with MsgClientIdentity{SessionId=ID}
//   --reply    answer each request the service sends (XxxReq) with its XxxRsp, same LinkedId
//   --timeout  how long to print what arrives (default 3 s); ends earlier when the service closes the pipe
//   TYPE       a message class, e.g. MsgWinlogonNotificationReq or "MsgConfigGetReq<StringValueReq>"
//   Field=Value  sets a field of the message (LinkedId too); enums by name or number, byte[] as hex
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Obrotro.Portica.Base;

namespace PipeClient
{
    /// <summary>
    /// Parses the command line, registers every message class the service's assembly defines
    /// (config generics closed over their tags) under its name and type id, then connects to the
    /// named pipe. A background thread reads frames, prints each one and, with --reply, sends back
    /// the Rsp class matching a Req with the same LinkedId. Meanwhile the main thread sends the
    /// identity message and then the requested message, and waits up to the timeout for the reader
    /// to end. Writes from both threads go through Send, whose shared lock keeps their frames from
    /// interleaving on the pipe.
    /// </summary>
    internal static class Program
    {
        private static readonly Dictionary<string, Type> _typesByName = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<int, Type> _typesById = new Dictionary<int, Type>();
        private static readonly object _writeLock = new object();

        private static int Main(string[] args)
        {
            try
            {
                return (Run(args));
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine("error: " + exception.Message);
                return (1);
            }
        }

        private static int Run(string[] args)
        {
            List<string> rest = new List<string>();
            int? sessionId = null;
            bool reply = false;
            double timeoutSeconds = 3;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--session": sessionId = int.Parse(args[++i]); break;
                    case "--reply": reply = true; break;
                    case "--timeout": timeoutSeconds = double.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture); break;
                    default: rest.Add(args[i]); break;
                }
            }
            if (rest.Count == 0)
            {
                Console.Error.WriteLine("usage: PipeClient PIPE [--session ID] [--reply] [--timeout SECONDS] [TYPE [Field=Value ...]]");
                return (2);
            }

            RegisterMessageTypes();

            Message request = null;
            if (rest.Count > 1)
            {
                request = BuildMessage(rest[1], rest.Skip(2));
            }

            using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", rest[0], PipeDirection.InOut))
            {
                pipe.Connect(3000);
                Console.WriteLine("connected to " + rest[0]);

                Thread reader = new Thread(() => ReadLoop(pipe, reply, sessionId));
                reader.IsBackground = true;
                reader.Start();

                if (sessionId.HasValue)
                {
                    MsgClientIdentity identity = new MsgClientIdentity();
                    identity.SessionId = sessionId.Value;
                    Send(pipe, identity);
                }
                if (request != null)
                {
                    Send(pipe, request);
                }

                reader.Join(TimeSpan.FromSeconds(timeoutSeconds));
            }
            return (0);
        }

        private static void ReadLoop(Stream pipe, bool reply, int? sessionId)
        {
            try
            {
                Message message;
                while ((message = MessageSerializer.ReadFrame(pipe, new Message())) != null)
                {
                    Console.WriteLine("<= " + Describe(message));
                    if (reply)
                    {
                        Message response = BuildReply(message, sessionId);
                        if (response != null)
                        {
                            Send(pipe, response);
                        }
                    }
                }
                Console.WriteLine("pipe closed by the service");
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception exception)
            {
                Console.WriteLine("read ended: " + exception.Message);
            }
        }

        private static void Send(Stream pipe, Message message)
        {
            byte[] frame = MessageSerializer.ToFrame(message);
            lock (_writeLock)
            {
                pipe.Write(frame, 0, frame.Length);
                pipe.Flush();
            }
            Console.WriteLine("=> " + Describe(message));
        }

        /// <summary>
        /// Every concrete message class of the service, the config generics closed over their tags and value
        /// types, registered by the type id its constructor gives.
        /// </summary>
        private static void RegisterMessageTypes()
        {
            List<Type> types = new List<Type>();
            foreach (Type type in typeof(Message).Assembly.GetTypes())
            {
                if (typeof(Message).IsAssignableFrom(type) && type != typeof(Message) && !type.IsAbstract && !type.IsGenericTypeDefinition)
                {
                    types.Add(type);
                }
            }
            Dictionary<string, Type> valueTypes = new Dictionary<string, Type>
            {
                { "ValueSize", typeof(int) }, { "ValueType", typeof(int) }, { "BoolValue", typeof(int) }, { "NumberValue", typeof(int) },
                { "StringValue", typeof(string) }, { "MultiStringValue", typeof(string) }, { "ChildNames", typeof(string) },
                { "BinaryValue", typeof(byte[]) }, { "PolicyState", typeof(int) }, { "DynamicNumber64Value", typeof(long) },
            };
            foreach (KeyValuePair<string, Type> kind in valueTypes)
            {
                Type reqTag = typeof(ConfigGetTag).Assembly.GetType("Obrotro.Portica.Base." + kind.Key + "Req");
                Type rspTag = typeof(ConfigGetTag).Assembly.GetType("Obrotro.Portica.Base." + kind.Key + "Rsp");
                types.Add(typeof(MsgConfigGetReq<>).MakeGenericType(reqTag));
                types.Add(typeof(MsgConfigGetRsp<,>).MakeGenericType(rspTag, kind.Value));
            }
            foreach (Type type in types)
            {
                Message prototype = Construct(type);
                _typesById[prototype.MessageType] = type;
                _typesByName[TypeName(type)] = type;
                Message.RegisterMessageType((PFCMSG)prototype.MessageType, prototype);
            }
        }

        private static Message Construct(Type type)
        {
            ConstructorInfo constructor = type.GetConstructors().OrderBy(c => c.GetParameters().Length).First();
            object[] arguments = constructor.GetParameters()
                .Select(p => p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray();
            return ((Message)constructor.Invoke(arguments));
        }

        private static string TypeName(Type type)
        {
            if (!type.IsGenericType)
            {
                return (type.Name);
            }
            string name = type.Name.Substring(0, type.Name.IndexOf('`'));
            return (name + "<" + string.Join(",", type.GetGenericArguments().Select(t => t.Name)) + ">");
        }

        private static Message BuildMessage(string typeName, IEnumerable<string> fields)
        {
            Type type;
            if (!_typesByName.TryGetValue(typeName.Replace(" ", ""), out type) && !_typesByName.TryGetValue("Msg" + typeName, out type))
            {
                string configName = typeName.Replace(" ", "");
                type = _typesByName.Where(kv => kv.Key.StartsWith(configName.TrimEnd('>') + ",", StringComparison.OrdinalIgnoreCase))
                                   .Select(kv => kv.Value).FirstOrDefault();
                if (type == null)
                {
                    throw new ArgumentException("unknown message type: " + typeName + " (known: " + string.Join(" ", _typesByName.Keys.OrderBy(k => k)) + ")");
                }
            }

            Message message = Construct(type);
            foreach (string field in fields)
            {
                int equals = field.IndexOf('=');
                if (equals <= 0)
                {
                    throw new ArgumentException("expected Field=Value: " + field);
                }
                string name = field.Substring(0, equals);
                PropertyInfo property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property == null || property.GetSetMethod() == null)
                {
                    throw new ArgumentException("no settable field " + name + " in " + TypeName(type));
                }
                property.SetValue(message, Parse(property.PropertyType, field.Substring(equals + 1)));
            }
            return (message);
        }

        private static object Parse(Type type, string text)
        {
            if (type.IsEnum)
            {
                return (Enum.Parse(type, text, true));
            }
            if (type == typeof(string))
            {
                return (text);
            }
            if (type == typeof(byte[]))
            {
                return (Enumerable.Range(0, text.Length / 2).Select(i => Convert.ToByte(text.Substring(i * 2, 2), 16)).ToArray());
            }
            return (Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The response to a request of the service: the class named like the request with Rsp for Req.
        /// </summary>
        private static Message BuildReply(Message request, int? sessionId)
        {
            string name = request.GetType().Name;
            Type responseType;
            if (!name.EndsWith("Req") || !_typesByName.TryGetValue(name.Substring(0, name.Length - 3) + "Rsp", out responseType))
            {
                return (null);
            }
            Message response = Construct(responseType);
            response.LinkedId = request.LinkedId;
            PropertyInfo sessionIdProperty = responseType.GetProperty("SessionId");
            if (sessionIdProperty != null && sessionId.HasValue)
            {
                sessionIdProperty.SetValue(response, sessionId.Value);
            }
            return (response);
        }

        private static string Describe(Message message)
        {
            StringBuilder text = new StringBuilder();
            text.AppendFormat("{0} ({1}) LinkedId={2}", message.GetType() == typeof(Message) ? "unknown message" : TypeName(message.GetType()),
                              message.MessageType, message.LinkedId);
            foreach (PropertyInfo property in message.GetType().GetProperties().Where(p => p.DeclaringType != typeof(Message)))
            {
                text.Append(' ').Append(property.Name).Append('=').Append(Format(property.GetValue(message)));
            }
            return (text.ToString());
        }

        private static string Format(object value)
        {
            if (value == null)
            {
                return ("null");
            }
            if (value is byte[])
            {
                return (BitConverter.ToString((byte[])value).Replace("-", ""));
            }
            if (value is string)
            {
                return ("\"" + value + "\"");
            }
            if (value is Array)
            {
                return ("[" + string.Join(", ", ((Array)value).Cast<object>().Select(Format)) + "]");
            }
            Type type = value.GetType();
            if (type.IsValueType && !type.IsPrimitive && !type.IsEnum)
            {
                return ("{" + string.Join(" ", type.GetFields().Select(f => f.Name + "=" + Format(f.GetValue(value)))) + "}");
            }
            return (value.ToString());
        }
    }
}
