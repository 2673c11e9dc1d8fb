// Stand-in for the BepInEx plug-in loader (BepInEx, BepInEx.Configuration, BepInEx.Logging):
// the plug-in base class, its attributes, the loader's paths (set by the host), a config file in
// BepInEx's "[Section] / Key = value" text form, and a log source that writes to the console and
// raises LogEvent for listeners.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; } public string Name { get; } public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
        public string ProcessName { get; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx");
        public static string PluginPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins");
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().Name) + ".cfg"), true);
        }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// This stub has no All member, while the BepInEx enum also defines All as every level from
    /// Fatal to Debug combined.
    /// </summary>
    [Flags] public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public object Data { get; } public LogLevel Level { get; } public ILogSource Source { get; }
        public override string ToString() => $"[{Level,-7}:{Source?.SourceName,10}] {Data}";
    }

    public interface ILogSource { string SourceName { get; } }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;
        /// <summary>Every log line of every source also goes here (the loader's console listener).</summary>
        public static event Action<LogEventArgs> AnyLog;
        public static bool WriteToConsole = true;
        public void Log(LogLevel level, object data)
        {
            var e = new LogEventArgs(data, level, this);
            // Here each source prints to the console itself, while in BepInEx a source only raises
            // LogEvent and console output comes from a registered log listener.
            if (WriteToConsole) Console.WriteLine(e);
            LogEvent?.Invoke(this, e);
            AnyLog?.Invoke(e);
        }
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        readonly ConfigFile _file;
        T _value;
        internal ConfigEntry(ConfigFile file, string section, string key, T value, string description)
        { _file = file; Section = section; Key = key; _value = value; Description = description; }
        public string Section { get; } public string Key { get; } public string Description { get; }
        public T Value { get => _value; set { _value = value; _file.Set(Section, Key, ConfigFile.Write(value)); } }
    }

    public class ConfigFile
    {
        readonly Dictionary<(string, string), string> _values = new Dictionary<(string, string), string>();
        readonly List<(string section, string key, string description)> _order = new List<(string, string, string)>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; }

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            SaveOnConfigSet = saveOnInit;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _values[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var value = defaultValue;
            if (_values.TryGetValue((section, key), out var text))
            {
                try { value = (T)Read(text, typeof(T)); }
                catch (Exception) { value = defaultValue; }
            }
            else _values[(section, key)] = Write(defaultValue);
            if (!_order.Any(o => o.section == section && o.key == key)) _order.Add((section, key, description));
            // This stub saves on every Bind whatever SaveOnConfigSet is, while BepInEx saves there
            // only when SaveOnConfigSet is true.
            Save();
            // Each call returns a new entry, so two binds of one key hold separate values, while
            // BepInEx returns the existing entry for a key already bound.
            return new ConfigEntry<T>(this, section, key, value, description);
        }

        static object Read(string text, Type t) =>
            t == typeof(string) ? text : t == typeof(bool) ? bool.Parse(text) : Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        internal static string Write<T>(T v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";

        internal void Set(string section, string key, string text) { _values[(section, key)] = text; if (SaveOnConfigSet) Save(); }

        public void Save()
        {
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var lines = new List<string>();
            foreach (var g in _values.Keys.GroupBy(k => k.Item1))
            {
                lines.Add("[" + g.Key + "]");
                foreach (var k in g)
                {
                    var d = _order.FirstOrDefault(o => o.section == k.Item1 && o.key == k.Item2).description;
                    if (!string.IsNullOrEmpty(d)) lines.Add("## " + d);
                    lines.Add(k.Item2 + " = " + _values[k]);
                }
                lines.Add("");
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
