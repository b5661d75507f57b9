// Namespaces that the session FSM pieces and SessionManager import with `using` but take no type from
// (the ones no other area declares). C# only knows a namespace that holds a type, so each gets an internal placeholder.

namespace Obrotro.DtsAgentLib
{
    internal static class FsmImportedDtsAgentLibNamespace
    {
    }
}

namespace Obrotro.Portica.Keyboard
{
    internal static class FsmImportedPorticaKeyboardNamespace
    {
    }
}

namespace Obrotro.Portica.Gpalx
{
    internal static class FsmImportedPorticaGpalxNamespace
    {
    }
}

namespace Obrotro.Portica.RemoteConsole
{
    internal static class FsmImportedPorticaRemoteConsoleNamespace
    {
    }
}

namespace Obrotro.Portica.Vc
{
    internal static class FsmImportedPorticaVcNamespace
    {
    }
}

namespace Obrotro.Utils.WTSApi32
{
    internal static class FsmImportedUtilsWTSApi32Namespace
    {
    }
}

namespace Obrotro.Utils.Win32
{
    internal static class FsmImportedUtilsWin32Namespace
    {
    }
}
