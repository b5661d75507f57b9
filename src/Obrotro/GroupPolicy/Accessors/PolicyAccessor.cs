/*
 * Resolves a named setting for an accessor subclass and converts it to the type the calling
 * property wants. Read returns the first non-null value from the sources listed on the class, and
 * the typed getters call Read and fall back to the caller's default when nothing is found or the
 * value cannot be converted. Key paths are built from the subclass's type name, so a subclass only
 * declares properties.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using Obrotro.Portica.Base;

namespace Obrotro.GroupPolicy.Accessors
{
    /// <summary>
    /// The one reading helper under every policy accessor (Obrotro.ICA.*Accessors). A value is looked up, first found wins:
    /// 1. what PolicyWriter.SetSetting(accessor, ...) stored on this accessor instance;
    /// 2. for a per-session accessor, HKLM\SOFTWARE\Obrotro\ICA\Session\&lt;id&gt;\&lt;Group&gt; (written by PolicyWriter for that session);
    /// 3. the machine policy HKLM\SOFTWARE\Policies\Obrotro\ICA\&lt;Group&gt; (set by the administrator);
    /// 4. the values the service published in HKLM\SOFTWARE\Obrotro\ICA\&lt;Group&gt; (PolicyWriter.SetSetting on an accessor);
    /// otherwise the setting is "not configured" and the accessor's default is returned.
    /// &lt;Group&gt; is the accessor's class name without "Accessors"; the value name is the property name.
    /// </summary>
    public abstract class PolicyAccessor
    {
        public const string MachinePolicyRoot = @"SOFTWARE\Policies\Obrotro\ICA";
        public const string PublishedRoot = @"SOFTWARE\Obrotro\ICA";
        public const string SessionRoot = @"SOFTWARE\Obrotro\ICA\Session";

        /// <summary>Session id of a machine-wide accessor.</summary>
        public const int NoSession = -1;

        /// <summary>
        /// Filled by Store; keys compare ordinally, so a name must match the property's case
        /// exactly. An entry wins even when it holds null, which then reads as not configured
        /// without consulting the registry.
        /// </summary>
        private readonly Dictionary<string, object> _written = new Dictionary<string, object>(StringComparer.Ordinal);

        protected PolicyAccessor(int sessionId, LockSetting lockSetting, CacheSetting cacheSetting)
        {
            SessionId = sessionId;
        }

        public int SessionId { get; private set; }

        public static string GroupName(Type accessorType)
        {
            // Strips a trailing, case-sensitive "Accessors": CDMSettingsAccessors gives
            // CDMSettings, and a type without that suffix uses its whole name.
            string name = accessorType.Name;
            return name.EndsWith("Accessors", StringComparison.Ordinal) ? name.Substring(0, name.Length - "Accessors".Length) : name;
        }

        public static string MachinePolicyKey(Type accessorType)
        {
            return MachinePolicyRoot + "\\" + GroupName(accessorType);
        }

        public static string PublishedKey(Type accessorType)
        {
            return PublishedRoot + "\\" + GroupName(accessorType);
        }

        public static string SessionKey(Type accessorType, int sessionId)
        {
            // Invariant digits keep the path the same in every culture: session 3 of
            // VCPoliciesAccessors gives SOFTWARE\Obrotro\ICA\Session\3\VCPolicies.
            return SessionRoot + "\\" + sessionId.ToString(CultureInfo.InvariantCulture) + "\\" + GroupName(accessorType);
        }

        internal void Store(string name, object value)
        {
            // Overwrites any earlier value under the same name, and later reads on this instance
            // return it before any registry source.
            _written[name] = value;
        }

        /// <summary>
        /// The raw value of a setting, or null when it is not configured.
        /// </summary>
        protected object Read(string name)
        {
            object value;
            if (_written.TryGetValue(name, out value))
            {
                return value;
            }

            Type type = GetType();
            if (SessionId != NoSession)
            {
                value = RegistryUtilities.GetRegValue(SessionKey(type, SessionId), name);
                if (value != null)
                {
                    return value;
                }
            }

            // A null from the machine policy key falls through to the published key, so an
            // administrator's non-null value always overrides a published one.
            return RegistryUtilities.GetRegValue(MachinePolicyKey(type), name)
                ?? RegistryUtilities.GetRegValue(PublishedKey(type), name);
        }

        /// <summary>
        /// CallerMemberName sets name to the calling property's name, so each property reads the
        /// value named after itself, and renaming a property changes which value it reads.
        /// </summary>
        protected int GetInt(int defaultValue, [CallerMemberName] string name = null)
        {
            object value = Read(name);
            if (value is bool)
            {
                return (bool)value ? 1 : 0;
            }
            if (value is Enum || value is int || value is uint || value is long || value is ulong || value is short || value is ushort || value is byte)
            {
                // Integer kinds and enums go through Int64 and keep their low 32 bits: a uint
                // 4294967295 returns -1, which GetUInt turns back into 4294967295. A ulong above
                // Int64.MaxValue makes Convert.ToInt64 throw.
                return unchecked((int)Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }

            int parsed;
            if (value is string && int.TryParse((string)value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
            {
                return parsed;
            }
            // Null, an unparseable string, or any other type, such as a byte array, gives the
            // default.
            return defaultValue;
        }

        protected uint GetUInt(uint defaultValue, [CallerMemberName] string name = null)
        {
            return unchecked((uint)GetInt(unchecked((int)defaultValue), name));
        }

        protected bool GetBool(bool defaultValue, [CallerMemberName] string name = null)
        {
            object value = Read(name);
            bool parsed;
            // Only the text "true" or "false", in any case, is parsed here. Other strings, such as
            // "1", go on to GetInt, which repeats the lookup and treats any nonzero number as
            // true.
            if (value is string && bool.TryParse((string)value, out parsed))
            {
                return parsed;
            }
            return GetInt(defaultValue ? 1 : 0, name) != 0;
        }

        protected T GetEnum<T>(T defaultValue, [CallerMemberName] string name = null) where T : struct
        {
            object value = Read(name);
            T parsed;
            // With ignoreCase, Enum.TryParse accepts a member name in any case or a numeric
            // string. Any other value takes the number path below, and a number that is not named
            // in T still becomes a T.
            if (value is string && Enum.TryParse((string)value, true, out parsed))
            {
                return parsed;
            }
            return (T)Enum.ToObject(typeof(T), GetInt(Convert.ToInt32(defaultValue, CultureInfo.InvariantCulture), name));
        }

        protected string GetString(string defaultValue, [CallerMemberName] string name = null)
        {
            object value = Read(name);
            if (value == null)
            {
                return defaultValue;
            }

            var values = value as IEnumerable;
            if (values != null && !(value is string))
            {
                // Multi-valued data is joined with NUL separators, so {"a","b"} becomes "a\0b".
                return string.Join("\0", ToStrings(values));
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        protected string[] GetStrings(string[] defaultValue, [CallerMemberName] string name = null)
        {
            object value = Read(name);
            if (value == null)
            {
                return defaultValue;
            }

            var values = value as IEnumerable;
            if (values != null && !(value is string))
            {
                return ToStrings(values);
            }
            // A single value becomes a one-element array, so "x" gives {"x"}. A stored empty array
            // still counts as configured and comes back empty, not as the default.
            return new[] { Convert.ToString(value, CultureInfo.InvariantCulture) };
        }

        private static string[] ToStrings(IEnumerable values)
        {
            var list = new List<string>();
            foreach (object item in values)
            {
                list.Add(Convert.ToString(item, CultureInfo.InvariantCulture));
            }
            return list.ToArray();
        }
    }
}
