using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Win32;
using Obrotro.GroupPolicy.Accessors;
using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    /// <summary>
    /// Publishes policy values for the policy accessors to read back (see PolicyAccessor for the keys):
    /// per session under HKLM\SOFTWARE\Obrotro\ICA\Session\&lt;id&gt;\&lt;Group&gt;, machine-wide under
    /// HKLM\SOFTWARE\Obrotro\ICA\&lt;Group&gt;, and the session keys under HKLM\SOFTWARE\Obrotro\ICA\Session\Keys\{guid}.
    /// </summary>
    internal static class PolicyWriter
    {
        private const string SessionKeysRoot = PolicyAccessor.SessionRoot + @"\Keys";
        private const string SessionIdValueName = "SessionId";

        /// <summary>
        /// Writes a value of the accessor's group for one session.
        /// </summary>
        public static void SetSetting(Type accessorType, int sessionId, string name, object value)
        {
            Write(PolicyAccessor.SessionKey(accessorType, sessionId), name, value);
        }

        /// <summary>
        /// Sets a value on an accessor instance, and publishes it where accessors of the same group read it:
        /// for the accessor's session, or machine-wide.
        /// </summary>
        public static void SetSetting(object accessor, string name, object value)
        {
            var policyAccessor = (PolicyAccessor)accessor;
            policyAccessor.Store(name, value);

            Type type = accessor.GetType();
            string key = policyAccessor.SessionId == PolicyAccessor.NoSession
                ? PolicyAccessor.PublishedKey(type)
                : PolicyAccessor.SessionKey(type, policyAccessor.SessionId);
            Write(key, name, value);
        }

        /// <summary>
        /// Removes the values of the accessor's group written for a session.
        /// </summary>
        /// <exception cref="IOException">The values were already removed.</exception>
        public static void CleanRegistry(Type accessorType, int sessionId)
        {
            DeleteTree(PolicyAccessor.SessionKey(accessorType, sessionId));
        }

        /// <summary>
        /// Records which session a session key belongs to.
        /// </summary>
        public static void WriteSessionKey(Guid key, int sessionId)
        {
            RegistryUtilities.SetRegValue(SessionKeyPath(key), SessionIdValueName, sessionId, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Removes a session key.
        /// </summary>
        /// <exception cref="IOException">The key was already removed.</exception>
        public static void DeleteSessionKey(Guid key)
        {
            DeleteTree(SessionKeyPath(key));
        }

        private static string SessionKeyPath(Guid key)
        {
            return SessionKeysRoot + "\\" + key.ToString("B", CultureInfo.InvariantCulture);
        }

        private static void DeleteTree(string hklmSubKey)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(hklmSubKey))
            {
                if (key == null)
                {
                    throw new IOException(string.Format(CultureInfo.InvariantCulture, "HKLM\\{0} does not exist", hklmSubKey));
                }
            }
            Registry.LocalMachine.DeleteSubKeyTree(hklmSubKey);
        }

        private static void Write(string hklmSubKey, string name, object value)
        {
            if (value is bool)
            {
                RegistryUtilities.SetRegValue(hklmSubKey, name, (bool)value ? 1 : 0, RegistryValueKind.DWord);
            }
            else if (value is int || value is uint || value is short || value is ushort || value is byte || value is Enum)
            {
                int number = unchecked((int)Convert.ToInt64(value, CultureInfo.InvariantCulture));
                RegistryUtilities.SetRegValue(hklmSubKey, name, number, RegistryValueKind.DWord);
            }
            else if (value is byte[])
            {
                RegistryUtilities.SetRegValue(hklmSubKey, name, value, RegistryValueKind.Binary);
            }
            else if (value is IEnumerable<string>)
            {
                RegistryUtilities.SetRegValue(hklmSubKey, name, new List<string>((IEnumerable<string>)value).ToArray(), RegistryValueKind.MultiString);
            }
            else
            {
                RegistryUtilities.SetRegValue(hklmSubKey, name, Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty, RegistryValueKind.String);
            }
        }
    }
}
