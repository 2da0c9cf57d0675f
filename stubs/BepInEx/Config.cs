// Stand-in for BepInEx.Configuration: a settings file of sections and keys, read when an entry is
// bound and written whenever a value changes, with entries that raise SettingChanged.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T min, T max) { MinValue = min; MaxValue = max; }
        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] values) { AcceptableValues = values; }
        public override object Clamp(object value) => AcceptableValues.Contains((T)value) ? value : AcceptableValues[0];
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description; AcceptableValues = acceptableValues; Tags = tags;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        public object DefaultValue { get; protected set; }
        public abstract object BoxedValue { get; set; }
        public abstract Type SettingType { get; }

        public string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        /// <summary>Sets the value from its text; a text that doesn't parse is warned of and the value kept.</summary>
        public void SetSerializedValue(string text)
        {
            object value;
            try
            {
                value = SettingType.IsEnum ? Enum.Parse(SettingType, text, true)
                    : TypeDescriptor.GetConverter(SettingType).ConvertFromString(null, CultureInfo.InvariantCulture, text);
            }
            catch (Exception)
            {
                Log.LogWarning("[" + Section + "] " + Key + ": '" + text + "' is not a valid value; it stays " + GetSerializedValue());
                return;
            }
            BoxedValue = value;
        }
        static readonly Logging.ManualLogSource Log = new Logging.ManualLogSource("BepInEx");
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile _file;
        T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            _file = file; Section = section; Key = key; DefaultValue = defaultValue; Description = description;
            _value = Clamp(defaultValue);
        }

        T Clamp(T v) => Description?.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);

        public T Value
        {
            get => _value;
            set
            {
                T v = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(v, _value)) return;
                _value = v;
                _file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
        public override Type SettingType => typeof(T);
    }

    /// <summary>A settings file: "[section]" headers and "key = value" lines.</summary>
    public class ConfigFile
    {
        readonly Dictionary<(string, string), string> _saved = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        bool _loading;
        public string ConfigFilePath { get; }
        public IReadOnlyList<ConfigEntryBase> Entries => _entries;

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Contains('=')) { int i = line.IndexOf('='); _saved[(section, line.Substring(0, i).Trim())] = line.Substring(i + 1).Trim(); }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binding the same section and key a second time adds another entry in this stub, where
        /// BepInEx hands back the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            _entries.Add(entry);
            _loading = true;
            if (_saved.TryGetValue((section, key), out var text)) entry.SetSerializedValue(text);
            _loading = false;
            Save();
            return entry;
        }

        /// <summary>
        /// This writes only "[section]" headers and "key = value" lines and drops any key read from
        /// the file that no entry has bound. BepInEx also writes each setting's description and
        /// keeps such unbound keys in the file.
        /// </summary>
        public void Save()
        {
            if (_loading) return;
            var lines = new List<string>();
            foreach (var g in _entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + g.Key + "]");
                foreach (var e in g) lines.Add(e.Key + " = " + e.GetSerializedValue());
                lines.Add("");
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
