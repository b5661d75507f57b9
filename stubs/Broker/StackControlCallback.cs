// Stand-in for the broker agent's StackControlCallback COM coclass (CLSID 122CEBD5-E7B5-468E-9D3E-08DFC2C2818C),
// which BrokerAgentFacade activates to call IStackControlCallback/2/3. No broker agent runs here.
// Every call it receives is written to the trace, so that a user can see what the service told the broker.
// Notifications are only traced. Questions only a broker can answer fail honestly: there is no published
// application and no reverse-seamless application, and a connection cannot be validated (COMException
// CO_E_SERVER_EXEC_FAILURE, as when the broker agent's server is not running).
// It is here because BrokerAgentFacade casts the activated object to this coclass type. Under Mono the activation
// (Marshal.GetTypeFromCLSID) fails first, so each broker callback is traced as failed, as when no broker agent runs.
using System;
using System.Runtime.InteropServices;

namespace Obrotro.StackControlCallback
{
    [ComVisible(true)]
    [Guid("122CEBD5-E7B5-468E-9D3E-08DFC2C2818C")]
    [ClassInterface(ClassInterfaceType.None)]
    public class StackControlCallback : IStackControlCallback3
    {
        private const int CO_E_SERVER_EXEC_FAILURE = unchecked((int)0x80080005);

        private static void Record(string method, params object[] args)
        {
            string call = method + "(" + string.Join(", ", Array.ConvertAll(args, a => a == null ? "null" : a.ToString())) + ")";
            System.Diagnostics.Trace.WriteLine("StackControlCallback stand-in: " + call);
        }

        public void NotifySessionEvent(Guid SessionKey, SESSION_EVENT Event, SESSION_EVENT_REASON ReasonCode, int RdsCalId)
        {
            Record("NotifySessionEvent", SessionKey, Event, ReasonCode, RdsCalId);
        }

        public INITIAL_PROGRAM_TYPE IsPublishedApp(string BrowserName)
        {
            Record("IsPublishedApp", BrowserName);
            return INITIAL_PROGRAM_TYPE.INITIAL_PROGRAM_TYPE_UNKNOWN;
        }

        public void NotifyListenerStateChange(ListenerState ListenerState, PROTOCOL_TYPE protocolType)
        {
            Record("NotifyListenerStateChange", ListenerState, protocolType);
        }

        public void NotifyAppEvent(Guid SessionKey, AppEvent Event, string BrowserName)
        {
            Record("NotifyAppEvent", SessionKey, Event, BrowserName);
        }

        public AppLaunchInfo GetAppLaunchInfo(string BrowserName)
        {
            Record("GetAppLaunchInfo", BrowserName);
            throw new COMException("No broker agent: no published application " + BrowserName, CO_E_SERVER_EXEC_FAILURE);
        }

        public RSApp[] EnumerateReverseSeamlessApps(Guid SessionKey)
        {
            Record("EnumerateReverseSeamlessApps", SessionKey);
            return new RSApp[0];
        }

        public void NotifyConnectEvent(PROTOCOL_TYPE protocolType)
        {
            Record("NotifyConnectEvent", protocolType);
        }

        public AppLaunchInfo2 GetAppLaunchInfo2(string BrowserName)
        {
            Record("GetAppLaunchInfo2", BrowserName);
            throw new COMException("No broker agent: no published application " + BrowserName, CO_E_SERVER_EXEC_FAILURE);
        }

        public ValidationResult3 ValidateConnection3(ConnectionDetails details)
        {
            Record("ValidateConnection3", details.ClientName, details.ClientAddress, details.Protocol, details.UserSid);
            throw new COMException("No broker agent to validate the connection", CO_E_SERVER_EXEC_FAILURE);
        }
    }
}
