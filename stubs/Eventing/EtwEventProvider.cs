// Stand-in for Windows ETW: System.Diagnostics.Eventing.EventProvider and EventDescriptor (System.Core on Windows;
// Mono has neither, and a provider field of that type fails to load). The event-log files derive their providers
// from `EventProvider` and build `EventDescriptor`s; the per-namespace classes in EventProviders.cs take those names
// in the providers' own namespaces (a namespace member wins over the `using System.Diagnostics.Eventing` import),
// so no first-commit line changes. Events are written to System.Diagnostics.Trace instead of an ETW session.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace Obrotro.StandIns.Eventing
{
    /// <summary>
    /// An ETW event descriptor: of its fields, the providers read the id, level and keywords.
    /// </summary>
    public abstract class EtwEventDescriptor
    {
        protected EtwEventDescriptor(int id, byte version, byte channel, byte level, byte opcode, int task, long keywords)
        {
            EventId = id;
            Level = level;
            Keywords = keywords;
        }

        public int EventId { get; private set; }
        public byte Level { get; private set; }
        public long Keywords { get; private set; }
    }

    /// <summary>
    /// The EventProvider members the providers call. Every event is written as one trace line
    /// "Event provider NAMESPACE {guid} id N: field, field...", with the trace category that matches the ETW level
    /// (1 Alert, 2 Error, 3 Warning, 4 Info, 5 Verbose), so FileTraceListener's level filter applies to it.
    /// </summary>
    public abstract class EtwEventProvider<TDescriptor> : IDisposable where TDescriptor : EtwEventDescriptor
    {
        private readonly Guid _providerGuid;
        private bool _disposed;

        protected EtwEventProvider(Guid providerGuid)
        {
            _providerGuid = providerGuid;
        }

        public bool IsEnabled()
        {
            return !_disposed;
        }

        public bool IsEnabled(byte level, long keywords)
        {
            return !_disposed;
        }

        public bool WriteEvent(ref TDescriptor eventDescriptor, string data)
        {
            return Emit(eventDescriptor, data ?? string.Empty);
        }

        /// <summary>
        /// userData points to dataCount EVENT_DATA_DESCRIPTORs (ulong pointer, uint size, int reserved).
        /// A field of 4 or 8 bytes that does not read as a terminated UTF-16 text is an integer; a float field shows as its bits.
        /// </summary>
        protected bool WriteEvent(ref TDescriptor eventDescriptor, int dataCount, IntPtr userData)
        {
            List<string> fields = new List<string>();
            for (int i = 0; i < dataCount; i++)
            {
                IntPtr entry = userData + i * 16;
                IntPtr pointer = new IntPtr(Marshal.ReadInt64(entry));
                int size = Marshal.ReadInt32(entry, 8);
                fields.Add(ReadField(pointer, size));
            }
            return Emit(eventDescriptor, string.Join(", ", fields));
        }

        public void Dispose()
        {
            _disposed = true;
        }

        private static string ReadField(IntPtr pointer, int size)
        {
            if (pointer == IntPtr.Zero || size <= 0)
            {
                return string.Empty;
            }

            byte[] bytes = new byte[size];
            Marshal.Copy(pointer, bytes, 0, size);

            if (IsText(bytes))
            {
                return Encoding.Unicode.GetString(bytes, 0, size - 2);
            }
            if (size == 4)
            {
                return BitConverter.ToUInt32(bytes, 0).ToString(CultureInfo.InvariantCulture);
            }
            if (size == 8)
            {
                return BitConverter.ToUInt64(bytes, 0).ToString(CultureInfo.InvariantCulture);
            }
            return BitConverter.ToString(bytes);
        }

        private static bool IsText(byte[] bytes)
        {
            int size = bytes.Length;
            if (size < 2 || size % 2 != 0 || bytes[size - 1] != 0 || bytes[size - 2] != 0)
            {
                return false;
            }
            for (int i = 0; i < size - 2; i += 2)
            {
                if (BitConverter.ToChar(bytes, i) < ' ')
                {
                    return false;
                }
            }
            return true;
        }

        private bool Emit(TDescriptor eventDescriptor, string text)
        {
            if (_disposed)
            {
                return false;
            }
            int id = eventDescriptor == null ? 0 : eventDescriptor.EventId;
            byte level = eventDescriptor == null ? (byte)4 : eventDescriptor.Level;
            Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "Event provider {0} {{{1}}} id {2}: {3}",
                GetType().Namespace, _providerGuid, id, text), LevelCategory(level));
            return true;
        }

        private static string LevelCategory(byte level)
        {
            switch (level)
            {
                case 1:
                    return "Alert";
                case 2:
                    return "Error";
                case 3:
                    return "Warning";
                case 4:
                    return "Info";
                default:
                    return "Verbose";
            }
        }
    }
}
