// Stand-in for the mod loader (BepInEx): plug-in attributes, the plug-in base class, paths, config and logging.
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
    /// <summary>Info, Config and Logger come from the plug-in the loader is loading, so they are ready in Awake.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            Info = Bootstrap.Chainloader.current;
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"));
            Logger = new ManualLogSource(Info.Metadata.Name);
        }
    }
    public class PluginInfo
    {
        public string Location { get; internal set; }
        public BepInPlugin Metadata { get; internal set; }
    }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// The Version argument is dropped in this stub, whereas BepInEx's attribute keeps it as a
        /// Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// BepInEx stores this GUID, and its chainloader uses it to order plug-ins and skip one
        /// whose hard dependency is missing. In this stub the argument is ignored and nothing is
        /// checked.
        /// </summary>
        public BepInDependency(string DependencyGUID) { }
    }
    public static class Paths
    {
        public static string ConfigPath { get; internal set; }
    }
}
namespace BepInEx.Bootstrap
{
    internal static class Chainloader
    {
        internal static PluginInfo current;
        /// <summary>Loads a plug-in dll as the loader does: its folder is the loader's root, its [BepInPlugin] class is added
        /// to the manager object.</summary>
        internal static BaseUnityPlugin Load(string dllPath)
        {
            dllPath = Path.GetFullPath(dllPath);
            Paths.ConfigPath = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(dllPath), "BepInEx", "config")).FullName;
            string name = AssemblyName.GetAssemblyName(dllPath).Name;
            var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(dllPath);
            var type = asm.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            current = new PluginInfo { Location = dllPath, Metadata = type.GetCustomAttribute<BepInPlugin>() };
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            return (BaseUnityPlugin)manager.AddComponent(type);
        }
    }
}
namespace BepInEx.Configuration
{
    /// <summary>A .cfg file: bound entries are read from it at Bind and the whole file is rewritten after every Bind and
    /// every change. Lines of entries not bound this session are kept.</summary>
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string, string), (object entry, Func<string> block)> entries = new Dictionary<(string, string), (object, Func<string>)>();
        internal ConfigFile(string path) { this.path = path; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue((section, key), out var old)) return (ConfigEntry<T>)old.entry;
            var e = new ConfigEntry<T>(this, defaultValue, configDescription);
            entries[(section, key)] = (e, () => e.Block(key));
            if (Read().TryGetValue((section, key), out var text))
                try { e.value = e.Clamp((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); } catch (FormatException) { }
            Save();
            return e;
        }

        Dictionary<(string, string), string> Read()
        {
            var found = new Dictionary<(string, string), string>();
            string section = "";
            if (File.Exists(path))
                foreach (var raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    int eq = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && eq > 0) found[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            return found;
        }

        internal void Save()
        {
            var file = Read();
            var blocks = file.Keys.Concat(entries.Keys).Distinct()
                .Select(k => (section: k.Item1, text: entries.TryGetValue(k, out var e) ? e.block() : k.Item2 + " = " + file[k])).ToList();
            var sb = new StringBuilder();
            foreach (var section in blocks.Select(b => b.section).Distinct())
            {
                sb.Append('[').Append(section).Append("]\n");
                foreach (var b in blocks.Where(b => b.section == section)) sb.Append('\n').Append(b.text).Append('\n');
                sb.Append('\n');
            }
            File.WriteAllText(path, sb.ToString());
        }

        internal static string Text(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T>
    {
        readonly ConfigFile file;
        readonly T defaultValue;
        readonly ConfigDescription description;
        internal T value;
        internal ConfigEntry(ConfigFile file, T defaultValue, ConfigDescription description)
        {
            this.file = file; this.defaultValue = value = defaultValue; this.description = description;
        }
        public T Value
        {
            get => value;
            set { this.value = Clamp(value); file.Save(); }
        }
        internal T Clamp(T v) => description?.acceptableValues is AcceptableValueRange<T> r ? r.Clamp(v) : v;
        internal string Block(string key)
        {
            var sb = new StringBuilder();
            if (!string.IsNullOrEmpty(description?.description)) sb.Append("## ").Append(description.description).Append('\n');
            sb.Append("# Setting type: ").Append(typeof(T).Name).Append('\n');
            sb.Append("# Default value: ").Append(ConfigFile.Text(defaultValue)).Append('\n');
            if (description?.acceptableValues is AcceptableValueRange<T> r)
                sb.Append("# Acceptable value range: From ").Append(ConfigFile.Text(r.min)).Append(" to ").Append(ConfigFile.Text(r.max)).Append('\n');
            return sb.Append(key).Append(" = ").Append(ConfigFile.Text(value)).ToString();
        }
    }

    public class ConfigDescription
    {
        internal readonly string description;
        internal readonly object acceptableValues;
        public ConfigDescription(string description, object acceptableValues = null)
        {
            this.description = description; this.acceptableValues = acceptableValues;
        }
    }

    public class AcceptableValueRange<T>
    {
        internal readonly T min, max;
        /// <summary>
        /// BepInEx throws an ArgumentException when minValue is not lower than maxValue, but this
        /// stub accepts any pair without checking.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }
        internal T Clamp(T v) => Comparer<T>.Default.Compare(v, min) < 0 ? min : Comparer<T>.Default.Compare(v, max) > 0 ? max : v;
    }
}
namespace BepInEx.Logging
{
    /// <summary>Prints each line as <c>[Level  :Source] text</c> through the host's console.</summary>
    public class ManualLogSource
    {
        readonly string source;
        internal ManualLogSource(string sourceName) { source = sourceName; }
        void Log(string level, object data) => Engine.Print("[" + level.PadRight(7) + ":" + source + "] " + data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}
