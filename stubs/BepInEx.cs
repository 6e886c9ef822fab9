// Stand-in for the BepInEx loader: plug-in attributes, BaseUnityPlugin with Config and Logger,
// ConfigFile that binds entries and saves them to a .cfg file, KeyboardShortcut, Chainloader's
// plug-in table and ManualLogSource.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; } public string Name { get; } public Version Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; } public DependencyFlags Flags { get; }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute { public string ProcessName { get; } public BepInProcess(string name) { ProcessName = name; } }

    public static class Paths
    {
        /// <summary>Where .cfg files go: BEPINEX_CONFIG_PATH, else ./BepInEx/config.</summary>
        public static string ConfigPath => Environment.GetEnvironmentVariable("BEPINEX_CONFIG_PATH") ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = meta, Instance = this, Location = GetType().Assembly.Location };
            // A class without BepInPlugin still loads here, with its type name used for the log
            // source and the config file; BepInEx throws instead when a plug-in lacks the
            // attribute.
            Logger = Logging.Logger.CreateLogSource(meta?.Name ?? GetType().Name);
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().Name) + ".cfg"), true);
            if (meta != null) Bootstrap.Chainloader.PluginInfos[meta.GUID] = Info;
        }
        public PluginInfo Info { get; }
        public Configuration.ConfigFile Config { get; }
        protected Logging.ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        public event Action<LogLevel, object> LogEvent;
        public void Log(LogLevel level, object data) { Logger.Listener?.Invoke($"[{level,-7}:{SourceName,10}] {data}"); LogEvent?.Invoke(level, data); }
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
    }
    public static class Logger
    {
        /// <summary>Where every log line goes; the console by default.</summary>
        public static Action<string> Listener = Console.WriteLine;
        public static ManualLogSource CreateLogSource(string name) => new ManualLogSource(name);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; } public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && Section == o.Section && Key == o.Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type t) { ValueType = t; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
    }
    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } public T MaxValue { get; }
        /// <summary>
        /// Nothing here checks that min is at most max; BepInEx throws an ArgumentException in that
        /// case.
        /// </summary>
        public AcceptableValueRange(T min, T max) : base(typeof(T)) { MinValue = min; MaxValue = max; }
        public override object Clamp(object value) { var v = (T)value; return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v; }
        public override bool IsValid(object value) => Clamp(value).Equals(value);
    }
    public sealed class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        /// <summary>
        /// An empty list is accepted here, which makes Clamp fail on index 0; BepInEx rejects a
        /// null or empty list in the constructor.
        /// </summary>
        public AcceptableValueList(params T[] values) : base(typeof(T)) { AcceptableValues = values; }
        public override object Clamp(object value) => AcceptableValues.Contains((T)value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => AcceptableValues.Contains((T)value);
    }

    public sealed class ConfigDescription
    {
        public string Description { get; } public AcceptableValueBase AcceptableValues { get; } public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptable = null, params object[] tags) { Description = description ?? ""; AcceptableValues = acceptable; Tags = tags; }
        public static ConfigDescription Empty => new ConfigDescription("");
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        { ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description ?? ConfigDescription.Empty; }
        public ConfigFile ConfigFile { get; } public ConfigDefinition Definition { get; } public ConfigDescription Description { get; }
        public Type SettingType { get; } public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        /// <summary>
        /// This stub drops a value that fails to parse without a word. BepInEx also keeps the old
        /// value but logs a warning naming the setting.
        /// </summary>
        public void SetSerializedValue(string value) { try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); } catch (Exception) { } }
        protected T ClampValue<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description) : base(file, definition, typeof(T), defaultValue, description)
        { value = ClampValue(defaultValue); file.SettingChanged += (s, e) => { if (e.ChangedSetting == this) SettingChanged?.Invoke(s, e); }; }
        public event EventHandler SettingChanged;
        public T Value
        {
            get => value;
            set { value = ClampValue(value); if (Equals(this.value, value)) return; this.value = value; OnSettingChanged(this); }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changed) { ChangedSetting = changed; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; } public IEnumerable<KeyCode> Modifiers { get; }
        public static KeyboardShortcut Empty => new KeyboardShortcut(KeyCode.None);
        public KeyboardShortcut(KeyCode main, params KeyCode[] modifiers) { MainKey = main; Modifiers = modifiers ?? new KeyCode[0]; }
        /// <summary>
        /// Only the listed modifiers are checked, so extra held keys do not block the shortcut
        /// here. BepInEx also fails the test while other modifier keys are down.
        /// </summary>
        bool ModifiersHeld() => (Modifiers ?? new KeyCode[0]).All(Input.GetKey);
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersHeld();
        public bool IsUp() => MainKey != KeyCode.None && Input.GetKeyUp(MainKey) && ModifiersHeld();
        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? new KeyCode[0]));
        public static KeyboardShortcut Deserialize(string s)
        {
            try { var keys = s.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries).Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k)).ToArray(); return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray()); }
            catch (Exception) { return Empty; }
        }
        public string Serialize() => MainKey == KeyCode.None ? "" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? new KeyCode[0]));
    }

    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type type)
        {
            if (value is KeyboardShortcut k) return k.Serialize();
            if (value is float f) return f.ToString(CultureInfo.InvariantCulture);
            if (value is double d) return d.ToString(CultureInfo.InvariantCulture);
            if (value is bool b) return b ? "true" : "false";
            // Strings are written and read here without escaping; BepInEx escapes backslashes,
            // quotes and line breaks in saved strings.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
        public static object ConvertToValue(string value, Type type)
        {
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (type.IsEnum) return Enum.Parse(type, value, true);
            if (type == typeof(string)) return value;
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }

    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly List<ConfigDefinition> order = new List<ConfigDefinition>();
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            if (File.Exists(path)) Reload();
            else if (saveOnInit) Save();
        }
        public ICollection<ConfigDefinition> Keys => order.ToList();
        public int Count => entries.Count;
        public ConfigEntryBase this[ConfigDefinition key] => entries[key];
        public ConfigEntryBase this[string section, string key] => entries[new ConfigDefinition(section, key)];
        public bool ContainsKey(ConfigDefinition key) => entries.ContainsKey(key);
        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) { entry = entries.TryGetValue(new ConfigDefinition(section, key), out var e) ? e as ConfigEntry<T> : null; return entry != null; }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null) => Bind(new ConfigDefinition(section, key), defaultValue, description);
        /// <summary>
        /// Any T is accepted here; BepInEx throws an ArgumentException when Bind gets a type its
        /// TomlTypeConverter cannot convert.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription description = null)
        {
            if (entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, description);
            entries[definition] = entry; order.Add(definition);
            if (orphans.TryGetValue(definition, out var saved)) { entry.SetSerializedValue(saved); orphans.Remove(definition); }
            if (SaveOnConfigSet) Save();
            return entry;
        }
        internal void OnSettingChanged(object sender, ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }
        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('='); if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim()); var value = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(def, out var e)) e.SetSerializedValue(value); else orphans[def] = value;
            }
        }
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var text = new StringBuilder();
            foreach (var group in order.GroupBy(d => d.Section))
            {
                text.AppendLine("[" + group.Key + "]").AppendLine();
                foreach (var def in group)
                {
                    var e = entries[def];
                    foreach (var l in e.Description.Description.Split('\n')) text.AppendLine("## " + l);
                    text.AppendLine("# Setting type: " + e.SettingType.Name);
                    text.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(e.DefaultValue, e.SettingType));
                    text.AppendLine(def.Key + " = " + e.GetSerializedValue()).AppendLine();
                }
            }
            foreach (var o in orphans) text.AppendLine("[" + o.Key.Section + "]").AppendLine(o.Key.Key + " = " + o.Value).AppendLine();
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}

namespace HarmonyLib
{
    /// <summary>BepInEx ships HarmonyX, whose Harmony has UnpatchSelf; on Lib.Harmony it is UnpatchAll by id.</summary>
    public static class HarmonySelfExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
