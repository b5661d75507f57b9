// Stand-in for wtsapi32.h's WTS_CONNECTSTATE_CLASS (the connect state of a Windows session).
namespace Obrotro.Portica.Interop
{
    public enum WTS_CONNECTSTATE_CLASS
    {
        WTSActive,
        WTSConnected,
        WTSConnectQuery,
        WTSShadow,
        WTSDisconnected,
        WTSIdle,
        WTSListen,
        WTSReset,
        WTSDown
    }
}
