namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// Auto client reconnect authentication policy (ICAPolicies ACRRequireAuth).
    /// </summary>
    public enum ACRRequireAuthEnum
    {
        Off = 0,
        On = 1,
    }
}
