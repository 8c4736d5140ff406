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
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    // The BepInEx folders under the game's folder. SetGameRoot is stand-in only.
    public static class Paths
    {
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }

        static Paths()
        {
            // Until SetGameRoot is called, the paths point at a folder under the temp directory
            // and no directories are created. Real BepInEx sets these paths from the game's own
            // location when it starts.
            Set(Path.Combine(Path.GetTempPath(), "StandInGame"), false);
        }

        public static void SetGameRoot(string gameDir) => Set(gameDir, true);

        private static void Set(string gameDir, bool create)
        {
            BepInExRootPath = Path.Combine(Path.GetFullPath(gameDir), "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            if (!create) return;
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(Path.Combine(BepInExRootPath, "plugins"));
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        // Made when the component is added, before Awake, from the [BepInPlugin] attribute.
        protected BaseUnityPlugin()
        {
            // A plugin class without [BepInPlugin] gets a fallback identity from its type name
            // here. BepInEx instead throws when that attribute is missing.
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>() ?? new BepInPlugin(GetType().FullName, GetType().Name, "0.0.0");
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

        // The loaded plugins by GUID.
        private static readonly Dictionary<string, BaseUnityPlugin> s_plugins = new Dictionary<string, BaseUnityPlugin>();

        // For each concrete BaseUnityPlugin with [BepInPlugin]: a GameObject named after the plugin, kept across
        // loads, with the plugin added to it (so its Awake runs). Returns the plugin instances.
        public static List<BaseUnityPlugin> LoadPlugins(params Assembly[] assemblies)
        {
            var loaded = new List<BaseUnityPlugin>();
            // Objects from an earlier engine world are gone after Engine.Reset.
            foreach (string key in s_plugins.Where(kv => kv.Value == null).Select(kv => kv.Key).ToList()) s_plugins.Remove(key);
            // Plugins load in the order the assemblies list their types. There is no dependency
            // sorting, and no process or version check as BepInEx's chainloader does.
            var types = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => t.IsClass && !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToList();
            Log.LogInfo($"{types.Count} plugin{(types.Count == 1 ? "" : "s")} to load");
            foreach (Type t in types)
            {
                BepInPlugin meta = t.GetCustomAttribute<BepInPlugin>();
                if (s_plugins.ContainsKey(meta.GUID))
                {
                    Log.LogWarning($"Skipping [{meta.Name} {meta.Version}]: a plugin with GUID {meta.GUID} is already loaded");
                    continue;
                }
                Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                // Each plugin gets its own GameObject named after it. BepInEx adds every plugin to
                // a single shared manager object instead.
                var go = new GameObject(meta.Name);
                UnityEngine.Object.DontDestroyOnLoad(go);
                var plugin = (BaseUnityPlugin)go.AddComponent(t);
                s_plugins[meta.GUID] = plugin;
                loaded.Add(plugin);
            }
            Log.LogMessage("Chainloader startup complete");
            return loaded;
        }
    }
}

namespace BepInEx.Configuration
{
    // One setting: its place in the file, type, default, description and value.
    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile configFile, string section, string key, Type settingType, object defaultValue, string description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? "";
        }

        internal ConfigFile ConfigFile { get; }
        internal string Section { get; }
        internal string Key { get; }
        internal Type SettingType { get; }
        internal object DefaultValue { get; }
        internal string Description { get; }
        internal abstract object BoxedValue { get; set; }

        internal void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = ConfigFile.Read(value, SettingType);
            }
            catch (Exception e)
            {
                ConfigFile.Log.LogWarning($"Config value of setting \"{Section}.{Key}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, string description)
            : base(configFile, section, key, typeof(T), defaultValue, description)
        {
            _typedValue = defaultValue;
        }

        // A new value is saved to the file at once.
        public T Value
        {
            get => _typedValue;
            set
            {
                // Unlike BepInEx, a changed value raises no SettingChanged event here; the only
                // effect is the save.
                if (Equals(_typedValue, value)) return;
                _typedValue = value;
                ConfigFile.Save();
            }
        }

        internal override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    // An ini-style file: "[Section]", "## description" comments and "Key = value" lines, parsed with the invariant
    // culture. Values read from the file override the defaults; Bind saves the file when it adds a setting.
    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _orphans = new Dictionary<(string, string), string>();
        private readonly BepInPlugin _owner;
        private readonly string _path;

        internal ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            _path = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(_path)) Reload();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (_entries.TryGetValue((section, key), out ConfigEntryBase existing))
            {
                if (existing is ConfigEntry<T> same) return same;
                throw new InvalidOperationException($"The setting {section}.{key} is already bound with type {existing.SettingType.Name}");
            }
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            _entries[(section, key)] = entry;
            if (_orphans.TryGetValue((section, key), out string stored))
            {
                _orphans.Remove((section, key));
                entry.SetSerializedValue(stored);
            }
            else Save();
            return entry;
        }

        private void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(_path))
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
                var def = (section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (_entries.TryGetValue(def, out ConfigEntryBase e)) e.SetSerializedValue(value);
                else _orphans[def] = value;
            }
        }

        internal void Save()
        {
            string dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var sb = new StringBuilder();
            sb.Append($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}\n");
            sb.Append($"## Plugin GUID: {_owner.GUID}\n\n");
            var all = _entries.Select(kv => (section: kv.Key.Item1, key: kv.Key.Item2, entry: kv.Value, value: Write(kv.Value.BoxedValue)))
                .Concat(_orphans.Select(kv => (section: kv.Key.Item1, key: kv.Key.Item2, entry: (ConfigEntryBase)null, value: kv.Value)))
                .GroupBy(x => x.section).OrderBy(g => g.Key, StringComparer.Ordinal);
            foreach (var sec in all)
            {
                sb.Append($"[{sec.Key}]\n\n");
                foreach (var x in sec.OrderBy(x => x.key, StringComparer.Ordinal))
                {
                    if (x.entry != null)
                    {
                        foreach (string d in x.entry.Description.Split('\n'))
                            if (d.Trim().Length > 0) sb.Append($"## {d.Trim()}\n");
                        sb.Append($"# Setting type: {x.entry.SettingType.Name}\n");
                        sb.Append($"# Default value: {Write(x.entry.DefaultValue)}\n");
                    }
                    sb.Append($"{x.key} = {x.value}\n\n");
                }
            }
            File.WriteAllText(_path, sb.ToString());
        }

        private static string Write(object v)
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
    /// <summary>
    /// This stub has only four levels and no flags, so there is no Fatal, Debug, None or All as
    /// there are in BepInEx.
    /// </summary>
    public enum LogLevel { Error, Warning, Message, Info }

    public class LogEventArgs : EventArgs
    {
        private readonly object _data;
        private readonly LogLevel _level;
        private readonly ManualLogSource _source;

        internal LogEventArgs(object data, LogLevel level, ManualLogSource source) { _data = data; _level = level; _source = source; }

        // "[Info   :Lyngbakr] text": the level left-aligned in 7, then the source's name.
        public override string ToString() => $"[{_level,-7}:{_source.SourceName}] {_data}";
    }

    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    // Stand-in helper: a listener that hands each formatted line to a callback.
    public sealed class CallbackLogListener : ILogListener
    {
        private readonly Action<string> _onLine;
        public CallbackLogListener(Action<string> onLine) { _onLine = onLine; }
        public void LogEvent(object sender, LogEventArgs eventArgs) => _onLine(eventArgs.ToString());
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        /// <summary>
        /// Log is private here, so callers must use the per-level methods. BepInEx exposes
        /// Log(LogLevel, object) publicly.
        /// </summary>
        private void Log(LogLevel level, object data) => Logger.Dispatch(this, new LogEventArgs(data, level, this), true);

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    // Every log line goes to Console.Out and to each listener. Engine log lines (Debug.Log and
    // exceptions the engine caught) reach the listeners too, from the source "Unity Log".
    public static class Logger
    {
        private static readonly object s_lock = new object();
        private static readonly ManualLogSource s_unity = new ManualLogSource("Unity Log");

        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();

        static Logger()
        {
            Application.logMessageReceived += (condition, stackTrace, type) =>
            {
                LogLevel level = type == LogType.Log ? LogLevel.Info : type == LogType.Warning ? LogLevel.Warning : LogLevel.Error;
                string text = type == LogType.Exception && stackTrace.Length > 0 ? stackTrace : condition;
                Dispatch(s_unity, new LogEventArgs(text, level, s_unity), false);
            };
        }

        /// <summary>
        /// The new source is not registered anywhere, since this stub has no Sources collection.
        /// BepInEx adds each created source to Logger.Sources.
        /// </summary>
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Dispatch(object sender, LogEventArgs e, bool toConsole)
        {
            ILogListener[] listeners;
            lock (s_lock)
            {
                // Console output is written directly here, under the lock. BepInEx sends console
                // output through a listener instead.
                if (toConsole) Console.Out.WriteLine(e.ToString());
                listeners = Listeners.ToArray();
            }
            foreach (ILogListener l in listeners)
            {
                try { l.LogEvent(sender, e); }
                catch (Exception ex) { Console.Out.WriteLine("[Error  :BepInEx] log listener threw: " + ex.Message); }
            }
        }
    }
}
