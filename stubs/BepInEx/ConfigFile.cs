// Stand-in for BepInEx.Configuration: a plug-in's .cfg file and its bound entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    internal interface IConfigEntry
    {
        string Section { get; }
        string Key { get; }
        string Description { get; }
        Type SettingType { get; }
        string DefaultText { get; }
        string ValueText { get; }
    }

    public sealed class ConfigEntry<T> : IConfigEntry
    {
        readonly ConfigFile file;
        readonly string section, key, description;
        readonly T defaultValue;
        T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description, T value)
        {
            this.file = file;
            this.section = section;
            this.key = key;
            this.defaultValue = defaultValue;
            this.description = description;
            this.value = value;
        }

        // Setting the value saves the file, as BepInEx does.
        public T Value
        {
            get => value;
            set { this.value = value; file.Save(); }
        }

        string IConfigEntry.Section => section;
        string IConfigEntry.Key => key;
        string IConfigEntry.Description => description;
        Type IConfigEntry.SettingType => typeof(T);
        string IConfigEntry.DefaultText => ConfigFile.ToText(defaultValue);
        string IConfigEntry.ValueText => ConfigFile.ToText(value);
    }

    public class ConfigFile
    {
        readonly Dictionary<(string Section, string Key), string> fileValues = new();
        readonly List<IConfigEntry> entries = new();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1].Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) fileValues[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (entries.FirstOrDefault(e => e.Section == section && e.Key == key) is IConfigEntry bound)
                return (ConfigEntry<T>)bound;
            T value = fileValues.TryGetValue((section, key), out var text) ? Parse(text, defaultValue) : defaultValue;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description, value);
            entries.Add(entry);
            Save();
            return entry;
        }

        // Writes every bound entry, and keeps the file's entries that no one has bound yet.
        public void Save()
        {
            // Unlike BepInEx, no header line naming the plug-in is written at the top of the file.
            var sb = new StringBuilder();
            var sections = entries.Select(e => e.Section).Concat(fileValues.Keys.Select(k => k.Section)).Distinct();
            foreach (var section in sections)
            {
                sb.Append('[').Append(section).AppendLine("]").AppendLine();
                foreach (var e in entries.Where(e => e.Section == section))
                {
                    foreach (var line in (e.Description ?? "").Split('\n')) sb.Append("## ").AppendLine(line.TrimEnd());
                    // Unlike BepInEx, no line of acceptable values is written for enum settings.
                    sb.Append("# Setting type: ").AppendLine(e.SettingType.Name);
                    sb.Append("# Default value: ").AppendLine(e.DefaultText);
                    sb.Append(e.Key).Append(" = ").AppendLine(e.ValueText).AppendLine();
                }
                foreach (var orphan in fileValues.Where(kv => kv.Key.Section == section && !entries.Any(e => e.Section == section && e.Key == kv.Key.Key)))
                    sb.Append(orphan.Key.Key).Append(" = ").AppendLine(orphan.Value).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        static T Parse<T>(string text, T fallback)
        {
            try
            {
                var type = typeof(T);
                if (type == typeof(string)) return (T)(object)text;
                if (type.IsEnum) return (T)Enum.Parse(type, text, true);
                return (T)Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException or ArgumentException or OverflowException or InvalidCastException)
            {
                return fallback;
            }
        }

        internal static string ToText(object value) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };
    }
}
