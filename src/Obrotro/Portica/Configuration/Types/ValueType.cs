/*
 * Gives the configuration value kinds a second, qualified spelling, Types.ValueType.PVT_*, as
 * const aliases of the Configuration.ValueType enum members. Because they are constants, each use
 * compiles to the enum value itself, so a comparison with either spelling matches.
 */
namespace Obrotro.Portica.Configuration.Types
{
    /// <summary>
    /// The configuration value kinds under their qualified name (Types.ValueType.PVT_*), as constants of
    /// Obrotro.Portica.Configuration.ValueType.
    /// </summary>
    public static class ValueType
    {
        /// <summary>
        /// Inside this class, the bare name ValueType means the class itself, so the enum must be
        /// written as Configuration.ValueType.
        /// </summary>
        public const Configuration.ValueType PVT_ERROR = Configuration.ValueType.PVT_ERROR;
        public const Configuration.ValueType PVT_BOOLEAN = Configuration.ValueType.PVT_BOOLEAN;
        public const Configuration.ValueType PVT_NUMBER = Configuration.ValueType.PVT_NUMBER;
        public const Configuration.ValueType PVT_STRING = Configuration.ValueType.PVT_STRING;
        public const Configuration.ValueType PVT_MULTISTRING = Configuration.ValueType.PVT_MULTISTRING;
        public const Configuration.ValueType PVT_BINARY = Configuration.ValueType.PVT_BINARY;
        public const Configuration.ValueType PVT_POLICY = Configuration.ValueType.PVT_POLICY;
        public const Configuration.ValueType PVT_UINT64 = Configuration.ValueType.PVT_UINT64;
        public const Configuration.ValueType PVT_ENUM = Configuration.ValueType.PVT_ENUM;
    }
}
