/*
 * Saves a Settings object with every value changed and reads it back, comparing the two as JSON.
 * It also checks that a missing file and a corrupt file both load as defaults.
 */
using System.Text.Json;
using Diktat.Text;

namespace Diktat.Tests;

public class SettingsTests
{
    [Fact]
    public void SaveThenLoadKeepsEveryValueAndBadFilesLoadAsDefaults()
    {
        var file = Path.Combine(Settings.Folder, "settings.json");
        // Settings.Folder must lie under the temporary home set up for the tests, so the real
        // settings file is never touched.
        Assert.StartsWith(Path.GetTempPath(), Settings.Folder);
        var defaults = JsonSerializer.Serialize(new Settings());
        // Nothing has been saved yet at this point, so Load returns the defaults.
        Assert.Equal(defaults, JsonSerializer.Serialize(Settings.Load()));

        var s = new Settings
        {
            Language = "de", Device = "cpu", Microphone = "USB Mic", Sounds = false, TrailingSpace = false,
            Hotkey = "Ctrl+Alt+F5", RecordingMode = "toggle", Dictionary = [new() { From = "a", To = "ä" }],
            CheckUpdates = false, LastUpdateCheck = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc),
            LatestVersion = "2.0.0", LatestPage = "https://x.example", UpdateAnnounced = "2.0.0",
            HintShown = true, SettingsTips = 2, StartMenuApplied = true, AutostartApplied = true, GpuLoadPending = true,
        };
        s.Save();
        // Comparing the serialized JSON checks every property at once, including the list and the
        // UTC time.
        Assert.Equal(JsonSerializer.Serialize(s), JsonSerializer.Serialize(Settings.Load()));

        File.WriteAllText(file, "{ not json");
        Assert.Equal(defaults, JsonSerializer.Serialize(Settings.Load()));
        File.Delete(file);
    }
}
