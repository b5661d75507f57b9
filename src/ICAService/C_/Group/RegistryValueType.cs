using System;

namespace Obrotro.Portica.Configuration
{
    /// <summary>
    /// Provides an enumerated type to represent the data types we store in the registry.
    /// </summary>
    public enum ValueType
    {
        PVT_ERROR = (-1),
        PVT_BOOLEAN = 0,
        PVT_NUMBER = 1,
        PVT_STRING = 2,
        PVT_MULTISTRING = 3,
        PVT_BINARY = 4,
        PVT_POLICY = 5,
        PVT_UINT64 = 6,
        PVT_ENUM = 7,
    }
}
