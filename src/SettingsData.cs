/*
 * Keeps client menu preferences in a settings.json next to the plugin (the current directory if
 * the folder is unknown). Load reads it with JsonUtility and falls back to defaults, and Save
 * writes it indented. Both clamp every field first and pass the history length on to the AGAIN
 * history.
 */
using System;
using UnityEngine;

namespace DefinitelyNotCheats;

/// <summary>
/// Client preferences (menu position, again length, spectate panel): settings.json next to
/// the plugin DLL, JsonUtility, defaults when missing or unreadable.
/// </summary>
[Serializable]
public class SettingsData
{
    public int menuPosition;   // 0 top-centre, 1 top-left
    public int spectateSize;   // 0 small, 1 medium, 2 large
    public int spectateCorner = 1; // 0 top-left, 1 top-right, 2 bottom-left, 3 bottom-right
    public int againLength = 5; // history depth (AGAIN button memory)
}

internal static class Settings
{
    internal static SettingsData Data = new SettingsData();

    internal static readonly string[] SizeNames = { "small", "medium", "large" };
    internal static readonly string[] CornerNames = { "top-left", "top-right", "bottom-left", "bottom-right" };
    internal static readonly string[] PositionNames = { "top-centre", "top-left" };

    private static string PathFile => System.IO.Path.Combine(Plugin.Folder ?? ".", "settings.json");

    internal static void Load()
    {
        try
        {
            // A missing file keeps whatever Data already holds, the defaults at startup.
            if (System.IO.File.Exists(PathFile))
                Data = JsonUtility.FromJson<SettingsData>(System.IO.File.ReadAllText(PathFile)) ?? new SettingsData();
        }
        catch (Exception e) { Plugin.Log.LogWarning("settings.json unreadable, using defaults: " + e.Message); Data = new SettingsData(); }
        // Runs even after a failed read, so History always gets a valid length.
        Clamp();
    }

    internal static void Save()
    {
        Clamp();
        try { System.IO.File.WriteAllText(PathFile, JsonUtility.ToJson(Data, true)); }
        catch (Exception e) { Plugin.Log.LogWarning("Couldn't save settings.json: " + e.Message); }
    }

    private static void Clamp()
    {
        // Out-of-range values are pulled to the nearest end, for example againLength 50 becomes 20
        // and 0 becomes 1.
        Data.againLength = Mathf.Clamp(Data.againLength, 1, 20);
        Data.menuPosition = Mathf.Clamp(Data.menuPosition, 0, 1);
        Data.spectateSize = Mathf.Clamp(Data.spectateSize, 0, 2);
        Data.spectateCorner = Mathf.Clamp(Data.spectateCorner, 0, 3);
        // Trims existing history at once when the new length is shorter.
        DNC.History.Max = Data.againLength;
        DNC.History.Trim();
    }
}
