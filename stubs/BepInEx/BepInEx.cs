// Stand-in for the BepInEx plug-in loader: the plug-in attribute and base class, configuration
// entries with their acceptable ranges, the log, and the loader that creates plug-ins.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string Name { get; }
        /// <summary>
        /// Only the name is kept here, while BepInEx also keeps the GUID and version the attribute
        /// is given.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) { Name = name; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            // The configuration lives only in memory here, while BepInEx backs a plug-in's
            // configuration with a file named after its GUID.
            Config = new ConfigFile();
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Creates each plug-in of the assembly on the loader's own object, so that its Awake runs;
        /// destroying that object unloads them.
        /// </summary>
        public static List<BaseUnityPlugin> Load(Assembly assembly)
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            return assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                .Select(t => (BaseUnityPlugin)manager.AddComponent(t)).ToList();
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new();
        /// <summary>
        /// A section and key that were never bound give null here, unlike BepInEx, which throws.
        /// </summary>
        public ConfigEntryBase this[string section, string key] => entries.TryGetValue((section, key), out var e) ? e : null;
        public IEnumerable<ConfigEntryBase> Entries => entries.Values;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (entries.TryGetValue((section, key), out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(key, defaultValue, configDescription);
            entries[(section, key)] = entry;
            return entry;
        }
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public abstract class ConfigEntryBase
    {
        public string Key { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        public abstract object BoxedValue { get; set; }

        /// <summary>Sets the value from its text, as the configuration file holds it; text that can't be read is left with a warning.</summary>
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = Convert.ChangeType(value, BoxedValue.GetType(), CultureInfo.InvariantCulture); }
            catch (FormatException) { new ManualLogSource("BepInEx").LogWarning($"Setting {Key} keeps {BoxedValue}: \"{value}\" could not be read."); }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(string key, T defaultValue, ConfigDescription description)
        {
            Key = key; Description = description; Value = defaultValue;
        }

        public T Value
        {
            get => value;
            // Setting a value here only clamps it, while BepInEx also raises SettingChanged and
            // may save the file.
            set => this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }
}
