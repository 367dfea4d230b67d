// Stand-in for BepInEx, the game's mod loader, which can't be had here: the plug-in base (its config file
// and console logger), the plug-in attributes, the config file (`[Section]`, `Key = Value`, `#` comments)
// and the chain loader that creates a plug-in's GameObject from its [BepInPlugin].
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>Folders BepInEx uses; the host sets ConfigPath before loading plug-ins.</summary>
    public static partial class Paths { public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config"); }

    [AttributeUsage(AttributeTargets.Class)]
    public partial class BepInPlugin : Attribute
    {
        public string GUID { get; } public string Name { get; } public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute { public BepInDependency(string DependencyGUID) { } }

    /// <summary>A plug-in: made by the engine's AddComponent, so its config and logger exist before Awake.</summary>
    public abstract partial class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException(GetType() + " has no [BepInPlugin]");
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
            Logger = new ManualLogSource(meta.Name);
        }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}
namespace BepInEx.Logging
{
    public partial class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");
    }
}
namespace BepInEx.Configuration
{
    /// <summary>A plug-in's .cfg file: read at creation (unknown keys are kept), written on each Bind.</summary>
    public partial class ConfigFile
    {
        readonly Dictionary<(string, string), ConfigEntryBase> entries = new();
        readonly Dictionary<(string, string), string> read = new();
        readonly BepInPlugin owner;
        public string ConfigFilePath { get; }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath; owner = ownerMetadata;
            if (File.Exists(configPath)) { string section = ""; foreach (var raw in File.ReadAllLines(configPath)) { var l = raw.Trim(); int eq = l.IndexOf('=');
                if (l.StartsWith("[") && l.EndsWith("]")) section = l.Substring(1, l.Length - 2).Trim();
                else if (l.Length > 0 && l[0] != '#' && eq > 0) read[(section, l.Substring(0, eq).Trim())] = l.Substring(eq + 1).Trim(); } }
            if (saveOnInit) Save();
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            if (entries.TryGetValue((section, key), out var old)) return (ConfigEntry<T>)old;
            var e = new ConfigEntry<T>(defaultValue, description); entries[(section, key)] = e;
            if (read.TryGetValue((section, key), out var text)) e.SetText(text);
            Save(); return e;
        }
        public void Save()
        {
            var w = new List<string>();
            if (owner != null) w.AddRange(new[] { $"## Settings file was created by plugin {owner.Name} v{owner.Version}", $"## Plugin GUID: {owner.GUID}", "" });
            var all = read.Where(r => !entries.ContainsKey(r.Key)).Select(r => (r.Key, (ConfigEntryBase)null, r.Value)).Concat(entries.Select(e => (e.Key, e.Value, e.Value.Text)));
            foreach (var s in all.GroupBy(a => a.Key.Item1).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                w.Add($"[{s.Key}]"); w.Add("");
                foreach (var (k, e, text) in s.OrderBy(a => a.Key.Item2, StringComparer.Ordinal))
                {
                    if (e?.Description != null) w.Add("## " + e.Description.Replace("\n", "\n## "));
                    if (e != null) { w.Add("# Setting type: " + e.SettingType.Name); w.Add("# Default value: " + ConfigEntryBase.Write(e.DefaultValue)); }
                    w.Add($"{k.Item2} = {text}"); w.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllLines(ConfigFilePath, w);
        }
    }

    public abstract partial class ConfigEntryBase
    {
        public string Description { get; internal set; }
        public abstract Type SettingType { get; }
        public abstract object DefaultValue { get; }
        internal abstract string Text { get; }
        internal static string Write(object v) => Convert.ToString(v, CultureInfo.InvariantCulture);
    }

    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        T value; readonly T defaultValue;
        internal ConfigEntry(T defaultValue, string description) { Description = description; value = this.defaultValue = defaultValue; }
        public override Type SettingType => typeof(T);
        public override object DefaultValue => defaultValue;
        internal override string Text => Write(value);
        public T Value => value;
        /// <summary>A value read from the file; one that does not parse as T leaves the default.</summary>
        internal void SetText(string text) { try { value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text); } catch (Exception) { } }
    }
}
namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        /// <summary>Loads a plug-in: a GameObject named after it (kept across scenes) gets the plug-in component,
        /// whose Awake runs there; its config is `Paths.ConfigPath/GUID.cfg`.</summary>
        public static BaseUnityPlugin Load(Type pluginType)
        {
            var meta = pluginType.GetCustomAttribute<BepInPlugin>() ?? throw new ArgumentException(pluginType + " has no [BepInPlugin]");
            var go = new UnityEngine.GameObject(meta.Name); UnityEngine.Object.DontDestroyOnLoad(go);
            return (BaseUnityPlugin)go.AddComponent(pluginType);
        }
    }
}
