/*
 * Describes the small edition to the shared setup flow: fixed names and folders, no models, and
 * speech components picked for the machine. Current reads the saved settings into SetupChoices for
 * the setup screens, and Apply writes the chosen values back into that same settings file. The
 * setup flow and the running app therefore share one source of truth.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Diktat.Setup;
using Diktat.Input;
using Diktat.Localization;

namespace Diktat;

/// <summary>
/// Setup details for the small edition: it ships no models (<see cref="Models"/> is empty,
/// <see cref="HasAi"/> false), only the speech components the machine needs.
/// </summary>
internal sealed class LiteSetup : ISetupEdition
{
    public string Name        => Editions.LiteName;
    public string ExeName     => "Privoscribe.exe";
    public string RegistryKey => "Privoscribe";

    /// <summary>
    /// Uses the first three parts of the assembly version, and falls back to 1.0.0 when the
    /// assembly carries no version.
    /// </summary>
    public string Version
        => typeof(LiteSetup).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    public RunEntry Autostart  => Editions.LiteAutostart;

    public string DataFolder => Settings.Folder;

    public string? LargeDataFolder => null;
    public bool HasAi => false;

    public string DescriptionKey  => "App.Description";
    public string OtherProcessName => "PrivoscribeAI";

    public IReadOnlyList<ModelChoice> Models() => Array.Empty<ModelChoice>();

    public IReadOnlyList<Component> Components(Machine machine, SetupChoices choices)
        => new List<Component>(SpeechParts.For(machine));

    public SetupChoices Current()
    {
        // This check runs before Load because Load also returns defaults for a missing file, so
        // only the file check can tell a first run apart.
        var firstRun = !File.Exists(Path.Combine(Settings.Folder, "settings.json"));
        var s = Settings.Load();
        // Autostart is preselected on a first run, when the run entry already exists, or while
        // autostart was never applied. Once an earlier setup turned it off, it stays off.
        return new SetupChoices
        {
            Language = string.IsNullOrEmpty(s.Language) ? L.FromWindows() : L.Parse(s.Language),
            Hotkey   = Input.Hotkey.Parse(s.Hotkey) ?? Input.Hotkey.Default,
            Toggle   = s.RecordingMode == "toggle",
            Autostart = firstRun || Editions.LiteAutostart.Exists || !s.AutostartApplied
        };
    }

    public void Apply(SetupChoices choices)
    {
        var s = Settings.Load();
        s.Language = L.Code(choices.Language);
        s.Hotkey = choices.Hotkey.Serialize();
        s.RecordingMode = choices.Toggle ? "toggle" : "hold";
        // Once this is set, a later Current no longer preselects autostart merely because the flag
        // was unset.
        s.AutostartApplied = true;
        s.StartMenuApplied = true;
        s.Save();
    }
}
