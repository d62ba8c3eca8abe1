// Stand-in for BepInEx: the plug-in attribute and base class, a console log source and in-memory
// settings; plus HarmonyX's PatchAll(Type), handed on to Lib.Harmony. Not BepInEx itself.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// This stub keeps only Name; the real BepInPlugin also keeps the GUID and Version it is
        /// given, which are dropped here.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.Name = Name; }

        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; } = new ConfigFile();
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Debug }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), object> entries = new Dictionary<(string, string), object>();

        /// <summary>The same section and key give the same entry, holding its default until set.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Entries live only in this dictionary and the description is ignored, whereas the
            // real ConfigFile also writes them to its config file.
            if (!entries.TryGetValue((section, key), out var entry))
                entries[(section, key)] = entry = new ConfigEntry<T> { Value = defaultValue };
            return (ConfigEntry<T>)entry;
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
