// Stand-in for the BepInEx mod loader, which can't be had here: the attributes that the loader
// reads, the plug-in's base class and its settings. Settings live in memory; no file is written.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string Name { get; }

        public BepInPlugin(string guid, string name, string version) => Name = name;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string dependencyGUID)
        {
        }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        public Configuration.ConfigFile Config { get; } = new Configuration.ConfigFile();
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), object> entries = new Dictionary<(string, string), object>();

        public bool SaveOnConfigSet { get; set; }

        // One entry per section and key; a new one holds the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!entries.TryGetValue((section, key), out object entry))
            {
                entries[(section, key)] = entry = new ConfigEntry<T> { Value = defaultValue };
            }
            return (ConfigEntry<T>)entry;
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, object acceptableValues = null, params object[] tags)
        {
        }
    }

    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }

        public KeyboardShortcut(KeyCode mainKey) => MainKey = mainKey;

        // True in the frame where the key goes down.
        public bool IsDown() => Input.GetKeyDown(MainKey);
    }
}

namespace HarmonyLib
{
    // The loader brings a Harmony that can unpatch itself; Lib.Harmony 2.4.3 has no UnpatchSelf, so
    // it is added here and hands on to the package's UnpatchAll for this instance's id.
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
