namespace Obrotro.Portica.Configuration
{
    /// <summary>
    /// Configuration paths of the service's own settings.
    /// </summary>
    internal static class ConfigPortica
    {
        internal const string ThreadShutdownTimeout = "/Portica/ThreadShutdownTimeout";
    }
}
