using System;
using System.Linq;
using GameNetcodeStuff;
using Launcher;
using UnityEngine;

namespace DefinitelyNotCheats.Tests;

// Starts the plug-in the way the launcher does (stand-in game, moon, chainloader, host) and drives
// it with the launcher's own commands and keys, as a player would.
public abstract class Harness : IDisposable
{
    protected readonly Session S;

    // `options`: a session of another kind (a client of another PC, a host on a port).
    protected Harness(bool land = true, bool mods = true, Options options = null)
    {
        // The mod keeps static state, as in the game where it lives for the whole process: leave
        // the previous game the way a player does, so the mod's own cleanup runs, before the next.
        LeaveGame();
        MenuTree._nav = null;
        DNC.TargetId = ulong.MaxValue;
        // A new session's folder has no settings.json, and Load keeps what it had then: start from
        // the defaults, as a new game process does.
        Settings.Data = new SettingsData();
        ResetAssetCaches();
        ResetClocks();
        S = Session.Start(options ?? new Options { NoMods = !mods });
        if (land) S.Run("land 0");
    }

    // Leave the game (Stop ends the session, after which the next constructor can't), then stop.
    public void Dispose()
    {
        LeaveGame();
        S.Stop();
    }

    static void LeaveGame()
    {
        if (Session.Current == null || StartOfRound.Instance == null) return;
        GameStandIn.Moon.LeaveGame();
        Session.Current.Step(2);
    }

    // The stand-in clock starts at 0 again with each session, where a game's keeps running: the
    // mod's readings of the last session's clock would lie in the future, so they start afresh.
    static void ResetClocks()
    {
        ScareFx.DrainUntil = 0f;
        foreach (var (type, name) in new[] { (typeof(GrabEscape), "_next"), (typeof(InsideState), "_nextTick") })
            type.GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, 0f);
    }

    // Each session builds a new moon whose assets (enemy types, clips) replace the last one's, where
    // a game keeps its assets for the whole process: the mod's asset caches start empty, as in a new one.
    static void ResetAssetCaches()
    {
        EnemyCatalog.All = new System.Collections.Generic.List<EnemyEntry>();
        EnemyCatalog.Recent.Clear();
        foreach (var f in typeof(SoundCatalog).GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static))
            if (f.GetValue(null) is System.Collections.IDictionary d) d.Clear();
            else if (!f.IsInitOnly && !f.FieldType.IsValueType) f.SetValue(null, null);
    }

    protected string Run(string command) => S.Run(command);
    protected void Key(string chord) => S.Run("key " + chord);
    protected void Wait(float seconds) => S.Wait(seconds);
    protected static string Result => DNC.ResultLine;
    protected static PlayerControllerB Me => Game.Local;

    // The menu rows the screen shows now, without their cursor mark.
    protected static string[] Rows => GUI.Drawn.Where(l => l.StartsWith("Label")).Select(Text).ToArray();
    protected static string Cursor => GUI.Drawn.Where(l => l.StartsWith("Label")).Select(l => l.Substring(l.IndexOf(']') + 2))
        .FirstOrDefault(t => t.StartsWith("> "))?.Substring(2);
    static string Text(string line) { var t = line.Substring(line.IndexOf(']') + 2); return t.Length > 2 ? t.Substring(2) : t; }

    protected void Open() { if (!Runner.MenuOpen) Key("ctrl+shift+backslash"); }

    // Opens the menu and goes back to its root (Backspace never changes a value row).
    protected void Root()
    {
        Open();
        for (var i = 0; i < 8 && MenuTree.Nav.PathText(" › ") != ""; i++) Key("backspace");
    }

    // Opens the menu and walks to each label in turn: Down until the cursor is on it, then Enter.
    protected void Go(params string[] labels)
    {
        Open();
        foreach (var label in labels)
        {
            for (var i = 0; i < 80 && !(Cursor ?? "").StartsWith(label); i++) Key("down");
            if (!(Cursor ?? "").StartsWith(label)) throw new InvalidOperationException("no row '" + label + "' in: " + string.Join(" | ", Rows));
            Key("enter");
        }
    }

    // Picks a player in the Target row (Left/Right cycles) by name.
    protected void Pick(string name)
    {
        Root();
        for (var i = 0; i < 40 && !(Cursor ?? "").StartsWith("Target:"); i++) Key("down");
        for (var i = 0; i < 6 && !(Cursor ?? "").Contains(name); i++) Key("right");
    }
}
