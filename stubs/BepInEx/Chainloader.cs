// Stand-in for BepInEx's Chainloader: finds the [BepInPlugin] classes in the given assemblies and
// loads each as a component of one persistent manager GameObject (its Awake runs then).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");

        // Stand-in only: BepInEx starts itself from the game; here the launcher or a test hands
        // over the root folder (config/ and plugins/ go under it) and the plug-in assemblies.
        public static void Start(string rootFolder, IEnumerable<Assembly> assemblies)
        {
            Paths.BepInExRootPath = Path.GetFullPath(rootFolder);
            Paths.ConfigPath = Path.Combine(Paths.BepInExRootPath, "config");
            Paths.PluginPath = Path.Combine(Paths.BepInExRootPath, "plugins");
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            PluginInfos.Clear();

            Log.LogMessage("Chainloader started");
            var found = new List<(Type type, PluginInfo info)>();
            foreach (Assembly assembly in assemblies)
                foreach (Type type in assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)))
                {
                    var metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                    if (metadata == null) continue;
                    if (PluginInfos.ContainsKey(metadata.GUID)) { Log.LogWarning("Skipping [" + metadata.Name + "] because a plugin with GUID " + metadata.GUID + " is already loaded"); continue; }
                    var info = new PluginInfo { Metadata = metadata, Location = Path.Combine(Paths.PluginPath, assembly.GetName().Name + ".dll") };
                    PluginInfos[metadata.GUID] = info;
                    found.Add((type, info));
                }
            Log.LogInfo(found.Count + " plugin" + (found.Count == 1 ? "" : "s") + " to load");

            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            // Plug-ins are added in the order the assemblies and their types were listed. BepInEx
            // sorts plug-ins by their [BepInDependency] attributes and skips those missing a hard
            // dependency or marked incompatible. This stub reads none of those attributes, so it
            // neither reorders nor skips anything on those grounds.
            foreach ((Type type, PluginInfo info) in found)
            {
                Log.LogInfo("Loading [" + info + "]");
                try
                {
                    info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(info.Metadata.GUID);
                    Log.LogError("Error loading [" + info + "]: " + (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e));
                }
            }
            Log.LogMessage("Chainloader startup complete");
        }
    }
}
