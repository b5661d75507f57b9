/*
 * Writes the service's ETW events through a single provider handle identified by a fixed GUID. The
 * field initializer creates m_provider before the constructor body runs, and the constructor then
 * fills 32 EventDescriptor fields, one per event. Each public writer passes its own descriptor by
 * ref to the provider. Events with no payload, one or two UInt32 values, or two strings go through
 * Template helpers after an IsEnabled check, while the five single-string events call WriteEvent
 * directly. Every writer returns the provider's bool, or true when it skips writing. The instance
 * owns the provider until Dispose releases it.
 */
using System;
using System.Security;
using System.Runtime.InteropServices;
using System.Diagnostics.Eventing;

namespace Obrotro.Portica.EventLogger
{
    /// <summary>
    /// Implements IDisposable because it owns m_provider; dispose it only once no more events will
    /// be written, since the writers use m_provider and none checks whether it was released.
    /// </summary>
    public class CtxPicaSvc2EventLogging : IDisposable
    {
        /// <summary>
        /// One descriptor per event, 21 ERROR_ and 11 EVENT_ fields, all set by the constructor.
        /// They are not readonly: each is passed by ref to the provider below, which C# rejects for
        /// a readonly field outside the constructor.
        /// </summary>
        protected EventDescriptor ERROR_CTX_ACR_RECONNECT_FAILED_BAD_COOKIE;
        protected EventDescriptor ERROR_CTX_ACR_RECONNECT_SUCCEEDED;
        protected EventDescriptor ERROR_CTX_ENCRYPTION_LEVEL_TOO_LOW;
        protected EventDescriptor ERROR_CTX_INVALID_CONFIGURATION_USED;
        protected EventDescriptor ERROR_CTX_CONFIG_REQUEST_FAILED;
        protected EventDescriptor ERROR_CTX_COULD_NOT_SWITCH_TO_REMOTE_DISPLAY;
        protected EventDescriptor ERROR_CTX_IDLE_TIMER_EXPIRED;
        protected EventDescriptor ERROR_CTX_CNXN_TIMER_EXPIRED;
        protected EventDescriptor ERROR_CTX_FAILED_XTE_CFG_UPDATE;
        protected EventDescriptor ERROR_CTX_UNSUPPORTED_THINWIRE_VERSION;
        protected EventDescriptor ERROR_CTX_DISCON_TIMER_EXPIRED;
        protected EventDescriptor ERROR_CTX_DEFAULT_CONFIG_FAILURE;
        protected EventDescriptor ERROR_CTX_UNBROKERED_RDP_DISCONNECTED;
        protected EventDescriptor ERROR_CTX_ICA_SET_SESSION_RESOLUTION_INFO;
        protected EventDescriptor ERROR_CTX_ICA_SET_MONITOR_LAYOUT_INFO;
        protected EventDescriptor ERROR_CTX_ICA_SET_THINWIRE_SETTINGS;
        protected EventDescriptor ERROR_CTX_ICA_SET_MAX_COLOR_DEPTH;
        protected EventDescriptor ERROR_CTX_ICA_STACK_SEND_KEEPALIVE_PDU;
        protected EventDescriptor ERROR_CTX_MSI_PORT_POLICY_CONTAINS_DUPLICATE_PORTS;
        protected EventDescriptor ERROR_CTX_SERVICE_FAILED_TO_START;
        protected EventDescriptor ERROR_CTX_BROKERAGENT_FAILED_TO_VALIDATE_CONNECTION;
        /// <summary>
        /// The EVENT_ group takes ids 0x16 to 0x20 (22 to 32), directly after the ERROR_ group's
        /// 0x1 to 0x15.
        /// </summary>
        protected EventDescriptor EVENT_CTX_SERVICE_STARTED;
        protected EventDescriptor EVENT_CTX_SERVICE_STOPPED;
        protected EventDescriptor EVENT_CTX_DISPLAY_SWITCHED_TO_LOCAL;
        protected EventDescriptor EVENT_CTX_ICA_SESSION_CONNECTED;
        protected EventDescriptor EVENT_CTX_ICA_SESSION_DISCONNECTED;
        protected EventDescriptor EVENT_CTX_ICA_CONNECTION_BROKEN;
        protected EventDescriptor EVENT_CTX_DISPLAY_SWITCHED_TO_REMOTE;
        protected EventDescriptor EVENT_CTX_SESSION_CREATED;
        protected EventDescriptor EVENT_CTX_SESSION_DESTROYED;
        protected EventDescriptor EVENT_CTX_START_LISTENING;
        protected EventDescriptor EVENT_CTX_STOP_LISTENING;
        
        /// <summary>
        /// Provider ETW Handle
        /// </summary>
        internal EventProviderVersionTwo m_provider = new EventProviderVersionTwo(new Guid("{9e2074a7-8f5d-46f7-9fb1-e0a3217ccbfd}"));
        /// <summary>
        /// Standard dispose pattern: disposing is true when called from Dispose() and then releases
        /// the provider; with false nothing is released here. It is virtual so a subclass can add
        /// its own cleanup and call this base.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The provider is the only resource this class holds, so this line is the whole
                // cleanup.
                m_provider.Dispose();
            }
        }
        /// <summary>
        /// Dispose provider
        /// </summary> 
        public void Dispose()
        {
            // Goes through the virtual overload with true, so a subclass override also runs.
            Dispose(true);
            // Keeps a finalizer, if a subclass adds one, from running after the provider was
            // already released.
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Initializes an instance of the CtxPicaSvc2EventLogging class.
        /// </summary> 
        public CtxPicaSvc2EventLogging()
        {
            // Arguments follow the EventDescriptor constructor order: id, version, channel, level,
            // opcode, task, keywords. Every ERROR_ descriptor uses version 0, channel 0x10, opcode
            // 0, task 0 and keywords 0x8000000000000000. That keyword is 2^63, one past
            // long.MaxValue, so the hex literal is a ulong and the cast to long needs unchecked,
            // giving long.MinValue.
            ERROR_CTX_ACR_RECONNECT_FAILED_BAD_COOKIE = new EventDescriptor((int)0x1,(byte) 0x0,(byte) 0x10,(byte) 0x3,(byte) 0x0,(int) 0x0,unchecked((long) 0x8000000000000000));
            // The level byte varies within the ERROR_ group: this one and the timer and
            // thinwire-version ones use 4, the remote-display, default-config, unbrokered-RDP,
            // failed-to-start and broker-agent ones use 2, the rest use 3, so the name prefix does
            // not fix the level.
            ERROR_CTX_ACR_RECONNECT_SUCCEEDED = new EventDescriptor((int)0x2,(byte) 0x0,(byte) 0x10,(byte) 0x4,(byte) 0x0,(int) 0x0,unchecked((long) 0x8000000000000000));
            ERROR_CTX_ENCRYPTION_LEVEL_TOO_LOW = new EventDescriptor((int)0x3,(byte) 0x0,(byte) 0x10,(byte) 0x3,(byte) 0x0,(int) 0x0,unchecked((long) 0x8000000000000000));
            ERROR_CTX_INVALID_CONFIGURATION_USED = new EventDescriptor((int)0x4,(byte) 0x0,(byte) 0x10,(byte) 0x3,(byte) 0x0,(int) 0x0,unchecked((long) 0x8000000000000000));
            ERROR_CTX_CONFIG_REQUEST_FAILED = new EventDescriptor((int)0x5,(byte) 0x0,(byte) 0x10,(byte) 0x3,(byte) 0x0,(int) 0x0,unchecked((long) 0x8000000000000000));
            ERROR_CTX_COULD_NOT_SWITCH_TO_REMOTE_DISPLAY = new EventDescriptor((int)0x6,(byte) 0x0,(byte) 0x10,(byte) 0x2,(byte) 0x0,(int) 0x0,unchecked((long) 0x8000000000000000));
            ERROR_CTX_IDLE_TIMER_EXPIRED = new EventDescriptor((int)0x7,(byte) 0x0,(byte) 0x10,(byte) 0x4,(byte) 0x0,(int) 0x0,unchecked((long) 0x8000000000000000));
            ERROR_CTX_CNXN_TIMER_EXPIRED = new EventDescriptor((int)0x8,(byte) 0x0,(byte) 0x10,(byte) 0x4,(byte) 0x0,(int) 0x0,unchecked((long) 0x8000000000000000));
            ERROR_CTX_FAILED_XTE_CFG_UPDATE = new EventDescriptor((int)0x9,(byte) 0x0,(byte) 0x10,(byte) 0x3,(byte) 0x0,(int) 0x0,unchecked((long) 0x8000000000000000));
            ERROR_CTX_UNSUPPORTED_THINWIRE_VERSION = new EventDescriptor((int)0xa,(byte) 0x0,(byte) 0x10,(byte) 0x4,(byte) 0x0,(int) 0x0,unchecked((long) 0x8000000000000000));
            ERROR_CTX_DISCON_TIMER_EXPIRED = new EventDescriptor((int)0xb,(byte) 0x0,(byte) 0x10,(byte) 0x4,(byte) 0x0,(int) 0x0,unchecked((long) 0x8000000000000000));
            ERROR_CTX_DEFAULT_CONFIG_FAILURE = new EventDescriptor((int)0xc,(byte) 0x0,(byte) 0x10,(byte) 0x2,(byte) 0x0,(int) 0x0,unchecked((long) 0x8000000000000000));
            ERROR_CTX_UNBROKERED_RDP_DISCONNECTED = new EventDescriptor((int)0xd,(byte) 0x0,(byte) 0x10,(byte) 0x2,(byte) 0x0,(int) 0x0,unchecked((long) 0x8000000000000000));
            ERROR_CTX_ICA_SET_SESSION_RESOLUTION_INFO = new EventDescriptor((int)0xe,(byte) 0x0,(byte) 0x10,(byte) 0x3,(byte) 0x0,(int) 0x0,unchecked((long) 0x8000000000000000));
            ERROR_CTX_ICA_SET_MONITOR_LAYOUT_INFO = new EventDescriptor((int)0xf,(byte) 0x0,(byte) 0x10,(byte) 0x3,(byte) 0x0,(int) 0x0,unchecked((long) 0x8000000000000000));
            ERROR_CTX_ICA_SET_THINWIRE_SETTINGS = new EventDescriptor((int)0x10,(byte) 0x0,(byte) 0x10,(byte) 0x3,(byte) 0x0,(int) 0x0,unchecked((long) 0x8000000000000000));
            ERROR_CTX_ICA_SET_MAX_COLOR_DEPTH = new EventDescriptor((int)0x11,(byte) 0x0,(byte) 0x10,(byte) 0x3,(byte) 0x0,(int) 0x0,unchecked((long) 0x8000000000000000));
            ERROR_CTX_ICA_STACK_SEND_KEEPALIVE_PDU = new EventDescriptor((int)0x12,(byte) 0x0,(byte) 0x10,(byte) 0x3,(byte) 0x0,(int) 0x0,unchecked((long) 0x8000000000000000));
            ERROR_CTX_MSI_PORT_POLICY_CONTAINS_DUPLICATE_PORTS = new EventDescriptor((int)0x13,(byte) 0x0,(byte) 0x10,(byte) 0x3,(byte) 0x0,(int) 0x0,unchecked((long) 0x8000000000000000));
            ERROR_CTX_SERVICE_FAILED_TO_START = new EventDescriptor((int)0x14,(byte) 0x0,(byte) 0x10,(byte) 0x2,(byte) 0x0,(int) 0x0,unchecked((long) 0x8000000000000000));
            ERROR_CTX_BROKERAGENT_FAILED_TO_VALIDATE_CONNECTION = new EventDescriptor((int)0x15,(byte) 0x0,(byte) 0x10,(byte) 0x2,(byte) 0x0,(int) 0x0,unchecked((long) 0x8000000000000000));
            // EVENT_ descriptors all use channel 0x11, level 4 and keywords 0x4000000000000000;
            // that is 2^62, which fits in a long, so no unchecked is needed.
            EVENT_CTX_SERVICE_STARTED = new EventDescriptor((int)0x16,(byte) 0x0,(byte) 0x11,(byte) 0x4,(byte) 0x0,(int) 0x0,(long) 0x4000000000000000);
            EVENT_CTX_SERVICE_STOPPED = new EventDescriptor((int)0x17,(byte) 0x0,(byte) 0x11,(byte) 0x4,(byte) 0x0,(int) 0x0,(long) 0x4000000000000000);
            EVENT_CTX_DISPLAY_SWITCHED_TO_LOCAL = new EventDescriptor((int)0x18,(byte) 0x0,(byte) 0x11,(byte) 0x4,(byte) 0x0,(int) 0x0,(long) 0x4000000000000000);
            EVENT_CTX_ICA_SESSION_CONNECTED = new EventDescriptor((int)0x19,(byte) 0x0,(byte) 0x11,(byte) 0x4,(byte) 0x0,(int) 0x0,(long) 0x4000000000000000);
            EVENT_CTX_ICA_SESSION_DISCONNECTED = new EventDescriptor((int)0x1a,(byte) 0x0,(byte) 0x11,(byte) 0x4,(byte) 0x0,(int) 0x0,(long) 0x4000000000000000);
            EVENT_CTX_ICA_CONNECTION_BROKEN = new EventDescriptor((int)0x1b,(byte) 0x0,(byte) 0x11,(byte) 0x4,(byte) 0x0,(int) 0x0,(long) 0x4000000000000000);
            EVENT_CTX_DISPLAY_SWITCHED_TO_REMOTE = new EventDescriptor((int)0x1c,(byte) 0x0,(byte) 0x11,(byte) 0x4,(byte) 0x0,(int) 0x0,(long) 0x4000000000000000);
            EVENT_CTX_SESSION_CREATED = new EventDescriptor((int)0x1d,(byte) 0x0,(byte) 0x11,(byte) 0x4,(byte) 0x0,(int) 0x0,(long) 0x4000000000000000);
            EVENT_CTX_SESSION_DESTROYED = new EventDescriptor((int)0x1e,(byte) 0x0,(byte) 0x11,(byte) 0x4,(byte) 0x0,(int) 0x0,(long) 0x4000000000000000);
            EVENT_CTX_START_LISTENING = new EventDescriptor((int)0x1f,(byte) 0x0,(byte) 0x11,(byte) 0x4,(byte) 0x0,(int) 0x0,(long) 0x4000000000000000);
            // Ids run from 0x1 to 0x20 in declaration order, with no gaps or repeats.
            EVENT_CTX_STOP_LISTENING = new EventDescriptor((int)0x20,(byte) 0x0,(byte) 0x11,(byte) 0x4,(byte) 0x0,(int) 0x0,(long) 0x4000000000000000);
        }
        #region Events

        /// <summary>
        /// No payload: when the provider is not enabled it returns true without calling the
        /// provider, so true does not prove that an event was written.
        /// </summary>
        public bool EventWriteERROR_CTX_ACR_RECONNECT_FAILED_BAD_COOKIE()
        {
            if (!m_provider.IsEnabled()) return true;
            // The descriptor field itself goes by ref to the provider's template helper, and that
            // helper's bool becomes the result.
            return m_provider.TemplateEventDescriptor(ref ERROR_CTX_ACR_RECONNECT_FAILED_BAD_COOKIE);
        }

        /// <summary>
        /// One-string writer: unlike the template-based ones, it has no IsEnabled short-circuit and
        /// hands User straight to WriteEvent, whose bool is returned.
        /// </summary>
        public bool EventWriteERROR_CTX_ACR_RECONNECT_SUCCEEDED( /* win:UnicodeString */ String User)
        {
            return m_provider.WriteEvent(ref ERROR_CTX_ACR_RECONNECT_SUCCEEDED
            , User);
        }

        public bool EventWriteERROR_CTX_ENCRYPTION_LEVEL_TOO_LOW()
        {
            if (!m_provider.IsEnabled()) return true;
            return m_provider.TemplateEventDescriptor(ref ERROR_CTX_ENCRYPTION_LEVEL_TOO_LOW);
        }

        /// <summary>
        /// Error is the single string payload, again with no enabled check before WriteEvent.
        /// </summary>
        public bool EventWriteERROR_CTX_INVALID_CONFIGURATION_USED( /* win:UnicodeString */ String Error)
        {
            return m_provider.WriteEvent(ref ERROR_CTX_INVALID_CONFIGURATION_USED
            , Error);
        }

        /// <summary>
        /// Two strings, Item then Status, go to TemplatetItemStatus in that order after the same
        /// enabled check the payload-free writers use.
        /// </summary>
        public bool EventWriteERROR_CTX_CONFIG_REQUEST_FAILED( /* win:UnicodeString */ String Item, /* win:UnicodeString */ String Status)
        {
            if (!m_provider.IsEnabled()) return true;
            return m_provider.TemplatetItemStatus(ref ERROR_CTX_CONFIG_REQUEST_FAILED
            , Item, Status);
        }

        public bool EventWriteERROR_CTX_COULD_NOT_SWITCH_TO_REMOTE_DISPLAY()
        {
            if (!m_provider.IsEnabled()) return true;
            return m_provider.TemplateEventDescriptor(ref ERROR_CTX_COULD_NOT_SWITCH_TO_REMOTE_DISPLAY);
        }

        public bool EventWriteERROR_CTX_IDLE_TIMER_EXPIRED()
        {
            if (!m_provider.IsEnabled()) return true;
            return m_provider.TemplateEventDescriptor(ref ERROR_CTX_IDLE_TIMER_EXPIRED);
        }

        public bool EventWriteERROR_CTX_CNXN_TIMER_EXPIRED()
        {
            if (!m_provider.IsEnabled()) return true;
            return m_provider.TemplateEventDescriptor(ref ERROR_CTX_CNXN_TIMER_EXPIRED);
        }

        /// <summary>
        /// Same one-string shape as the other WriteEvent writers; File is the only payload.
        /// </summary>
        public bool EventWriteERROR_CTX_FAILED_XTE_CFG_UPDATE( /* win:UnicodeString */ String File)
        {
            return m_provider.WriteEvent(ref ERROR_CTX_FAILED_XTE_CFG_UPDATE
            , File);
        }

        public bool EventWriteERROR_CTX_UNSUPPORTED_THINWIRE_VERSION()
        {
            if (!m_provider.IsEnabled()) return true;
            return m_provider.TemplateEventDescriptor(ref ERROR_CTX_UNSUPPORTED_THINWIRE_VERSION);
        }

        public bool EventWriteERROR_CTX_DISCON_TIMER_EXPIRED()
        {
            if (!m_provider.IsEnabled()) return true;
            return m_provider.TemplateEventDescriptor(ref ERROR_CTX_DISCON_TIMER_EXPIRED);
        }

        public bool EventWriteERROR_CTX_DEFAULT_CONFIG_FAILURE()
        {
            if (!m_provider.IsEnabled()) return true;
            return m_provider.TemplateEventDescriptor(ref ERROR_CTX_DEFAULT_CONFIG_FAILURE);
        }

        public bool EventWriteERROR_CTX_UNBROKERED_RDP_DISCONNECTED()
        {
            if (!m_provider.IsEnabled()) return true;
            return m_provider.TemplateEventDescriptor(ref ERROR_CTX_UNBROKERED_RDP_DISCONNECTED);
        }

        public bool EventWriteERROR_CTX_ICA_SET_SESSION_RESOLUTION_INFO()
        {
            if (!m_provider.IsEnabled()) return true;
            return m_provider.TemplateEventDescriptor(ref ERROR_CTX_ICA_SET_SESSION_RESOLUTION_INFO);
        }

        public bool EventWriteERROR_CTX_ICA_SET_MONITOR_LAYOUT_INFO()
        {
            if (!m_provider.IsEnabled()) return true;
            return m_provider.TemplateEventDescriptor(ref ERROR_CTX_ICA_SET_MONITOR_LAYOUT_INFO);
        }

        public bool EventWriteERROR_CTX_ICA_SET_THINWIRE_SETTINGS()
        {
            if (!m_provider.IsEnabled()) return true;
            return m_provider.TemplateEventDescriptor(ref ERROR_CTX_ICA_SET_THINWIRE_SETTINGS);
        }

        public bool EventWriteERROR_CTX_ICA_SET_MAX_COLOR_DEPTH()
        {
            if (!m_provider.IsEnabled()) return true;
            return m_provider.TemplateEventDescriptor(ref ERROR_CTX_ICA_SET_MAX_COLOR_DEPTH);
        }

        public bool EventWriteERROR_CTX_ICA_STACK_SEND_KEEPALIVE_PDU()
        {
            if (!m_provider.IsEnabled()) return true;
            return m_provider.TemplateEventDescriptor(ref ERROR_CTX_ICA_STACK_SEND_KEEPALIVE_PDU);
        }

        public bool EventWriteERROR_CTX_MSI_PORT_POLICY_CONTAINS_DUPLICATE_PORTS()
        {
            if (!m_provider.IsEnabled()) return true;
            return m_provider.TemplateEventDescriptor(ref ERROR_CTX_MSI_PORT_POLICY_CONTAINS_DUPLICATE_PORTS);
        }

        /// <summary>
        /// Reason is the sole payload; like the other WriteEvent writers, this one calls the
        /// provider even when it is not enabled.
        /// </summary>
        public bool EventWriteERROR_CTX_SERVICE_FAILED_TO_START( /* win:UnicodeString */ String Reason)
        {
            return m_provider.WriteEvent(ref ERROR_CTX_SERVICE_FAILED_TO_START
            , Reason);
        }

        /// <summary>
        /// The fifth and last single-string writer; all later writers use templates.
        /// </summary>
        public bool EventWriteERROR_CTX_BROKERAGENT_FAILED_TO_VALIDATE_CONNECTION( /* win:UnicodeString */ String Reason)
        {
            return m_provider.WriteEvent(ref ERROR_CTX_BROKERAGENT_FAILED_TO_VALIDATE_CONNECTION
            , Reason);
        }

        /// <summary>
        /// Service start and stop carry no payload, only their descriptor.
        /// </summary>
        public bool EventWriteEVENT_CTX_SERVICE_STARTED()
        {
            if (!m_provider.IsEnabled()) return true;
            return m_provider.TemplateEventDescriptor(ref EVENT_CTX_SERVICE_STARTED);
        }

        public bool EventWriteEVENT_CTX_SERVICE_STOPPED()
        {
            if (!m_provider.IsEnabled()) return true;
            return m_provider.TemplateEventDescriptor(ref EVENT_CTX_SERVICE_STOPPED);
        }

        public bool EventWriteEVENT_CTX_DISPLAY_SWITCHED_TO_LOCAL()
        {
            if (!m_provider.IsEnabled()) return true;
            return m_provider.TemplateEventDescriptor(ref EVENT_CTX_DISPLAY_SWITCHED_TO_LOCAL);
        }

        /// <summary>
        /// Session ids are UInt32 here, so a caller holding an int must convert it; a negative int
        /// has no UInt32 value without wrapping, for example -1 becomes 4294967295 under unchecked.
        /// </summary>
        public bool EventWriteEVENT_CTX_ICA_SESSION_CONNECTED( /* win:UInt32 */ UInt32 Session)
        {
            if (!m_provider.IsEnabled()) return true;
            return m_provider.TemplatetSession(ref EVENT_CTX_ICA_SESSION_CONNECTED
            , Session);
        }

        public bool EventWriteEVENT_CTX_ICA_SESSION_DISCONNECTED( /* win:UInt32 */ UInt32 Session)
        {
            if (!m_provider.IsEnabled()) return true;
            return m_provider.TemplatetSession(ref EVENT_CTX_ICA_SESSION_DISCONNECTED
            , Session);
        }

        /// <summary>
        /// Connection broken carries no session, unlike the connected and disconnected events
        /// around it.
        /// </summary>
        public bool EventWriteEVENT_CTX_ICA_CONNECTION_BROKEN()
        {
            if (!m_provider.IsEnabled()) return true;
            return m_provider.TemplateEventDescriptor(ref EVENT_CTX_ICA_CONNECTION_BROKEN);
        }

        public bool EventWriteEVENT_CTX_DISPLAY_SWITCHED_TO_REMOTE( /* win:UInt32 */ UInt32 Session)
        {
            if (!m_provider.IsEnabled()) return true;
            return m_provider.TemplatetSession(ref EVENT_CTX_DISPLAY_SWITCHED_TO_REMOTE
            , Session);
        }

        /// <summary>
        /// Session then Type, both UInt32, go to TemplatetSessionType in that order; swapping the
        /// arguments swaps the two fields in the written event.
        /// </summary>
        public bool EventWriteEVENT_CTX_SESSION_CREATED( /* win:UInt32 */ UInt32 Session, /* win:UInt32 */ UInt32 Type)
        {
            if (!m_provider.IsEnabled()) return true;
            return m_provider.TemplatetSessionType(ref EVENT_CTX_SESSION_CREATED
            , Session, Type);
        }

        /// <summary>
        /// Pairs with EVENT_CTX_SESSION_CREATED through the shared Session value; only the created
        /// event also carries a Type.
        /// </summary>
        public bool EventWriteEVENT_CTX_SESSION_DESTROYED( /* win:UInt32 */ UInt32 Session)
        {
            if (!m_provider.IsEnabled()) return true;
            return m_provider.TemplatetSession(ref EVENT_CTX_SESSION_DESTROYED
            , Session);
        }

        /// <summary>
        /// Start and stop listening carry no payload and use the same channel, level and keyword as
        /// every EVENT_ descriptor.
        /// </summary>
        public bool EventWriteEVENT_CTX_START_LISTENING()
        {
            if (!m_provider.IsEnabled()) return true;
            return m_provider.TemplateEventDescriptor(ref EVENT_CTX_START_LISTENING);
        }

        public bool EventWriteEVENT_CTX_STOP_LISTENING()
        {
            if (!m_provider.IsEnabled()) return true;
            // Each writer uses exactly one descriptor and no two share one, so adding an event
            // means a field, a constructor line and a writer.
            return m_provider.TemplateEventDescriptor(ref EVENT_CTX_STOP_LISTENING);
        }
        #endregion
    }
}
