namespace Diktat.Setup;

/// <summary>
/// Everything the setup needs to set up one product variant. The Setup form
/// and installer code are shared; an edition provides its registration, the
/// models it offers, its components and its choices.
/// </summary>
internal interface ISetupEdition
{
    /// <summary>
    /// The edition's identity and registration; the shared setup reads these instead of holding
    /// per-edition constants.
    /// </summary>
    string Name { get; }
    string ExeName { get; }
    string RegistryKey { get; }

    /// <summary>Label of the other process the setup must close when updating in place.</summary>
    string OtherProcessName { get; }

    string Version { get; }
    /// <summary>
    /// Null means this edition registers no autostart entry.
    /// </summary>
    RunEntry? Autostart { get; }

    /// <summary>Application data folder (database, exports).</summary>
    string DataFolder { get; }

    /// <summary>Data folder for downloaded AI models.</summary>
    string LargeDataFolder { get; }

    /// <summary>Whether this edition offers AI models at all.</summary>
    bool HasAi { get; }

    /// <summary>Resource key of the one-line description.</summary>
    string DescriptionKey { get; }

    /// <summary>
    /// The model choices this edition offers.
    /// </summary>
    IReadOnlyList<ModelChoice> Models();

    /// <summary>The installable components for this machine, given the current choices.</summary>
    IReadOnlyList<Component> Components(Machine machine, SetupChoices choices);

    /// <summary>The installed choices for the status screen.</summary>
    SetupChoices Current();

    /// <summary>
    /// Installs or changes the edition to match the given choices; Current reports them back for
    /// the status screen.
    /// </summary>
    void Apply(SetupChoices choices);
}
