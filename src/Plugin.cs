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

            // Each registration on its own, so one that fails leaves the rest working.
            Register("player actions", PlayerActions.Register);
            Register("world actions", WorldActions.Register);
            Register("world fx", WorldFx.Register);
            Register("scare fx", ScareFx.Register);
            Register("combos", Combos.Register);
            Register("spawns", Spawns.Register);
            Register("grab escape", GrabEscape.Register);
            Register("Mimic+ menu", MimicMenu.Register);
            Register("mod menus", ModMenus.Register);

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

        static void Register(string what, Action register)
        {
            try { register(); }
            catch (Exception e) { Log.LogWarning("DNC: " + what + " not registered: " + e.Message); }
        }
    }
}
