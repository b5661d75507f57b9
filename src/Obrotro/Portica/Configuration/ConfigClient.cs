/*
 * Names the configuration value paths that hold the connected client's properties, each as a
 * string constant under "/Portica/Client/". Every path already starts with "/", so
 * ConfigurationDocument.Normalize leaves it unchanged, and CreateXml turns it into nested Portica,
 * Client and final-name elements. Code that reads or writes a client value passes one of these
 * constants to ConfigurationDocument.Set or GetValue. GetValue returns null when the path holds no
 * single value.
 */
namespace Obrotro.Portica.Configuration
{
    /// <summary>
    /// Configuration paths of the connected client's data (written by IcaSession at connection).
    /// </summary>
    internal static class ConfigClient
    {
        /// <summary>
        /// The last segment of every path equals its constant's name, and the constants run in
        /// alphabetical order; a new path added in the same way keeps both rules.
        /// </summary>
        internal const string Address = "/Portica/Client/Address";
        internal const string AddressFamily = "/Portica/Client/AddressFamily";
        internal const string BuildNumber = "/Portica/Client/BuildNumber";
        internal const string Directory = "/Portica/Client/Directory";
        /// <summary>
        /// If a flag path like this is written with Set(string, bool), it holds the text "true" or
        /// "false", never "True".
        /// </summary>
        internal const string DisableCtrlAltDel = "/Portica/Client/DisableCtrlAltDel";
        internal const string DoubleClick = "/Portica/Client/DoubleClick";
        internal const string EnableWindowsKey = "/Portica/Client/EnableWindowsKey";
        internal const string EncodingType = "/Portica/Client/EncodingType";
        internal const string EncryptionLevel = "/Portica/Client/EncryptionLevel";
        internal const string HardwareId = "/Portica/Client/HardwareId";
        internal const string HighestVersion = "/Portica/Client/HighestVersion";
        /// <summary>
        /// A number written with Set(string, uint) is stored as invariant-culture decimal text, so
        /// a resolution of 1920 becomes "1920" whatever the machine's culture.
        /// </summary>
        internal const string HorizontalResolution = "/Portica/Client/HorizontalResolution";
        internal const string IcaBufferLength = "/Portica/Client/IcaBufferLength";
        internal const string InputLocale = "/Portica/Client/InputLocale";
        internal const string IsAutoReconnect = "/Portica/Client/IsAutoReconnect";
        internal const string IsPassthrough = "/Portica/Client/IsPassthrough";
        internal const string IsSeamless = "/Portica/Client/IsSeamless";
        internal const string KeyboardFunctionKey = "/Portica/Client/KeyboardFunctionKey";
        internal const string KeyboardLayout = "/Portica/Client/KeyboardLayout";
        internal const string KeyboardSubType = "/Portica/Client/KeyboardSubType";
        internal const string KeyboardType = "/Portica/Client/KeyboardType";
        internal const string LowestVersion = "/Portica/Client/LowestVersion";
        internal const string MaxColorDepth = "/Portica/Client/MaxColorDepth";
        internal const string MousePresent = "/Portica/Client/MousePresent";
        internal const string Name = "/Portica/Client/Name";
        internal const string PreferredIconBPP = "/Portica/Client/PreferredIconBPP";
        internal const string ProductId = "/Portica/Client/ProductId";
        internal const string PromptForPassword = "/Portica/Client/PromptForPassword";
        internal const string SerialNumber = "/Portica/Client/SerialNumber";
        internal const string Version = "/Portica/Client/Version";
        internal const string VerticalResolution = "/Portica/Client/VerticalResolution";
        internal const string WDVersionHigh = "/Portica/Client/WDVersionHigh";
    }
}
