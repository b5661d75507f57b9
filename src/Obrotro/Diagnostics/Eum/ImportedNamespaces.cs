// Namespaces that files import with `using` but take no type from. C# only knows a namespace that holds a type,
// so each gets an internal placeholder.

namespace Obrotro.Diagnostics.Eum
{
    internal static class EumNamespace
    {
    }
}

namespace Obrotro.Diagnostics.Eum.Enums
{
    internal static class EumEnumsNamespace
    {
    }
}

namespace Obrotro.Diagnostics.Eum.Extensions
{
    internal static class EumExtensionsNamespace
    {
    }
}

namespace Obrotro.Portica.Base.Utils
{
    internal static class BaseUtilsNamespace
    {
    }
}
