using System;
using System.Collections.Generic;
using DefinitelyNotCheats.Core;

namespace DefinitelyNotCheats
{
    // Entry point for the menus this mod adds for other mods (Isolation, SignalInterference,
    // LeMatrix): each is self-contained and only adds anything when its mod is present, so a
    // failure here must not reach the menu it was added into.
    internal static class ModMenus
    {
        // Once at startup, with the other actions.
        internal static void Register()
        {
            // Each registration is guarded on its own, so one failure doesn't stop the others from
            // registering.
            try { IsolationMenu.Register(); }
            catch (Exception ex) { Plugin.Log.LogWarning("DNC: Isolation actions not registered: " + ex.Message); }
            try { SignalMenu.Register(); }
            catch (Exception ex) { Plugin.Log.LogWarning("DNC: Signal actions not registered: " + ex.Message); }
            try { LeMatrixMenu.Register(); }
            catch (Exception ex) { Plugin.Log.LogWarning("DNC: LeMatrix actions not registered: " + ex.Message); }
        }

        // When the main menu tree is assembled. Each insert is guarded on its own; the index
        // keeps a leading "Mimic+" row in front of the new groups.
        internal static void AddTo(List<Node> list)
        {
            if (list == null) return;
            var at = 0;
            try
            {
                // The label must match exactly; any problem reading it falls back to the front.
                if (list.Count > 0 && list[0] != null && list[0].Label == "Mimic+") at = 1;
            }
            catch
            {
                at = 0;
            }
            // Each returned index is the next free slot, which keeps the order Isolation, Signal,
            // LeMatrix. An absent group leaves the index unchanged.
            at = Insert(list, at, "Isolation", IsolationMenu.Group);
            at = Insert(list, at, "Signal", SignalMenu.Group);
            Insert(list, at, "LeMatrix", LeMatrixMenu.Group);
        }

        private static int Insert(List<Node> list, int at, string what, Func<Node> group)
        {
            try
            {
                var n = group();
                if (n == null) return at;
                // Math.Min keeps the index within the list if it is shorter than expected.
                list.Insert(Math.Min(at, list.Count), n);
                return at + 1;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("DNC: " + what + " menu failed: " + ex.Message);
                return at;
            }
        }

        // A scare just happening on our own PC, wherever it came from: give Isolation a rest.
        // These are the effect kinds that count as a scare.
        private static readonly HashSet<string> ScareKinds = new HashSet<string>
        {
            "sound", "follow", "flickernear", "blackout", "flashlight", "apparatus",
            "termline", "radarblip", "fog", "lightning",
        };

        internal static void OnLocalFxStarted(string kind)
        {
            try
            {
                // Null or unlisted kinds are ignored. Errors are swallowed so that starting the
                // effect itself is never affected.
                if (kind != null && ScareKinds.Contains(kind)) IsolationMenu.OnLocalScare();
            }
            catch
            {
            }
        }

        // A menu opening: ignore-danger clears itself, so it is never left on by surprise.
        internal static void OnSetMenu(bool open)
        {
            try
            {
                // Only opening clears the flag; closing leaves it as it is.
                if (open) IsolationMenu.IgnoreDanger = false;
            }
            catch
            {
            }
        }
    }
}
