// Stand-in for BepInEx (BepInEx.Configuration): config entries kept in memory, never written to disk.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            // Only blank names are refused here; BepInEx also refuses names with leading or
            // trailing whitespace or with characters such as '=', '[', ']' or newlines.
            if (string.IsNullOrWhiteSpace(section) || string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentException("Section and key must not be empty.");
            }

            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && other.Section == Section && other.Key == Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public static ConfigDescription Empty { get; } = new ConfigDescription(string.Empty);

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // The description text and tags are dropped in this stub, while BepInEx keeps them as
            // Description and Tags.
            AcceptableValues = acceptableValues;
        }

        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue.CompareTo(maxValue) > 0)
            {
                throw new ArgumentException("minValue must be lower than maxValue.");
            }

            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }

            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }

    // A value outside the list is turned into the list's first value.
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0)
            {
                throw new ArgumentException("At least one acceptable value is needed.");
            }

            AcceptableValues = acceptableValues;
        }

        public virtual T[] AcceptableValues { get; }

        public override object Clamp(object value) => value is T typed && AcceptableValues.Any(v => v.Equals(typed)) ? value : AcceptableValues[0];
    }

    public abstract class ConfigEntryBase
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            // configFile and defaultValue are not kept here; BepInEx exposes them as ConfigFile
            // and DefaultValue.
            Definition = definition;
            SettingType = settingType;
            Description = description ?? ConfigDescription.Empty;
        }

        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }

        // A string given for a non-string setting is parsed as the config file would be.
        public object BoxedValue
        {
            get => GetBoxedValue();
            set
            {
                // BepInEx casts the value straight to the setting type, so a string given for a
                // number setting throws there; this stub parses it instead.
                if (value is string text && SettingType != typeof(string))
                {
                    SetSerializedValue(text);
                }
                else
                {
                    SetBoxedValue(SettingType.IsEnum || value == null || SettingType.IsInstanceOfType(value)
                        ? value : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture));
                }
            }
        }

        protected abstract object GetBoxedValue();
        protected abstract void SetBoxedValue(object value);

        public string GetSerializedValue()
        {
            object value = GetBoxedValue();
            return value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public void SetSerializedValue(string value)
        {
            try
            {
                SetBoxedValue(Parse(value ?? string.Empty, SettingType));
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException || ex is InvalidCastException)
            {
                Log.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + ex.Message + "; Value: " + value);
            }
        }

        private static object Parse(string text, Type type)
        {
            if (type == typeof(string))
            {
                return text;
            }

            text = text.Trim();
            if (type.IsEnum)
            {
                object parsed = Enum.Parse(type, text, true);
                return Enum.IsDefined(type, parsed) ? parsed : throw new ArgumentException("'" + text + "' is not a value of " + type.Name + ".");
            }

            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            AcceptableValueBase acceptable = Description.AcceptableValues;
            typedValue = acceptable == null ? defaultValue : (T)acceptable.Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        // A range clamps the new value; a list turns an unlisted one into its first value.
        public T Value
        {
            get => typedValue;
            set
            {
                AcceptableValueBase acceptable = Description.AcceptableValues;
                T accepted = acceptable == null ? value : (T)acceptable.Clamp(value);

                if (EqualityComparer<T>.Default.Equals(typedValue, accepted))
                {
                    return;
                }

                typedValue = accepted;
                // Only the entry's event fires here; BepInEx also raises the file's SettingChanged
                // and saves the file when SaveOnConfigSet is on.
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        protected override object GetBoxedValue() => typedValue;
        protected override void SetBoxedValue(object value) => Value = (T)value;
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public int Count => entries.Count;
        public IEnumerable<ConfigDefinition> Keys => entries.Keys;
        public ConfigEntryBase this[string section, string key] => entries[new ConfigDefinition(section, key)];

        // Binding the same section and key again returns the entry already bound.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out ConfigEntryBase existing))
            {
                return existing as ConfigEntry<T>
                    ?? throw new ArgumentException("The setting " + definition + " is already bound as " + existing.SettingType.Name + ".");
            }

            AcceptableValueBase acceptable = configDescription?.AcceptableValues;
            if (acceptable != null && acceptable.ValueType != typeof(T))
            {
                throw new ArgumentException("The acceptable values of " + definition + " are not of type " + typeof(T).Name + ".");
            }

            ConfigEntry<T> entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            // Nothing is read from disk here; BepInEx first applies any value its file held for
            // this key, then saves when SaveOnConfigSet is on.
            entries.Add(definition, entry);
            return entry;
        }
    }
}
