// Small working replacement of the BepInEx 5 config file: reads and writes a .cfg of [Section]
// and `Key = Value` lines, binds typed entries, and keeps the unbound ones for the next save.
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
        private readonly string m_path;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            m_path = configPath;
            OrphanedEntries = new Dictionary<ConfigDefinition, string>();
            if (!File.Exists(m_path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(m_path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                OrphanedEntries[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>Entries read from the file that nothing has bound yet.</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; private set; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description, null));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var definition = new ConfigDefinition(section, key);
            ConfigEntryBase existing;
            if (m_entries.TryGetValue(definition, out existing)) return (ConfigEntry<T>)existing;

            var entry = new ConfigEntry<T>(this, defaultValue, configDescription);
            string raw;
            if (OrphanedEntries.TryGetValue(definition, out raw))
            {
                try
                {
                    entry.SetSilently((T)(typeof(T).IsEnum
                        ? Enum.Parse(typeof(T), raw, true)
                        : Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture)));
                }
                catch (Exception) { } // a value that doesn't parse keeps the default
                OrphanedEntries.Remove(definition);
            }
            m_entries[definition] = entry;
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            var keys = m_entries.Keys.Concat(OrphanedEntries.Keys);
            foreach (var section in keys.GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine("[" + section.Key + "]").AppendLine();
                foreach (ConfigDefinition d in section)
                {
                    ConfigEntryBase entry;
                    if (!m_entries.TryGetValue(d, out entry))
                    {
                        text.AppendLine(d.Key + " = " + OrphanedEntries[d]).AppendLine();
                        continue;
                    }
                    foreach (string line in entry.Description.Description.Split('\n'))
                        text.AppendLine("## " + line);
                    // No '# Setting type:' line is written in this stub, and no header with the
                    // plug-in's name and GUID, unlike BepInEx 5, which writes both.
                    text.AppendLine("# Default value: " + ConfigEntryBase.Write(entry.DefaultValue));
                    if (entry.Description.AcceptableValues != null)
                        text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    text.AppendLine(d.Key + " = " + ConfigEntryBase.Write(entry.BoxedValue)).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_path)));
            File.WriteAllText(m_path, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; private set; }
        public object DefaultValue { get; private set; }
        public ConfigDescription Description { get; private set; }
        public abstract object BoxedValue { get; }

        internal static string Write(object value)
        {
            return value is bool ? value.ToString().ToLowerInvariant() : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile file, T defaultValue, ConfigDescription description)
            : base(file, defaultValue, description)
        {
            SetSilently(defaultValue);
        }

        public event EventHandler SettingChanged;

        public override object BoxedValue { get { return m_value; } }

        public T Value
        {
            get { return m_value; }
            set
            {
                if (!SetSilently(value)) return;
                ConfigFile.Save();
                if (SettingChanged != null) SettingChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>Sets the value clamped to the acceptable values; true when it changed.</summary>
        internal bool SetSilently(T value)
        {
            if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
            if (EqualityComparer<T>.Default.Equals(value, m_value)) return false;
            m_value = value;
            return true;
        }
    }

    public sealed class ConfigDefinition
    {
        /// <summary>
        /// The section and key are not checked for characters such as '=', '[', ']' or line breaks
        /// in this stub, unlike BepInEx, which throws an ArgumentException on them.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; private set; }
        public string Key { get; private set; }

        public override bool Equals(object obj)
        {
            var other = obj as ConfigDefinition;
            return other != null && other.Section == Section && other.Key == Key;
        }

        public override int GetHashCode() { return Section.GetHashCode() ^ (Key.GetHashCode() * 31); }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The tags are dropped in this stub, unlike BepInEx, which keeps them in a Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; private set; }
        public AcceptableValueBase AcceptableValues { get; private set; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);

        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub does not check that the minimum lies below the maximum, unlike BepInEx, which
        /// throws an ArgumentException.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; private set; }
        public T MaxValue { get; private set; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ConfigEntryBase.Write(MinValue) + " to " + ConfigEntryBase.Write(MaxValue);
        }
    }
}
