// Stand-in for the mod loader (BepInEx): plugin base class and attribute, paths, config files,
// log sources and listeners, and the chainloader that starts plugins.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        // The version as written (System.Version can't hold every form).
        public string VersionString { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            VersionString = Version;
            this.Version = System.Version.TryParse(Version, out System.Version v) ? v : null;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        public override string ToString() => $"{Metadata.Name} {Metadata.VersionString}";
    }

    // Game root and the BepInEx folders under it. SetGameRoot is stand-in only.
    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }

        static Paths()
        {
            Set(Path.Combine(Path.GetTempPath(), "StandInGame"), false);
        }

        public static void SetGameRoot(string gameDir) => Set(gameDir, true);

        private static void Set(string gameDir, bool create)
        {
            GameRootPath = Path.GetFullPath(gameDir);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            if (!create) return;
            Directory.CreateDirectory(BepInExRootPath);
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        // Made when the component is added, before Awake, from the [BepInPlugin] attribute.
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>() ?? new BepInPlugin(GetType().FullName, GetType().Name, "0.0.0");
            Info = new PluginInfo { Metadata = meta, Instance = this, Location = GetType().Assembly.Location };
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // For each concrete BaseUnityPlugin with [BepInPlugin]: a GameObject named after the plugin, kept across
        // loads, with the plugin added to it (so its Awake runs). Returns the plugin instances.
        public static List<BaseUnityPlugin> LoadPlugins(params Assembly[] assemblies)
        {
            var loaded = new List<BaseUnityPlugin>();
            // Objects from an earlier engine world are gone after Engine.Reset.
            foreach (string key in PluginInfos.Where(kv => kv.Value.Instance == null).Select(kv => kv.Key).ToList()) PluginInfos.Remove(key);
            var types = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => t.IsClass && !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToList();
            Log.LogInfo($"{types.Count} plugin{(types.Count == 1 ? "" : "s")} to load");
            foreach (Type t in types)
            {
                BepInPlugin meta = t.GetCustomAttribute<BepInPlugin>();
                if (PluginInfos.ContainsKey(meta.GUID))
                {
                    Log.LogWarning($"Skipping [{meta.Name} {meta.VersionString}]: a plugin with GUID {meta.GUID} is already loaded");
                    continue;
                }
                Log.LogInfo($"Loading [{meta.Name} {meta.VersionString}]");
                var go = new GameObject(meta.Name);
                UnityEngine.Object.DontDestroyOnLoad(go);
                var plugin = (BaseUnityPlugin)go.AddComponent(t);
                PluginInfos[meta.GUID] = plugin.Info;
                loaded.Add(plugin);
            }
            Log.LogMessage("Chainloader startup complete");
            return loaded;
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && Section == o.Section && Key == o.Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue must be greater than minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => $"# Acceptable value range: From {ConfigFile.Write(MinValue)} to {ConfigFile.Write(MaxValue)}";
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T)) { AcceptableValues = acceptableValues; }
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(a => a.Equals(v));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(a => ConfigFile.Write(a)));
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags;
        }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? ConfigDescription.Empty;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ConfigFile.Write(BoxedValue);
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = ConfigFile.Read(value, SettingType);
            }
            catch (Exception e)
            {
                ConfigFile.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }

        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = (T)ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _typedValue;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(_typedValue, value)) return;
                _typedValue = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    // An ini-style file: "[Section]", "## description" comments and "Key = value" lines, parsed with the invariant
    // culture. Values read from the file override the defaults; Bind saves the file when it adds a setting.
    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ICollection<ConfigDefinition> Keys => _entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];
        public ConfigEntryBase this[string section, string key] => _entries[new ConfigDefinition(section, key)];
        public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
            {
                if (existing is ConfigEntry<T> same) return same;
                throw new InvalidOperationException($"The setting {configDefinition} is already bound with type {existing.SettingType.Name}");
            }
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries[configDefinition] = entry;
            if (_orphans.TryGetValue(configDefinition, out string stored))
            {
                entry.SetSerializedValue(stored);
                _orphans.Remove(configDefinition);
            }
            else if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = _entries.TryGetValue(new ConfigDefinition(section, key), out ConfigEntryBase e) ? e as ConfigEntry<T> : null;
            return entry != null;
        }

        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (_entries.TryGetValue(def, out ConfigEntryBase e)) e.SetSerializedValue(value);
                else _orphans[def] = value;
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var sb = new StringBuilder();
            if (_owner != null)
            {
                sb.Append($"## Settings file was created by plugin {_owner.Name} v{_owner.VersionString}\n");
                sb.Append($"## Plugin GUID: {_owner.GUID}\n\n");
            }
            var all = _entries.Select(kv => (def: kv.Key, entry: kv.Value, value: kv.Value.GetSerializedValue()))
                .Concat(_orphans.Select(kv => (def: kv.Key, entry: (ConfigEntryBase)null, value: kv.Value)))
                .GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal);
            foreach (var sec in all)
            {
                sb.Append($"[{sec.Key}]\n\n");
                foreach (var x in sec.OrderBy(x => x.def.Key, StringComparer.Ordinal))
                {
                    if (x.entry != null)
                    {
                        foreach (string d in x.entry.Description.Description.Split('\n'))
                            if (d.Trim().Length > 0) sb.Append($"## {d.Trim()}\n");
                        sb.Append($"# Setting type: {x.entry.SettingType.Name}\n");
                        sb.Append($"# Default value: {Write(x.entry.DefaultValue)}\n");
                        if (x.entry.Description.AcceptableValues != null) sb.Append(x.entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    }
                    sb.Append($"{x.def.Key} = {x.value}\n\n");
                }
            }
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changed));
            if (SaveOnConfigSet) Save();
        }

        internal static string Write(object v)
        {
            switch (v)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                case IFormattable fm: return fm.ToString(null, CultureInfo.InvariantCulture);
                default: return v.ToString().Replace("\n", "\\n");
            }
        }

        internal static object Read(string s, Type t)
        {
            if (t == typeof(string)) return s.Replace("\\n", "\n");
            if (t == typeof(bool)) return bool.Parse(s);
            if (t.IsEnum) return Enum.Parse(t, s, true);
            if (t == typeof(float)) return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (t == typeof(double)) return double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }

        // "[Info   :  Lyngbakr] text": level left-aligned in 7, source right-aligned in 10.
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public interface ILogSource : IDisposable
    {
        string SourceName { get; }
        event EventHandler<LogEventArgs> LogEvent;
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    // Stand-in helper: a listener that hands each formatted line to a callback.
    public sealed class CallbackLogListener : ILogListener
    {
        private readonly Action<string> _onLine;
        public CallbackLogListener(Action<string> onLine) { _onLine = onLine; }
        public void LogEvent(object sender, LogEventArgs eventArgs) => _onLine(eventArgs.ToString());
        public void Dispose() { }
    }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data)
        {
            var e = new LogEventArgs(data, level, this);
            LogEvent?.Invoke(this, e);
            Logger.Dispatch(this, e, true);
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void Dispose() => Logger.Sources.Remove(this);
    }

    // Every log line goes to Console.Out and to each listener. Engine log lines (Debug.Log and
    // exceptions the engine caught) reach the listeners too, from the source "Unity Log".
    public static class Logger
    {
        private static readonly object s_lock = new object();
        private static readonly ManualLogSource s_unity = new ManualLogSource("Unity Log");

        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
        public static ICollection<ILogSource> Sources { get; } = new List<ILogSource>();

        static Logger()
        {
            Application.logMessageReceived += (condition, stackTrace, type) =>
            {
                LogLevel level = type == LogType.Log ? LogLevel.Info : type == LogType.Warning ? LogLevel.Warning : LogLevel.Error;
                string text = type == LogType.Exception && stackTrace.Length > 0 ? stackTrace : condition;
                Dispatch(s_unity, new LogEventArgs(text, level, s_unity), false);
            };
        }

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var s = new ManualLogSource(sourceName);
            lock (s_lock) Sources.Add(s);
            return s;
        }

        internal static void Dispatch(object sender, LogEventArgs e, bool toConsole)
        {
            ILogListener[] listeners;
            lock (s_lock)
            {
                if (toConsole) Console.Out.WriteLine(e.ToString());
                listeners = Listeners.ToArray();
            }
            foreach (ILogListener l in listeners)
            {
                try { l.LogEvent(sender, e); }
                catch (Exception ex) { Console.Out.WriteLine("[Error  :   BepInEx] log listener threw: " + ex.Message); }
            }
        }
    }
}
