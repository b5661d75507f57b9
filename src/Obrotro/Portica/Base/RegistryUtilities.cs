using Microsoft.Win32;

namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Reads and writes values under HKEY_LOCAL_MACHINE (Mono keeps it in /etc/mono/registry).
    /// </summary>
    public static class RegistryUtilities
    {
        /// <summary>
        /// Returns the value, or null when the key or the value does not exist.
        /// </summary>
        public static object GetRegValue(string hklmSubKey, string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(hklmSubKey))
            {
                return key == null ? null : key.GetValue(name);
            }
        }

        /// <summary>
        /// Writes the value, creating the key when needed.
        /// </summary>
        public static void SetRegValue(string hklmSubKey, string name, object value, RegistryValueKind kind)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(hklmSubKey))
            {
                key.SetValue(name, value, kind);
            }
        }
    }
}
