using System;
using Microsoft.Win32;

namespace Obrotro.Portica.Configuration
{
    /// <summary>
    /// The registry calls made outside Microsoft.Win32.Registry, done over it (Mono's registry has no native key handles).
    /// </summary>
    internal static class NativeRegistryMethods
    {
        private const int ERROR_SUCCESS = 0;

        /// <summary>
        /// Closes a native key handle. Keys here are opened through Microsoft.Win32.Registry only,
        /// so a native handle owns nothing to release.
        /// </summary>
        internal static int RegCloseKey(IntPtr hKey)
        {
            return ERROR_SUCCESS;
        }

        /// <summary>
        /// Deletes HKLM\hklmSubKey and everything under it; a missing key is not an error.
        /// </summary>
        internal static void RemoveRegKeyPath(string hklmSubKey)
        {
            Registry.LocalMachine.DeleteSubKeyTree(hklmSubKey, false);
        }
    }
}
