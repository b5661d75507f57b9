/*
 * WMI instrumentation classes: an abstract base carrying ObjectId, two instance classes for
 * sessions and the service that the repository publishes, and an event class raised through Fire.
 * The event class does not derive from the base, so the repository cannot store it.
 */
using System;
using System.Management.Instrumentation;

namespace Obrotro.Diagnostics.Wmi
{
    [InstrumentationClassAttribute(InstrumentationType.Abstract)]
    public class Obrotro_WMIObject
    {
        /// <summary>
        /// Key under which the repository stores and purges an instance.
        /// </summary>
        public string ObjectId;
    }

    [InstrumentationClassAttribute(InstrumentationType.Instance)]
    public class Obrotro_ICAService_Session : Obrotro_WMIObject
    {
        public Int32 SessionId;
        public Int32 State;
        public string StateName;
        public string UserName;
        public string DomainName;
        public string SessionKey;
    }

    [InstrumentationClassAttribute(InstrumentationType.Instance)]
    public class Obrotro_ICAService : Obrotro_WMIObject
    {
        public Int32 StackState;
        public Int32 ListenSubState;
    }

    [InstrumentationClassAttribute(InstrumentationType.Event)]
    public class Obrotro_ICAService_Session_Updated
    {
        public Int32 SessionId;
        public Int32 UpdateType;
    }
}
