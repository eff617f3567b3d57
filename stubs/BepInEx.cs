// Stand-in for the BepInEx mod loader: the plug-in attributes, the plug-in base class with its logger (to the
// console) and its config file, BepInEx/config/<GUID>.cfg under the host's game folder ([Section], Key = value).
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
    /// <summary>The loader's folders; the host sets the config folder.</summary>
    internal static class Paths { internal static string ConfigPath; }

    /// <summary>
    /// Unlike BepInEx, the config path here depends on Paths.ConfigPath having been set before any
    /// plug-in is constructed.
    /// </summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string section, string key), string> stored = new();
        readonly List<(string section, string key, string value, string description)> entries = new();
        internal ConfigFile(string path)
        {
            this.path = path;
            string section = null;
            foreach (var line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                var text = line.Trim();
                if (text.StartsWith("[") && text.EndsWith("]")) section = text.Substring(1, text.Length - 2);
                else if (!text.StartsWith("#") && text.Split('=') is var pair && pair.Length == 2) stored[(section, pair[0].Trim())] = pair[1].Trim();
            }
        }
        /// <summary>The value the file holds for the key, or the default; the file is written with every bound entry.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var value = defaultValue;
            try { if (stored.TryGetValue((section, key), out var text)) value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (FormatException) { }
            entries.RemoveAll(e => e.section == section && e.key == key);
            entries.Add((section, key, Convert.ToString(value, CultureInfo.InvariantCulture), description));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Only entries bound so far are written, so keys the file held that no Bind has asked
            // for are lost, unlike BepInEx, which keeps such orphaned entries.
            File.WriteAllLines(path, entries.GroupBy(e => e.section).SelectMany(g => new[] { $"[{g.Key}]", "" }
                .Concat(g.SelectMany(e => new[] { "# " + e.description, $"{e.key} = {e.value}", "" }))));
            return new ConfigEntry<T>(value);
        }
    }
    public class ConfigEntry<T>
    {
        internal ConfigEntry(T value) => Value = value;
        /// <summary>
        /// Value has no setter here, unlike BepInEx, whose entries can be set and saved.
        /// </summary>
        public T Value { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string source;
        internal ManualLogSource(string source) => this.source = source;
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{source}] {data}");
    }
}
