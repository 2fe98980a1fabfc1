/*
 * Registers a host-only "combo" action that plays a scripted series of other actions against the
 * selected player. Steps turns a combo id into a list of timed steps, each a seconds offset, an
 * action name and key/value arguments, and drops any sound step whose clip the sound catalog
 * lacks. The handler wraps that list in an Effect whose Tick fires every step that has come due
 * through DNC.InvokeQuiet, adding the target's client id as "t", and marks the effect done after
 * the last one. List and Describe supply the ids, labels and menu text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DefinitelyNotCheats.Core;

namespace DefinitelyNotCheats
{
    // Combos: timed action sequences on a target: "something's in here" (lights, follow, slam), "not alone"
    // (breathing, giggle next room, flashlight flicker), "power cut" (fake alarm, 30 s dark), "the walkie" (static
    // + knock + strange terminal line), "hunted" (roar, then a Bracken). Each step is an ordinary action
    // invoked on the target when its time comes.
    internal static class Combos
    {
        /// <summary>
        /// Ids here must match the cases in Steps and Describe; Register takes a combo's label from
        /// this table.
        /// </summary>
        internal static readonly (string Id, string Label)[] List = {
            ("inhere",  "Something's in here"),
            ("notalone","Not alone"),
            ("powercut","Power cut"),
            ("walkie",  "The walkie"),
            ("hunted",  "Hunted (can kill)"),
        };

        /// <summary>
        /// Unknown ids describe as an empty string.
        /// </summary>
        internal static string Describe(string id) => id switch
        {
            "inhere"   => "lights flicker, footsteps follow, a door slams",
            "notalone" => "breathing behind, a giggle next room, flashlight flickers",
            "powercut" => "fake apparatus alarm, dark for 30 s",
            "walkie"   => "walkie static, a knock next room, a terminal line",
            "hunted"   => "Thumper roar next room, then a Bracken behind them",
            _ => ""
        };

        // a named sound of an enemy type, if the catalog has it
        private static string Clip(string aiClass, string label)
            => SoundCatalog.NamedFor(aiClass).FirstOrDefault(s => s.Label == label)?.Clip?.name;

        /// <summary>
        /// Gives the clip name of the first world sound whose label matches exactly, or null when
        /// there is no such entry or it has no clip, in which case the caller skips that step.
        /// </summary>
        private static string WorldClip(string label)
            => SoundCatalog.World().FirstOrDefault(s => s.Label == label)?.Clip?.name;

        /// <summary>
        /// One scheduled action of a combo.
        /// </summary>
        private sealed class Step
        {
            /// <summary>
            /// Seconds after the combo starts; steps must be added in rising order, because Tick
            /// stops at the first one not yet due.
            /// </summary>
            public float At;
            public string Action;
            public Dictionary<string, string> Args;
            public Step(float at, string action, params string[] kv)
            {
                At = at; Action = action; Args = new Dictionary<string, string>();
                // Reads kv as key, value pairs: ("c", clip, "where", "behind", "max", "0") gives
                // three arguments, an odd trailing key is dropped and a repeated key keeps its
                // last value.
                for (int i = 0; i + 1 < kv.Length; i += 2) Args[kv[i]] = kv[i + 1];
            }
        }

        /// <summary>
        /// An unknown id yields an empty list, which Register reports as nothing to run.
        /// </summary>
        private static List<Step> Steps(string id)
        {
            // Read from Game.Target for every id, but only the walkie combo uses it.
            bool held = ScareFx.HeldWalkie(Game.Target) != null; // static comes out of their walkie if they hold one
            var steps = new List<Step>();
            switch (id)
            {
                case "inhere":
                    steps.Add(new Step(0f, "flickernear"));
                    steps.Add(new Step(2f, "follow"));
                    steps.Add(new Step(9f, "slam"));
                    break;
                case "notalone":
                {
                    string breath = Clip("DressGirlAI", "Breathing");
                    string giggle = Clip("DressGirlAI", "Giggle");
                    // A missing clip drops only its own step; the others keep their times.
                    if (breath != null) steps.Add(new Step(0f,  "sound", "c", breath, "where", "behind", "max", "0"));
                    if (giggle != null) steps.Add(new Step(5f,  "sound", "c", giggle, "where", "nextroom", "max", "0"));
                    steps.Add(new Step(9f, "flashlight", "mode", "flicker"));
                    break;
                }
                case "powercut":
                    steps.Add(new Step(0f,    "apparatus"));
                    // This is the last step, so the effect ends at 33 s.
                    steps.Add(new Step(32.5f, "breaker", "on", "1"));
                    break;
                case "walkie":
                {
                    string stat = WorldClip("Walkie static burst");
                    string knock = WorldClip("Door knock");
                    if (stat != null) steps.Add(new Step(0f, "sound", "c", stat, "where", held ? "walkie" : "behind", "max", "0"));
                    if (knock != null) steps.Add(new Step(3f, "sound", "c", knock, "where", "nextroom", "max", "0"));
                    steps.Add(new Step(6f, "termline"));
                    break;
                }
                case "hunted":
                {
                    // Can kill: a roar in the next room, then a Bracken steps in behind them.
                    string roar = Clip("CrawlerAI", "Roar"); // Thumper roar clip
                    var brk = EnemyCatalog.Vanilla("FlowermanAI");
                    if (roar != null) steps.Add(new Step(0f, "sound", "c", roar, "where", "nextroom", "max", "0"));
                    // Spawns one vanilla FlowermanAI entry by its Key 6 s after the roar; without
                    // a catalog entry only the roar plays.
                    if (brk != null) steps.Add(new Step(6f, "spawn", "enemy", brk.Key, "where", "behind", "count", "1", "extra", "normal"));
                    break;
                }
            }
            return steps;
        }

        internal static void Register()
        {
            DNC.Register("combo", Scope.Local, c =>
            {
                string id = c.Args.Get("id");
                // When no id matches, Array.Find returns the default tuple, whose null Label falls
                // back to the raw id.
                string label = Array.Find(List, x => x.Id == id).Label ?? id;
                if (id == "hunted" && !c.Target.isInsideFactory) return "They're outside."; // the Bracken is spawned behind them inside
                var steps = Steps(id);
                // Only reached for an unknown id, or for "hunted" when neither the roar nor the
                // Bracken is found.
                if (steps.Count == 0) return label + ": nothing to run (sounds not found).";
                // Captured once, so every later step hits the same player even if the menu's
                // target changes.
                string target = c.Target.playerClientId.ToString();
                float start = Time.time;
                int next = 0;
                var effect = new Effect
                {
                    Label = "Combo: " + label, Kind = "combo", Target = c.Target.playerUsername,
                    EndTime = start + steps[steps.Count - 1].At + 0.5f, UndoOnExpire = false,
                };
                // The while loop fires every step whose offset has passed, so a late tick catches
                // up: for "inhere", a first tick 10 s in runs follow and slam together. Each call
                // gets a copy of the arguments, leaving the Step's dictionary unchanged.
                effect.Tick = now =>
                {
                    while (next < steps.Count && now - start >= steps[next].At)
                    {
                        var s = steps[next++];
                        var args = new Dictionary<string, string>(s.Args) { ["t"] = target };
                        DNC.InvokeQuiet(s.Action, args);
                    }
                    if (next >= steps.Count) effect.Done = true;
                };
                c.AddEffect(DNC.LocalFx, effect);
                return label + " started on " + c.Target.playerUsername + ".";
            }, hostOnly: true);
        }
    }
}
