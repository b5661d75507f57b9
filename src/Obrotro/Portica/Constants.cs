namespace Obrotro.Portica
{
    /// <summary>
    /// Status codes of the ICA client/driver interface. (In Obrotro.Portica: SAS.cs does not import Obrotro.Portica.Base.)
    /// </summary>
    public static class Constants
    {
        public const int CLIENT_STATUS_SUCCESS = 0;
    }
}
