/*
 * Reads and writes typed registry values, falling back to a caller-supplied default when a value
 * is absent or cannot be parsed. Each TryRead method asks the key for the value with the default
 * as fallback and passes the result to the matching TryParse method, so a missing value goes
 * through the parser and comes back as the default. Write stores bool and uint as DWORDs and
 * enums, strings, floats and doubles as text, and the readers accept the shape their matching
 * writer produces.
 */
using Microsoft.Win32;
using NLog;
using System;

namespace FireRender.Types.Data
{
    public static class RegistryKeyExtensions
    {
        public static T TryReadEnum<T>(this RegistryKey key, string valueName, T defaultValue) where T : struct
        {
            // The default is passed in by its name, so a missing value parses back into the same
            // enum member.
            return TryParseEnum(key.GetValue(valueName, defaultValue.ToString()), defaultValue);
        }

        public static T TryParseEnum<T>(object value, T defaultValue) where T : struct
        {
            // Enum.TryParse accepts a member name or a numeric string and is case-sensitive; text
            // that is neither yields defaultValue.
            if (Enum.TryParse(value.ToString(), out T enumValue))
            {
                return enumValue;
            }
            return defaultValue;
        }

        public static bool TryReadBool(this RegistryKey key, string valueName, bool defaultValue)
        {
            return TryParseBool(key.GetValue(valueName, defaultValue), defaultValue);
        }

        public static string TryReadString(this RegistryKey key, string valueName, string defaultValue)
        {
            // An empty stored string counts as absent and yields defaultValue.
            var stringRead = key.GetValue(valueName, defaultValue).ToString();
            return (stringRead.Equals("") ? defaultValue : stringRead);
        }

        /// <summary>
        /// Tries to parse a value into a bool.
        /// If the value is a value type, use the value != 0 conversion.
        /// </summary>
        public static bool TryParseBool(object value, bool defaultValue)
        {
            // A DWORD comes back from the registry as a boxed int, so the 1 or 0 that Write stores
            // takes the value-type branch, where 1 reads as true and 0 as false. Strings go
            // through bool.TryParse, which accepts true or false in any letter case.
            if (value is bool)
            {
                return (bool)value;
            }
            if (value.GetType().IsValueType)
            {
                return !value.Equals(0);
            }
            else
            {
                bool parsedBool;
                if (bool.TryParse(value.ToString(), out parsedBool))
                {
                    return parsedBool;
                }
                return defaultValue;
            }
        }

        public static uint TryReadUInt(this RegistryKey key, string valueName, uint defaultValue)
        {
            return TryParseUInt(key.GetValue(valueName, defaultValue), defaultValue);
        }

        public static uint TryParseUInt(object value, uint defaultValue)
        {
            // Registry DWORDs arrive as int rather than uint, so they reach the string parse; a
            // stored value whose text is negative fails that parse and yields defaultValue.
            if (value is uint)
            {
                return (uint)value;
            }
            else
            {
                uint parsedUint;
                if (uint.TryParse(value.ToString(), out parsedUint))
                {
                    return parsedUint;
                }
                return defaultValue;
            }
        }

        public static float TryReadFloat(this RegistryKey key, string name, float defaultValue)
        {
            return TryParseFloat(key.GetValue(name, defaultValue), defaultValue);
        }

        public static float TryParseFloat(object value, float defaultValue)
        {
            float parsedFloat;
            // Parsing uses the current culture's number format, which is also the format the
            // String-kind writes below produce.
            if (float.TryParse(value.ToString(), out parsedFloat))
            {
                return parsedFloat;
            }
            return defaultValue;
        }

        public static double TryReadDouble(this RegistryKey key, string name, double defaultValue)
        {
            return TryParseDouble(key.GetValue(name, defaultValue), defaultValue);
        }

        public static double TryParseDouble(object value, double defaultValue)
        {
            double result;
            if (double.TryParse(value.ToString(), out result))
            {
                return result;
            }
            return defaultValue;
        }

        public static void Write(this RegistryKey key, string name, Enum value)
        {
            key.SetValue(name, value.ToString());
        }

        public static void Write(this RegistryKey key, string name, bool value)
        {
            // A bool is stored as a DWORD of 1 or 0, which TryParseBool reads back through its
            // value-type branch.
            Write(key, name, value ? 1U : 0U);
        }

        public static void Write(this RegistryKey key, string name, uint value)
        {
            key.SetValue(name, value, RegistryValueKind.DWord);
        }

        public static void Write(this RegistryKey key, string name, string value)
        {
            key.SetValue(name, value, RegistryValueKind.String);
        }

        public static void Write(this RegistryKey key, string name, float value)
        {
            // Floats and doubles are stored as text from their ToString form, which TryReadFloat
            // and TryReadDouble parse back.
            key.SetValue(name, value, RegistryValueKind.String);
        }

        public static void Write(this RegistryKey key, string name, double value)
        {
            key.SetValue(name, value, RegistryValueKind.String);
        }
    }
}
