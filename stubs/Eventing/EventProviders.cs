// Stand-in for Windows ETW (see EtwEventProvider.cs): `EventProvider` and `EventDescriptor` declared in each namespace
// whose first-commit provider derives from System.Diagnostics.Eventing.EventProvider. Being namespace members, they
// are found before the `using System.Diagnostics.Eventing` import, so the provider files compile unchanged.
using System;
using Obrotro.StandIns.Eventing;

namespace Obrotro.Portica.EventLog
{
    public class EventDescriptor : EtwEventDescriptor
    {
        public EventDescriptor(int id, byte version, byte channel, byte level, byte opcode, int task, long keywords)
            : base(id, version, channel, level, opcode, task, keywords)
        {
        }
    }

    public class EventProvider : EtwEventProvider<EventDescriptor>
    {
        public EventProvider(Guid providerGuid)
            : base(providerGuid)
        {
        }
    }
}

namespace Obrotro.Portica.EventLogger
{
    public class EventDescriptor : EtwEventDescriptor
    {
        public EventDescriptor(int id, byte version, byte channel, byte level, byte opcode, int task, long keywords)
            : base(id, version, channel, level, opcode, task, keywords)
        {
        }
    }

    public class EventProvider : EtwEventProvider<EventDescriptor>
    {
        public EventProvider(Guid providerGuid)
            : base(providerGuid)
        {
        }
    }
}

namespace Obrotro.GalretiaCeip
{
    public class EventDescriptor : EtwEventDescriptor
    {
        public EventDescriptor(int id, byte version, byte channel, byte level, byte opcode, int task, long keywords)
            : base(id, version, channel, level, opcode, task, keywords)
        {
        }
    }

    public class EventProvider : EtwEventProvider<EventDescriptor>
    {
        public EventProvider(Guid providerGuid)
            : base(providerGuid)
        {
        }
    }
}
