// Stand-in for BepInEx (the plug-in loader): BaseUnityPlugin, the plug-in attributes, Paths, the config file
// (BepInEx/config/<id>.cfg, read at bind and written with every entry) and the log (console and BepInEx/LogOutput.log).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public static class Paths
    {
        /// <summary>
        /// Here the root folder comes from the current working directory; BepInEx derives it from
        /// the game's own folder.
        /// </summary>
        public static string BepInExRootPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ConfigFile _config;
        private ManualLogSource _logger;
        protected BaseUnityPlugin()
        {
            var attr = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), true).FirstOrDefault();
            Info = attr;
        }
        /// <summary>
        /// Info here is the BepInPlugin attribute itself, or null when the class has none. In
        /// BepInEx it is a PluginInfo that holds that attribute as its Metadata.
        /// </summary>
        public BepInPlugin Info { get; }
        /// <summary>
        /// Config and Logger are created lazily on first use here, whereas BepInEx builds both when
        /// the plug-in is constructed.
        /// </summary>
        public ConfigFile Config => _config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, (Info?.GUID ?? GetType().Name) + ".cfg"), true);
        protected ManualLogSource Logger => _logger ??= Logging.Logger.CreateLogSource(Info?.Name ?? GetType().Name);
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public static class Logger
    {
        private static readonly object Gate = new object();
        private static StreamWriter _file;
        private static bool _unityHooked;
        public static ManualLogSource CreateLogSource(string name)
        {
            if (!_unityHooked)
            {
                _unityHooked = true;
                var unity = new ManualLogSource("Unity Log");
                Application.logMessageReceived += (text, trace, type) =>
                    unity.Log(type == LogType.Log ? LogLevel.Info : type == LogType.Warning ? LogLevel.Warning : LogLevel.Error, text);
            }
            return new ManualLogSource(name);
        }
        /// <summary>Every line written, also to standard output and BepInEx/LogOutput.log.</summary>
        public static event Action<string> LineWritten;
        internal static void Write(string line)
        {
            lock (Gate)
            {
                System.Console.WriteLine(line);
                try
                {
                    if (_file == null)
                    {
                        Directory.CreateDirectory(Paths.BepInExRootPath);
                        _file = new StreamWriter(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), false, new UTF8Encoding(false)) { AutoFlush = true };
                    }
                    _file.WriteLine(line);
                }
                catch (IOException) { }
            }
            LineWritten?.Invoke(line);
        }
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data) => Logger.Write("[" + level.ToString().PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public override bool Equals(object o) => o is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => HashCode.Combine(Section, Key);
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }
    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// There is no check that minValue is below maxValue; BepInEx throws ArgumentException when
        /// it is not.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) { var v = (T)value; return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v; }
        public override string ToDescriptionString() => "# Acceptable value range: From " + MinValue + " to " + MaxValue;
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>
        /// The tags are dropped here; BepInEx keeps them in a Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { Description = description ?? ""; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, ConfigDescription desc)
        {
            ConfigFile = file; Definition = def; SettingType = type; DefaultValue = defaultValue; Description = desc ?? new ConfigDescription("");
        }
        public string GetSerializedValue() => TomlTypeConverter.ToString(BoxedValue, SettingType);
        public void SetSerializedValue(string text)
        {
            // Only FormatException is swallowed here, so an unknown enum name or an out-of-range
            // number still throws. BepInEx catches any parse failure and logs a warning instead.
            try { BoxedValue = TomlTypeConverter.FromString(text, SettingType); }
            catch (FormatException) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription desc) : base(file, def, typeof(T), defaultValue, desc) { _value = defaultValue; }
        public T Value
        {
            get => _value;
            set
            {
                if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnChanged();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    internal static class TomlTypeConverter
    {
        public static string ToString(object v, Type t)
        {
            if (v is bool b) return b ? "true" : "false";
            if (v is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return v?.ToString() ?? "";
        }
        public static object FromString(string s, Type t)
        {
            s = s.Trim();
            if (t == typeof(string)) return Unescape(s);
            if (t == typeof(bool)) return bool.Parse(s);
            if (t.IsEnum) return Enum.Parse(t, s, true);
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }
        private static string Unescape(string s) => s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"' ? s.Substring(1, s.Length - 2) : s;
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public int Count => _entries.Count;
        public IEnumerable<ConfigDefinition> Keys => _entries.Keys;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(def, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            _entries[def] = entry;
            if (_orphans.TryGetValue(def, out var text)) { entry.SetSerializedValue(text); _orphans.Remove(def); }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void OnChanged() { if (SaveOnConfigSet) Save(); }

        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                var eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                var val = line.Substring(eq + 1).Trim();
                if (_entries.TryGetValue(def, out var e)) e.SetSerializedValue(val); else _orphans[def] = val;
            }
        }

        public void Save()
        {
            // No header naming the owning plug-in is written. BepInEx puts the owner's name,
            // version and GUID at the top when the file has an owner.
            var sb = new StringBuilder();
            foreach (var group in _entries.Values.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var e in group)
                {
                    if (e.Description.Description.Length > 0) sb.Append("## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(TomlTypeConverter.ToString(e.DefaultValue, e.SettingType)).Append('\n');
                    if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append(e.Definition.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                }
            }
            // Orphaned keys are written after all bound entries, each under its own repeated
            // section header. BepInEx sorts them into their sections along with the bound entries.
            foreach (var o in _orphans)
                sb.Append('[').Append(o.Key.Section).Append("]\n").Append(o.Key.Key).Append(" = ").Append(o.Value).Append("\n\n");
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }
    }
}
