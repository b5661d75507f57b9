namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Return codes of the native ICA API (Pica.*).
    /// </summary>
    public static class NativeError
    {
        public const int NOERROR = 0;
    }
}
