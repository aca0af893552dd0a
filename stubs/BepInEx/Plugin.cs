// Stand-in for the BepInEx plug-in loader: the plug-in attribute, the plug-in base class, the log source and the
// chainloader that adds each plug-in to a new GameObject at start and destroys it at exit.
using System;
using System.Collections.Generic;
using System.IO;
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public static class Chainloader
    {
        private static readonly ManualLogSource log = new ManualLogSource("BepInEx");
        private static readonly List<BaseUnityPlugin> plugins = new List<BaseUnityPlugin>();

        /// <summary>Adds every [BepInPlugin] type of the given assemblies to a GameObject of its own.</summary>
        public static void Load(IEnumerable<Assembly> assemblies)
        {
            // Plug-ins are added in the order reflection lists their types, each on a GameObject
            // of its own, where BepInEx sorts them by declared dependencies and adds all of them
            // to one manager object.
            foreach (Type type in assemblies.SelectMany(a => a.GetTypes())
                         .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
            {
                BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                log.LogInfo($"Loading [{info.Name} {info.Version}]");
                plugins.Add((BaseUnityPlugin)new GameObject(info.GUID).AddComponent(type));
            }
            log.LogMessage($"Chainloader startup complete; {PatchedMethods()} methods patched");
        }

        private static int PatchedMethods() => HarmonyLib.Harmony.GetAllPatchedMethods().Count(m => HarmonyLib.Harmony.GetPatchInfo(m) is HarmonyLib.Patches p
            && p.Prefixes.Count + p.Postfixes.Count + p.Transpilers.Count + p.Finalizers.Count > 0);

        /// <summary>Destroys the plug-ins' objects, as the game does at exit.</summary>
        public static void Unload()
        {
            foreach (BaseUnityPlugin plugin in plugins) UnityEngine.Object.DestroyImmediate(plugin.gameObject);
            plugins.Clear();
            log.LogMessage($"Plug-ins unloaded; {PatchedMethods()} methods patched");
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogError(object data) => Log("Error", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogMessage(object data) => Log("Message", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogDebug(object data) => Log("Debug", data);

        /// <summary>
        /// Writes straight to the console, where BepInEx hands each entry to its registered log
        /// listeners.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
    }
}
