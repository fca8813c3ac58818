/*
 * Holds the user's settings as one object that round-trips through JSON to settings.json in the
 * roaming folder. Load and Save are the only disk access: callers load, change properties, then
 * save. Each Load returns a new instance, so separately loaded copies do not see each other's
 * changes. Both methods catch failures and log a warning instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using Diktat.Text;

namespace Diktat;

/// <summary>
/// User settings on disk — a small JSON file in the roaming application data folder.
/// Missing or unreadable files fall back to the defaults below.
/// </summary>
internal sealed class Settings
{
    /// <summary>
    /// Computed once when the type is first used, so it stays fixed for the life of the process.
    /// </summary>
    public static string Folder { get; } = AppFolders.Roaming(Editions.LiteName, Editions.OldLiteName);

    static string FilePath => Path.Combine(Folder, "settings.json");

    /// <summary>
    /// Empty means no choice yet, and LiteSetup then takes the language from Windows.
    /// </summary>
    public string Language { get; set; } = "";
    public string Device { get; set; } = "gpu";     // "gpu" | "cpu"
    public string? Microphone { get; set; }         // null → system default
    public bool Sounds { get; set; } = true;
    public bool TrailingSpace { get; set; } = true;
    public string Hotkey { get; set; } = "Ctrl+Win";
    public string RecordingMode { get; set; } = "hold";   // "hold" | "toggle"
    public List<Replacement> Dictionary { get; set; } = new();

    // updating
    public bool CheckUpdates { get; set; } = true;
    public DateTime? LastUpdateCheck { get; set; }
    public string? LatestVersion { get; set; }
    public string? LatestPage { get; set; }
    public string? UpdateAnnounced { get; set; }

    public bool HintShown { get; set; }
    public int SettingsTips { get; set; }

    // setup
    public bool StartMenuApplied { get; set; }
    public bool AutostartApplied { get; set; }
    public bool GpuLoadPending { get; set; }

    public static Settings Load()
    {
        try
        {
            // A file holding the JSON literal null deserializes to null and also falls back to
            // defaults. Properties absent from the file keep their initializer values.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings();
        }
        catch (Exception ex) { Log.Warn("settings unreadable, using defaults: " + ex.Message); }
        return new Settings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            // Every public property is written, including the update and setup flags. Relaxed
            // escaping keeps non-ASCII text such as umlauts readable rather than escaped.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this,
                new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        }
        catch (Exception ex) { Log.Warn("settings not saved: " + ex.Message); }
    }
}
