// Stand-in for BepInEx's ConfigFile and ConfigEntry<T>: a real .cfg in BepInEx's plain format.
// Bind takes the file's value when the key is there (else the default) and saves; setting Value saves.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Keeps settings in a plain-text file. Reload reads section headers and key = value lines into
    /// a pending map, and Bind or Reload gives each bound key its stored text. Save writes the
    /// bound settings, followed by keys no Bind has claimed yet, grouped by section. Saving is
    /// switched off while stored text is applied, so one Bind or Reload never writes the file more
    /// than once.
    /// </summary>
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, Type type, object defaultValue, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        internal string Section { get; }
        internal string Key { get; }
        internal string Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        internal static string ToText(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };

        internal void SetSerializedValue(string text)
        {
            try
            {
                BoxedValue = SettingType == typeof(string) ? text
                    : SettingType.IsEnum ? Enum.Parse(SettingType, text, true)
                    : Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                ConfigFile.Log.LogWarning($"Config value of setting \"{Section}.{Key}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {text}");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                if (Equals(_value, value)) return;
                _value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private readonly BepInPlugin _owner;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Values read from the file whose keys no Bind has claimed yet; they are kept when saving.
        private readonly Dictionary<(string Section, string Key), string> _orphans = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntryBase existing = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null)
                return existing as ConfigEntry<T> ?? throw new ArgumentException($"The setting {section}.{key} is already bound as {existing.SettingType.Name}");

            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            _entries.Add(entry);
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            if (_orphans.Remove((section, key), out string text)) entry.SetSerializedValue(text);
            SaveOnConfigSet = save;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            _orphans.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                _orphans[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            foreach (ConfigEntryBase entry in _entries)
                if (_orphans.Remove((entry.Section, entry.Key), out string text)) entry.SetSerializedValue(text);
            SaveOnConfigSet = save;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null)
                sb.Append($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}\n## Plugin GUID: {_owner.GUID}\n\n");
            var rows = _entries.Select(e => (e.Section, e.Key, Entry: e, Text: (string)null))
                .Concat(_orphans.Select(o => (o.Key.Section, o.Key.Key, Entry: (ConfigEntryBase)null, Text: o.Value)));
            foreach (var group in rows.GroupBy(r => r.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append($"[{group.Key}]\n\n");
                foreach (var row in group)
                {
                    ConfigEntryBase e = row.Entry;
                    if (e != null)
                    {
                        if (!string.IsNullOrEmpty(e.Description))
                            sb.Append("## ").Append(e.Description.Replace("\n", "\n## ")).Append('\n');
                        sb.Append($"# Setting type: {e.SettingType.Name}\n# Default value: {ConfigEntryBase.ToText(e.DefaultValue)}\n");
                    }
                    sb.Append($"{row.Key} = {(e != null ? ConfigEntryBase.ToText(e.BoxedValue) : row.Text)}\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }
    }
}
