// Stand-in for the BepInEx mod loader: plug-in attribute and base class, the loader's paths, the
// .cfg configuration file a user edits, log sources and the disk log. Only what the plug-in calls.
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
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    /// <summary>The loader's folders, set by the host from the game folder.</summary>
    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath => Path.Combine(GameRootPath ?? throw new InvalidOperationException("BepInEx paths are not initialised."), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string BepInExAssemblyDirectory => Path.Combine(BepInExRootPath, "core");

        public static void SetGameRootPath(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(BepInExAssemblyDirectory);
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), info);
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Three plain levels here, unlike BepInEx, whose LogLevel is a flags enum that also has None,
    /// Fatal, Message, Debug and All.
    /// </summary>
    public enum LogLevel { Error, Warning, Info }

    public interface ILogListener
    {
        /// <summary>
        /// Takes a source name, level and data here, unlike BepInEx, whose listeners receive a
        /// sender and a LogEventArgs.
        /// </summary>
        void LogEvent(string sourceName, LogLevel level, object data);
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
    }

    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);

        void Log(LogLevel level, object data)
        {
            lock (Logger.Listeners) foreach (var listener in Logger.Listeners) listener.LogEvent(SourceName, level, data);
        }
    }

    /// <summary>Writes every log line to BepInEx/LogOutput.log, a new file each start.</summary>
    public sealed class DiskLogListener : ILogListener, IDisposable
    {
        public TextWriter LogWriter { get; private set; }

        public DiskLogListener(string localPath = "LogOutput.log")
        {
            var stream = new FileStream(Path.Combine(Paths.BepInExRootPath, localPath), FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            LogWriter = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
        }

        public void LogEvent(string sourceName, LogLevel level, object data) =>
            LogWriter?.WriteLine("[" + level.ToString().PadRight(7) + ":" + sourceName.PadLeft(10) + "] " + data);

        public void Dispose()
        {
            LogWriter?.Dispose();
            LogWriter = null;
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T _min, _max;
        /// <summary>
        /// This stub does not check that the minimum is below the maximum, unlike BepInEx, which
        /// throws an ArgumentException.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { _min = minValue; _max = maxValue; }
        internal override object Clamp(object value) => _min.CompareTo(value) > 0 ? _min : _max.CompareTo(value) < 0 ? _max : value;
        internal override string Describe() => "# Acceptable value range: From " + _min + " to " + _max;
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal object BoxedDefault;
        internal abstract object BoxedValue { get; set; }
        internal abstract Type SettingType { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;
        public T Value
        {
            get => _value;
            // Setting Value only clamps here; BepInEx also raises SettingChanged and, by default,
            // saves the file.
            set => _value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }
        internal override object BoxedValue { get => Value; set => Value = (T)value; }
        internal override Type SettingType => typeof(T);
    }

    /// <summary>A key combination written like "F8 + LeftControl"; down when all its keys are pressed this frame.</summary>
    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public KeyCode[] Modifiers { get; }
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers ?? Array.Empty<KeyCode>(); }

        /// <summary>
        /// Every modifier must go down in the same frame as the main key here, unlike BepInEx,
        /// which only needs the modifiers held and rejects other modifiers being held.
        /// </summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && (Modifiers ?? Array.Empty<KeyCode>()).All(Input.GetKeyDown);

        public override string ToString() => MainKey == KeyCode.None ? string.Empty : string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? Array.Empty<KeyCode>()));

        public static KeyboardShortcut Deserialize(string text)
        {
            try
            {
                var keys = text.Split('+').Select(k => k.Trim()).Where(k => k.Length > 0).Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
                return keys.Length == 0 ? default : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (ArgumentException) { return default; }
        }
    }

    /// <summary>
    /// The .cfg file: read once when created, then written again with every bound entry (its
    /// description, type and default) each time a setting is bound. Entries not yet bound are kept.
    /// </summary>
    public sealed class ConfigFile
    {
        readonly string _path;
        readonly BepInPlugin _owner;
        readonly Dictionary<string, string> _unbound = new Dictionary<string, string>(StringComparer.Ordinal);
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, BepInPlugin owner)
        {
            _path = configPath;
            _owner = owner;
            if (!File.Exists(configPath)) return;
            var section = string.Empty;
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal)) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                var separator = line.IndexOf('=');
                if (separator > 0) _unbound[section + "\n" + line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binding the same section and key twice adds a second entry here, unlike BepInEx, which
        /// returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = configDescription ?? new ConfigDescription(string.Empty), BoxedDefault = defaultValue };
            entry.Value = defaultValue;
            if (_unbound.Remove(section + "\n" + key, out var text))
            {
                try { entry.Value = (T)Parse(text, typeof(T)); } catch (Exception error) when (error is FormatException or ArgumentException or OverflowException) { }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        static object Parse(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        static string Write(object value) => value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        void Save()
        {
            var text = new StringBuilder();
            text.AppendLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
            text.AppendLine("## Plugin GUID: " + _owner.GUID);
            var sections = _entries.Select(e => e.Section).Concat(_unbound.Keys.Select(k => k.Split('\n')[0])).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (var section in sections)
            {
                text.AppendLine().AppendLine("[" + section + "]");
                foreach (var entry in _entries.Where(e => e.Section == section).OrderBy(e => e.Key, StringComparer.Ordinal))
                {
                    text.AppendLine();
                    foreach (var line in entry.Description.Description.Split('\n')) text.AppendLine("## " + line.TrimEnd('\r'));
                    text.AppendLine("# Setting type: " + entry.SettingType.Name);
                    text.AppendLine("# Default value: " + Write(entry.BoxedDefault));
                    if (entry.Description.AcceptableValues != null) text.AppendLine(entry.Description.AcceptableValues.Describe());
                    if (entry.SettingType.IsEnum) text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)));
                    text.AppendLine(entry.Key + " = " + Write(entry.BoxedValue));
                }
                foreach (var orphan in _unbound.Where(o => o.Key.Split('\n')[0] == section)) text.AppendLine().AppendLine(orphan.Key.Split('\n')[1] + " = " + orphan.Value);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text.ToString(), new UTF8Encoding(false));
        }
    }
}
