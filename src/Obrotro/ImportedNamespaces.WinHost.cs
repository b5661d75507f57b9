// Namespaces that PrintManager imports with `using` but takes no type from (the maker's logging and printer
// libraries). C# only knows a namespace that holds a type, so each gets an internal placeholder.

namespace Obrotro.Logging.Win32
{
    internal static class LoggingWin32Namespace
    {
    }
}

namespace Obrotro.Utils.Ica.Vc.Printer
{
    internal static class IcaVcPrinterNamespace
    {
    }
}

namespace Obrotro.Utils.Ica.Vc.Printer.Authentication.GINA
{
    internal static class IcaVcPrinterGinaNamespace
    {
    }
}
