// com_win32.cs imports the namespace Security and takes no type from it. C# only knows a namespace that
// holds a type, so it gets an internal placeholder.

namespace Security
{
    internal static class SecurityNamespace
    {
    }
}
