// Stand-in for BepInEx 5: BaseUnityPlugin, the plug-in attributes, the loader's plug-in table,
// loggers, and ConfigFile as a real .cfg file (read on start, written by Save, saved on every
// change while SaveOnConfigSet is on). Written for this project's host from the mod's calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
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
    public sealed class BepInDependency : Attribute { public string DependencyGUID { get; } public BepInDependency(string guid) { DependencyGUID = guid; } }

    public class PluginInfo { public BepInPlugin Metadata { get; set; } public string Location { get; set; } }

    public static class Paths { public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"); }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException("Missing BepInPlugin attribute");
            Info = Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info) ? info : new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>The loader's table of plug-ins, filled by the host before it adds a plug-in.</summary>
    public static class Chainloader { public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>(); }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        public void LogInfo(object data) => Engine.Log("[Info   :" + SourceName + "] " + data);
        public void LogWarning(object data) => Engine.Log("[Warning:" + SourceName + "] " + data);
        public void LogError(object data) => Engine.Log("[Error  :" + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        readonly KeyCode[] keys;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { keys = new[] { mainKey }.Concat(modifiers ?? new KeyCode[0]).ToArray(); }
        public KeyCode MainKey => keys == null || keys.Length == 0 ? KeyCode.None : keys[0];
        public IEnumerable<KeyCode> Modifiers => keys == null ? Enumerable.Empty<KeyCode>() : keys.Skip(1);
        public bool Equals(KeyboardShortcut other) => (keys ?? new KeyCode[0]).SequenceEqual(other.keys ?? new KeyCode[0]);
        public override bool Equals(object o) => o is KeyboardShortcut k && Equals(k);
        public override int GetHashCode() => (int)MainKey;
        public override string ToString() => MainKey == KeyCode.None ? "" : string.Join(" + ", keys);
        public static KeyboardShortcut Deserialize(string text)
        {
            // An unknown key name throws here. BepInEx's own Deserialize catches that, logs an
            // error and returns an empty shortcut. Bind below catches the throw and keeps the
            // default.
            var parts = text.Split('+').Select(p => p.Trim()).Where(p => p.Length > 0).Select(p => (KeyCode)Enum.Parse(typeof(KeyCode), p)).ToArray();
            return parts.Length == 0 ? new KeyboardShortcut() : new KeyboardShortcut(parts[0], parts.Skip(1).ToArray());
        }
    }

    public abstract class AcceptableValueBase { internal abstract object Clamp(object value); }
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } public T MaxValue { get; }
        public AcceptableValueRange(T min, T max) { MinValue = min; MaxValue = max; }
        internal override object Clamp(object v) => MinValue.CompareTo(v) > 0 ? MinValue : MaxValue.CompareTo(v) < 0 ? MaxValue : v;
    }
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] values) { AcceptableValues = values; }
        internal override object Clamp(object v) => AcceptableValues.Any(a => a.Equals((T)v)) ? v : AcceptableValues[0];
    }

    public class ConfigDescription
    {
        public string Description { get; } public AcceptableValueBase AcceptableValues { get; }
        /// <summary>
        /// The tags are dropped, whereas BepInEx keeps them in ConfigDescription.Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; } public string Key { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        internal abstract string Serialized { get; }
        internal abstract string DefaultSerialized { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file; T value;
        public T DefaultValue { get; }
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description, T initial)
        {
            this.file = file; Section = section; Key = key; DefaultValue = defaultValue; Description = description; value = Clamp(initial);
        }
        T Clamp(T v) => Description?.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);
        public T Value
        {
            get => value;
            // A changed value is only saved here. In BepInEx, setting Value also raises the
            // entry's SettingChanged event and the file's SettingChanged event, and this class has
            // neither.
            set { T v = Clamp(value); if (Equals(this.value, v)) return; this.value = v; file.Changed(); }
        }
        internal override string Serialized => ConfigFile.Write(value);
        internal override string DefaultSerialized => ConfigFile.Write(DefaultValue);
    }

    public class ConfigFile
    {
        readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        readonly Dictionary<(string, string), string> orphans = new Dictionary<(string, string), string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            if (File.Exists(path)) Reload();
            if (saveOnInit) Save();
        }

        /// <summary>
        /// Only records the file's values for keys bound later. BepInEx's Reload also sets the
        /// values of entries already bound and raises ConfigReloaded.
        /// </summary>
        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    orphans[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            if (entries.TryGetValue((section, key), out var existing)) return (ConfigEntry<T>)existing;
            T initial = defaultValue;
            if (orphans.TryGetValue((section, key), out string text))
            {
                try { initial = (T)Read(text, typeof(T)); orphans.Remove((section, key)); }
                catch (Exception) { Debug.LogWarning("Config value " + section + "." + key + " unreadable: " + text); }
            }
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description, initial);
            entries[(section, key)] = entry;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void Changed() { if (SaveOnConfigSet) Save(); }

        public void Save()
        {
            var text = new StringBuilder("## Settings file (BepInEx stand-in)\n");
            var all = entries.Values.Select(e => (e.Section, e.Key, Value: e.Serialized, Entry: e))
                .Concat(orphans.Select(o => (Section: o.Key.Item1, Key: o.Key.Item2, Value: o.Value, Entry: (ConfigEntryBase)null)));
            foreach (var group in all.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append("\n[").Append(group.Key).Append("]\n");
                foreach (var e in group.OrderBy(e => e.Key, StringComparer.Ordinal))
                {
                    if (e.Entry != null) text.Append("\n## ").Append(e.Entry.Description?.Description?.Replace("\n", " ")).Append("\n# Default value: ").Append(e.Entry.DefaultSerialized).Append('\n');
                    text.Append(e.Key).Append(" = ").Append(e.Value).Append('\n');
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal static string Write(object value) => value switch
        {
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            Vector3 v => string.Join(", ", new[] { v.x, v.y, v.z }.Select(c => c.ToString("R", CultureInfo.InvariantCulture))),
            bool b => b ? "true" : "false",
            _ => Convert.ToString(value, CultureInfo.InvariantCulture),
        };

        internal static object Read(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(float)) return float.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type == typeof(Vector3))
            {
                var c = text.Split(',').Select(p => float.Parse(p.Trim(), CultureInfo.InvariantCulture)).ToArray();
                return new Vector3(c[0], c[1], c[2]);
            }
            throw new NotSupportedException(type.Name);
        }
    }
}
