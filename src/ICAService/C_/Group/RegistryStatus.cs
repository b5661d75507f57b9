namespace Obrotro.Portica.Configuration
{
    /// <summary>
    /// Possible results of individual operations performed on the Registry class instantiation.
    /// </summary>
    public enum Status
    {
        Success = 0,
        Error = 1,
        ValueNotFound = 2,
        InvalidType = 3,
        IncorrectType = 4,
        InvalidState = 5,
        InvalidValue = 6,
        InvalidXml = 7,
    }
}
