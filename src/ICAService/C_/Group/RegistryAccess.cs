/*
 * Registry access rights as bit flags that combine with bitwise OR.
 */
using System;

namespace Obrotro.Portica.Configuration
{
    [Flags]
    internal enum RegistryAccess : Int32
    {
        QueryValue          = 0x0001,
        SetValue            = 0x0002,
        CreateSubKey        = 0x0004,
        EnumerateSubKey     = 0x0008,
        Notify              = 0x0010,
        CreateLink          = 0x0020,
        Wow64_32Key         = 0x0200,
        Wow64_64Key         = 0x0100,
        /// <summary>
        /// Equals Wow64_32Key | Wow64_64Key (0x0200 | 0x0100 = 0x0300), so it covers both view bits
        /// at once.
        /// </summary>
        Wow64Res            = 0x0300
    }
}
