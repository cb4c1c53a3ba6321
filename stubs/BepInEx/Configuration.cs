// Stand-in for BepInEx.Configuration: a settings file of [Section] and Key = Value lines, read once,
// whose bound entries take the file's value, else their default, clamped to any declared range.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// BepInEx's ConfigFile also takes saveOnInit and writes the file; this stub only reads a
        /// file that already exists and never creates or saves one.
        /// </summary>
        public ConfigFile(string configPath)
        {
            if (!File.Exists(configPath)) return;
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals <= 0) continue;
                _values[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Each call here creates a new entry, unlike BepInEx, which returns the entry already
        /// bound for the same section and key and saves the default to the file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(defaultValue, configDescription);
            string text;
            if (_values.TryGetValue(section + "\n" + key, out text)) entry.Value = Parse<T>(text, defaultValue);
            return entry;
        }

        private static T Parse<T>(string text, T fallback)
        {
            try
            {
                Type type = typeof(T);
                if (type.IsEnum) return (T)Enum.Parse(type, text, true);
                if (type == typeof(string)) return (T)(object)text;
                return (T)Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            catch (Exception) { return fallback; }
        }
    }

    public class ConfigDescription
    {
        public AcceptableValueBase AcceptableValues { get; }

        /// <summary>
        /// The description text is dropped in this stub, whereas BepInEx keeps it.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public class ConfigEntry<T>
    {
        private T _value;
        public ConfigDescription Description { get; }

        internal ConfigEntry(T defaultValue, ConfigDescription description)
        {
            Description = description;
            Value = defaultValue;
        }

        public T Value
        {
            get { return _value; }
            set
            {
                AcceptableValueBase range = Description == null ? null : Description.AcceptableValues;
                _value = range == null ? value : (T)range.Clamp(value);
            }
        }
    }
}
