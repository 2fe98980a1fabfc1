using System;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace DefinitelyNotCheats
{
    // What BepInEx creates: everything else is started from here, once.
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        internal const string Guid = "DefinitelyNotCheats";
        internal const string Name = "DefinitelyNotCheats";
        /// <summary>1.4.4 is the first build with the access lock (Access's "older than 1.4.4").</summary>
        internal const string Version = "1.4.4";

        internal static ManualLogSource Log;
        /// <summary>The folder the DLL is in; settings.json lives there.</summary>
        internal static string Folder;

        // Harmony patches are process-wide: applying them twice would run every patch twice.
        static bool _patched;

        void Awake()
        {
            Log = Logger;
            Folder = Path.GetDirectoryName(Info.Location);
            Settings.Load();
            Access.Init(this);

            PlayerActions.Register();
            WorldActions.Register();
            WorldFx.Register();
            ScareFx.Register();
            Combos.Register();
            Spawns.Register();
            GrabEscape.Register();
            MimicMenu.Register();
            ModMenus.Register();

            if (!_patched)
            {
                try
                {
                    new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
                    _patched = true;
                }
                catch (Exception e) { Log.LogError("DNC: Harmony patches failed: " + e); }
            }

            // The driver and the menu live on their own object, which outlives scene loads.
            var go = new GameObject("DefinitelyNotCheats");
            DontDestroyOnLoad(go);
            go.AddComponent<Runner>();
            go.AddComponent<MenuView>();

            Log.LogInfo(Name + " " + Version + " loaded: " + DNC.Count + " actions, " + FxRunner.Kinds.Count
                + " fx kinds. Menu: Ctrl+Shift+\\ (or Ctrl+Shift+End).");
        }
    }
}
