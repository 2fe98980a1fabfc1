// Stand-in for BepInEx's BaseUnityPlugin: the MonoBehaviour a plug-in derives from. As in
// BepInEx, the constructor (before the plug-in's Awake) sets up Info, Logger and Config.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (metadata == null) throw new InvalidOperationException("Plugin type " + GetType().FullName + " has no [BepInPlugin] attribute.");
            if (Paths.ConfigPath == null) throw new InvalidOperationException("BepInEx paths aren't set: start the Chainloader first.");
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info))
                info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }
}
