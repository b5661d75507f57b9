namespace Obrotro.Portica
{
    /// <summary>
    /// Texts the service writes when it fails to start.
    /// </summary>
    internal static class LocalizableStrings
    {
        public static string ServiceFailedToStart
        {
            get { return "The Portica service failed to start."; }
        }

        public static string SessionMgrInitFailed
        {
            get { return "The session manager failed to initialize."; }
        }
    }
}
