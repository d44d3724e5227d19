// Stand-in for BepInEx's configuration: Bind reads and writes a real <GUID>.cfg in plain text ([Section], each
// setting's description as "## " lines, then "Key = value").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly string _path;
        readonly object _gate = new object();
        readonly Dictionary<string, ConfigEntryBase> _entries = new Dictionary<string, ConfigEntryBase>();
        // Values read from the file that nothing has bound yet, as text; kept so saving does not lose them.
        readonly Dictionary<string, string> _unbound = new Dictionary<string, string>();

        public ConfigFile(string configPath)
        {
            _path = configPath;
            if (!File.Exists(_path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[' && line[line.Length - 1] == ']') { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _unbound[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description, null));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            Type t = typeof(T);
            // BepInEx itself also binds types this check rejects, such as Unity's Color and
            // Vector3, through its TOML type converter; this stub throws for them.
            if (!(t.IsEnum || t.IsPrimitive || t == typeof(string))) throw new ArgumentException("Type " + t.Name + " is not supported by the config system");
            if (string.IsNullOrEmpty(section) || string.IsNullOrEmpty(key) || section.IndexOfAny(new[] { '[', ']', '\n', '\r' }) >= 0
                || key.IndexOfAny(new[] { '=', '#', '[', ']', '\n', '\r' }) >= 0 || key.Trim() != key || section.Trim() != section)
                throw new ArgumentException("Invalid config section or key: [" + section + "] " + key);
            AcceptableValueBase range = configDescription == null ? null : configDescription.AcceptableValues;
            if (range != null && range.ValueType != t) throw new ArgumentException("Acceptable values of " + key + " are not of type " + t.Name);
            string id = section + "\n" + key;
            lock (_gate)
            {
                ConfigEntryBase old;
                if (_entries.TryGetValue(id, out old))
                {
                    ConfigEntry<T> same = old as ConfigEntry<T>;
                    if (same == null) throw new InvalidOperationException("[" + section + "] " + key + " is already bound with another type");
                    return same;
                }
                ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
                string text;
                if (_unbound.TryGetValue(id, out text))
                {
                    _unbound.Remove(id);
                    // A value that does not read as T leaves the default.
                    try { entry.Load((T)ConfigText.Read(text, t)); }
                    catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) { }
                }
                _entries[id] = entry;
                Save();
                return entry;
            }
        }

        internal void Save()
        {
            lock (_gate)
            {
                StringBuilder sb = new StringBuilder();
                IEnumerable<string> ids = _entries.Keys.Concat(_unbound.Keys);
                foreach (IGrouping<string, string> group in ids.OrderBy(i => i, StringComparer.Ordinal).GroupBy(i => i.Substring(0, i.IndexOf('\n'))))
                {
                    sb.AppendLine("[" + group.Key + "]").AppendLine();
                    foreach (string id in group)
                    {
                        string key = id.Substring(id.IndexOf('\n') + 1);
                        ConfigEntryBase e;
                        if (!_entries.TryGetValue(id, out e)) { sb.AppendLine(key + " = " + _unbound[id]).AppendLine(); continue; }
                        e.Write(sb);
                    }
                }
                string dir = Path.GetDirectoryName(Path.GetFullPath(_path));
                Directory.CreateDirectory(dir);
                File.WriteAllText(_path, sb.ToString());
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        internal readonly ConfigFile Owner;
        internal readonly string Section;
        internal readonly string Key;
        internal readonly ConfigDescription Info;

        internal ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            Owner = file;
            Section = section;
            Key = key;
            Info = description;
        }

        internal abstract object Boxed { get; }

        internal void Write(StringBuilder sb)
        {
            // BepInEx also writes "# Setting type:" and "# Default value:" lines under the
            // description, plus "# Acceptable value range:" for ranges; this stub writes only the
            // description.
            if (Info != null && !string.IsNullOrEmpty(Info.Text)) sb.AppendLine("## " + Info.Text.Replace("\r", "").Replace("\n", "\n## "));
            sb.AppendLine(Key + " = " + ConfigText.Write(Boxed)).AppendLine();
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description)
        {
            _value = Clamp(defaultValue);
        }

        internal override object Boxed { get { return _value; } }

        public T Value
        {
            get { return _value; }
            set
            {
                T v = Clamp(value);
                if (Equals(v, _value)) return;
                _value = v;
                // BepInEx saves here only while the file's SaveOnConfigSet is true (its default),
                // and also raises the file's own SettingChanged event. This stub always saves and
                // only raises the entry's event.
                Owner.Save();
                EventHandler changed = SettingChanged;
                if (changed != null) changed(this, EventArgs.Empty);
            }
        }

        // Sets the value read from the file, before anyone can listen for changes.
        internal void Load(T value)
        {
            _value = Clamp(value);
        }

        T Clamp(T value)
        {
            return Info != null && Info.AcceptableValues != null ? (T)Info.AcceptableValues.Clamp(value) : value;
        }
    }

    public class ConfigDescription
    {
        internal readonly string Text;
        internal readonly AcceptableValueBase AcceptableValues;

        public ConfigDescription(string description, AcceptableValueBase acceptableValues)
        {
            Text = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        internal readonly Type ValueType;

        internal AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        internal abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T _min;
        readonly T _max;

        /// <summary>
        /// BepInEx's AcceptableValueRange throws an ArgumentException when minValue is not lower
        /// than maxValue; this stub accepts any pair.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            _min = minValue;
            _max = maxValue;
        }

        internal override object Clamp(object value)
        {
            T v = (T)value;
            if (v.CompareTo(_min) < 0) return _min;
            return v.CompareTo(_max) > 0 ? _max : v;
        }
    }

    // Value text of the file: invariant numbers, lower-case booleans, enum names, strings kept on one line.
    static class ConfigText
    {
        internal static string Write(object v)
        {
            if (v == null) return "";
            if (v is bool) return (bool)v ? "true" : "false";
            string s = v as string;
            if (s == null) return Convert.ToString(v, CultureInfo.InvariantCulture);
            return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        }

        internal static object Read(string text, Type t)
        {
            if (t.IsEnum) return Enum.Parse(t, text, true);
            if (t == typeof(bool)) return bool.Parse(text);
            if (t != typeof(string)) return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    c = text[++i];
                    c = c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c;
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
