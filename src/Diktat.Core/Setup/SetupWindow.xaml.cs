using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Diktat.Input;
using Diktat.Localization;
using Diktat.UI;

namespace Diktat.Setup;

/// <summary>
/// The setup and uninstall wizard. All pages live in one window and only one is visible at a
/// time, so what was chosen on one page is still there when the user comes back to it.
/// </summary>
internal partial class SetupWindow : Window
{
    private readonly ISetupEdition _edition;
    private readonly bool _uninstall;
    private readonly SetupChoices _choices;
    private readonly (string Version, string Dir)? _installed;
    private readonly HotkeyHook _hook;
    private readonly HotkeyBox _box = new() { MinWidth = 150 };
    private readonly StackPanel[] _pages;

    private CancellationTokenSource? _cts;
    // A cancelled run can still be finishing a file when the user starts again; the next run
    // waits for it, so two runs never write into the same folder.
    private Task _work = Task.CompletedTask;
    private PartProgress? _last;
    private bool _syncing;

    public SetupWindow(ISetupEdition edition, bool uninstall)
    {
        _edition = edition;
        _uninstall = uninstall;
        _choices = edition.Current();
        // Nothing has applied a language before setup runs, so the saved one (or Windows') is used.
        L.Apply(_choices.Language);
        InitializeComponent();
        _pages = [WelcomePage, OptionsPage, InstallPage, DonePage, ErrorPage, UninstallPage, RemovedPage];

        _installed = SetupEngine.Installed(edition);
        // An update goes where the installation already is, not to the default folder.
        _choices.InstallDir = _installed?.Dir ?? SetupEngine.DefaultFolder(edition);
        FolderBox.Text = _choices.InstallDir;

        _hook = new HotkeyHook(Dispatcher);
        _box.Attach(_hook, _choices.Hotkey);
        HotkeyHost.Content = _box;
        (_choices.Toggle ? ModeToggle : ModeHold).IsChecked = true;
        AutostartBox.IsChecked = _choices.Autostart;
        AutostartBox.Visibility = Shown(edition.Autostart is not null);
        DesktopBox.IsChecked = _choices.DesktopShortcut;
        ModelPanel.Visibility = Shown(edition.HasAi);
        if (edition.HasAi && !edition.Models().Any(m => m.Id == _choices.ModelId))
            _choices.ModelId = edition.Models().FirstOrDefault()?.Id ?? "";
        RemoveSettingsBox.ToolTip = edition.DataFolder;
        RemoveModelsBox.ToolTip = edition.LargeDataFolder;
        RemoveModelsBox.Visibility = Shown(edition.LargeDataFolder is not null);
        // The resume hint is about downloads, which an uninstall has none of.
        ErrorHint.Visibility = Shown(!uninstall);
        (L.IsGerman ? LangGerman : LangEnglish).IsChecked = true;

        LangGerman.Checked += (_, _) => { if (!_syncing) UseLanguage(AppLanguage.German); };
        LangEnglish.Checked += (_, _) => { if (!_syncing) UseLanguage(AppLanguage.English); };
        WelcomeOptions.Click += (_, _) => ShowPage(OptionsPage);
        WelcomeInstall.Click += (_, _) => Install();
        WelcomeCancel.Click += (_, _) => Close();
        BrowseButton.Click += (_, _) => Browse();
        OptionsBack.Click += (_, _) => { _box.Cancel(); ShowPage(WelcomePage); };
        OptionsInstall.Click += (_, _) => Install();
        InstallCancel.Click += (_, _) =>
        {
            _cts?.Cancel();
            // Parts finished before the cancel are kept, so what is left to download has shrunk.
            RefreshDownload();
            ShowPage(OptionsPage);
        };
        MicButton.Click += (_, _) => MicrophoneAccess.OpenSettings();
        DoneStart.Click += (_, _) =>
        {
            try { Process.Start(new ProcessStartInfo(Path.Combine(_choices.InstallDir, _edition.ExeName)) { UseShellExecute = true }); }
            catch (Exception ex) { Log.Warn($"start failed: {ex.Message}"); }
            Close();
        };
        DoneClose.Click += (_, _) => Close();
        ErrorRetry.Click += (_, _) => { if (_uninstall) Remove(); else Install(); };
        ErrorClose.Click += (_, _) => Close();
        UninstallRemove.Click += (_, _) => Remove();
        UninstallCancel.Click += (_, _) => Close();
        RemovedClose.Click += (_, _) => Close();

        Retranslate();
        ShowPage(uninstall ? UninstallPage : WelcomePage);

        // The hook's thread outlives the window unless disposed; a capture still open would
        // otherwise end on a hook that is gone.
        Closed += (_, _) => { _cts?.Cancel(); _box.Cancel(); _hook.Dispose(); };
    }

    /// <summary>Switches the interface language and redraws every text of the window in it.</summary>
    public void UseLanguage(AppLanguage language)
    {
        L.Apply(language);
        _choices.Language = language;
        // The buttons follow a language set from outside; their own handlers must not apply it again.
        _syncing = true;
        (language == AppLanguage.German ? LangGerman : LangEnglish).IsChecked = true;
        _syncing = false;
        Retranslate();
    }

    /// <summary>
    /// Shows a page as it would look, with sample content where the page depends on work done,
    /// but does none of that work.
    /// </summary>
    public void ShowForSnapshot(string page)
    {
        // The last part is the big one in every edition, so the sample shows where the time goes;
        // a machine without NVIDIA gives the same sample everywhere.
        var part = _edition.Components(new Machine(false), _choices).LastOrDefault();
        switch (page)
        {
            case "Welcome": ShowPage(WelcomePage); break;
            case "Options": ShowPage(OptionsPage); break;
            case "Install":
                ShowProgress(part is null ? null : new PartProgress(part, part.Bytes * 2 / 5, false));
                ShowPage(InstallPage);
                break;
            case "Done": ShowDone(); break;
            case "Error":
                ShowError(L.F("Setup.ErrDownload", part is null ? _edition.Name : L.T(part.LabelKey),
                              new HttpRequestException().Message));
                break;
            case "Uninstall": ShowPage(UninstallPage); break;
            case "Removed": ShowPage(RemovedPage); break;
            default: throw new ArgumentException($"no setup page {page}", nameof(page));
        }
    }

    private void Retranslate()
    {
        string name = _edition.Name;
        Title = L.F(_uninstall ? "Setup.Uninstall" : "Setup.Title", name);

        WelcomeTitle.Text = L.F("Setup.Welcome", name);
        DescriptionText.Text = L.T(_edition.DescriptionKey);
        VersionText.Text = L.F("Setup.Version", _edition.Version);
        if (_installed is { } installed)
        {
            InstalledText.Text = L.F("Setup.Installed", installed.Version, installed.Dir);
            InstalledText.Visibility = Visibility.Visible;
        }
        LanguageLabel.Text = L.T("Setup.Language");
        WelcomeInstall.Content = OptionsInstall.Content = L.T(_installed is null ? "Setup.Install" : "Setup.Update");
        WelcomeOptions.Content = OptionsTitle.Text = L.T("Setup.Options");
        WelcomeCancel.Content = InstallCancel.Content = UninstallCancel.Content = L.T("Common.Cancel");

        FolderLabel.Text = L.T("Setup.Folder");
        BrowseButton.Content = L.T("Setup.Browse");
        HotkeyLabel.Text = L.T("Setup.Hotkey");
        _box.CapturePrompt = L.T("Hotkey.Capture");
        _box.GermanNames = L.IsGerman;
        _box.Value = _box.Value; // redraws the key names in the new language
        ModeHold.Content = L.T("Setup.Hold");
        ModeToggle.Content = L.T("Setup.Toggle");
        AutostartBox.Content = L.T("Setup.Autostart");
        DesktopBox.Content = L.T("Setup.Desktop");
        ModelLabel.Text = L.T("Setup.Model");
        FillModels();
        RefreshDownload();
        OptionsBack.Content = L.T("Setup.Back");

        InstallTitle.Text = L.F("Setup.Installing", name);
        ShowProgress(_last);

        DoneTitle.Text = L.F("Setup.Done", name);
        DoneText.Text = DoneHint();
        MicText.Text = L.T("Setup.MicBlocked");
        MicButton.Content = L.T("Setup.MicSettings");
        DoneStart.Content = L.F("Setup.Start", name);
        DoneClose.Content = ErrorClose.Content = RemovedClose.Content = L.T("Setup.Close");

        ErrorTitle.Text = _uninstall ? L.F("Setup.RemoveError", name) : L.T("Setup.Error");
        ErrorHint.Text = L.T("Setup.ErrorHint");
        ErrorRetry.Content = L.T("Setup.Retry");

        UninstallTitle.Text = L.F("Setup.Uninstall", name);
        UninstallText.Text = L.T("Setup.UninstallText");
        RemoveSettingsBox.Content = L.T("Setup.RemoveSettings");
        RemoveModelsBox.Content = L.T("Setup.RemoveModels");
        UninstallRemove.Content = L.T("Setup.Remove");
        RemovedTitle.Text = L.F("Setup.Removed", name);
        RemovedText.Text = L.F("Setup.Thanks", name);
    }

    /// <summary>Rebuilt on every language switch, since the edition may word its models per language.</summary>
    private void FillModels()
    {
        if (!_edition.HasAi) return;
        ModelList.Children.Clear();
        foreach (var model in _edition.Models())
        {
            var radio = new RadioButton
            {
                GroupName = "Model",
                Margin = new Thickness(0, 2, 0, 2),
                IsChecked = model.Id == _choices.ModelId,
                Content = new TextBlock { Text = $"{model.Title} ({Mb(model.Bytes)})\n{model.Note}", TextWrapping = TextWrapping.Wrap },
            };
            radio.Checked += (_, _) => { _choices.ModelId = model.Id; RefreshDownload(); };
            ModelList.Children.Add(radio);
        }
    }

    private void Browse()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = L.T("Setup.Folder") };
        // The edition's own folder is added back to whatever is picked, so the dialog starts at its parent.
        if (Path.GetDirectoryName(_choices.InstallDir) is { } parent && Directory.Exists(parent))
            dialog.InitialDirectory = parent;
        if (dialog.ShowDialog(this) != true) return;
        _choices.InstallDir = SetupEngine.FolderInside(_edition.Name, dialog.FolderName);
        FolderBox.Text = _choices.InstallDir;
        // A folder holding an earlier installation already has some of the parts.
        RefreshDownload();
    }

    private void RefreshDownload()
    {
        long bytes = SetupEngine.DownloadBytes(SetupEngine.Needed(_edition, _choices));
        DownloadText.Text = bytes == 0 ? L.T("Setup.NoDownload") : L.F("Setup.Download", Mb(bytes));
    }

    /// <summary>Folder, language and model go into the choices as they change; the rest is read here.</summary>
    private void Collect()
    {
        _choices.Hotkey = _box.Value;
        _choices.Toggle = ModeToggle.IsChecked == true;
        _choices.Autostart = AutostartBox.IsChecked == true;
        _choices.DesktopShortcut = DesktopBox.IsChecked == true;
    }

    private void Install()
    {
        // An unfinished capture would otherwise leave the hotkey half changed.
        _box.Cancel();
        Collect();
        var cts = _cts = new CancellationTokenSource();
        ShowProgress(null);
        ShowPage(InstallPage);
        _work = RunAsync(_work, cts);
    }

    /// <summary>Never throws, so the next run can simply await it.</summary>
    private async Task RunAsync(Task previous, CancellationTokenSource cts)
    {
        await previous;
        try
        {
            await Task.Run(CloseOtherEdition);
            cts.Token.ThrowIfCancellationRequested();
            // Reports still queued from a cancelled run must not overwrite the next run's line.
            var progress = new Progress<PartProgress>(p => { if (!cts.IsCancellationRequested) ShowProgress(p); });
            // Off the window's thread: hashing, extracting and copying would freeze it (Cancel included).
            await Task.Run(() => SetupEngine.InstallAsync(_edition, _choices, progress, cts.Token));
            ShowDone();
        }
        catch (Exception ex) when (!cts.IsCancellationRequested)
        {
            Log.Error($"setup failed: {ex}");
            // A SetupException's message is already the sentence meant for the user.
            ShowError(ex.Message);
        }
        catch (Exception ex)
        {
            // Cancel has already gone back to Options; whatever stopping the run threw is no news.
            Log.Info($"setup cancelled: {ex.Message}");
        }
        finally
        {
            if (_cts == cts) _cts = null;
            cts.Dispose();
        }
    }

    /// <summary>
    /// The other edition answers the same hotkey and starts with Windows in the same way, so only
    /// one of them may run; it is stopped wherever it was installed.
    /// </summary>
    private void CloseOtherEdition()
    {
        try
        {
            foreach (var process in Process.GetProcessesByName(_edition.OtherProcessName))
                using (process)
                {
                    try { process.Kill(); process.WaitForExit(5000); }
                    catch (Exception ex) { Log.Warn($"not stopped: {_edition.OtherProcessName}: {ex.Message}"); }
                }
        }
        catch (Exception ex) { Log.Warn($"process list: {ex.Message}"); }
    }

    private void ShowProgress(PartProgress? p)
    {
        _last = p;
        if (p is null)
        {
            PartBar.Value = 0;
            PartText.Text = L.T("Setup.Preparing");
            return;
        }
        PartBar.Value = p.Part.Bytes > 0 ? Math.Min(1, (double)p.Bytes / p.Part.Bytes) : 0;
        PartText.Text = L.F(p.Checking ? "Setup.Checking" : "Setup.Part", L.T(p.Part.LabelKey), Mb(p.Bytes), Mb(p.Part.Bytes));
    }

    private void ShowDone()
    {
        // The hint names the hotkey that was installed, which may differ from the one at start.
        DoneText.Text = DoneHint();
        MicPanel.Visibility = Shown(MicrophoneAccess.Blocked());
        ShowPage(DonePage);
    }

    private void ShowError(string message)
    {
        ErrorMessage.Text = message;
        ShowPage(ErrorPage);
    }

    private async void Remove()
    {
        bool settings = RemoveSettingsBox.IsChecked == true;
        bool models = RemoveModelsBox.IsChecked == true;
        // Stopping the running app can take seconds; meanwhile the pages take no second click.
        UninstallPage.IsEnabled = ErrorPage.IsEnabled = false;
        try
        {
            await Task.Run(() => SetupEngine.Uninstall(_edition, settings, models));
            ShowPage(RemovedPage);
        }
        catch (Exception ex)
        {
            Log.Error($"uninstall failed: {ex}");
            ShowError(ex.Message);
        }
        finally { UninstallPage.IsEnabled = ErrorPage.IsEnabled = true; }
    }

    private string DoneHint() =>
        L.F(_choices.Toggle ? "Setup.DoneToggle" : "Setup.DoneHold", _edition.Name, _choices.Hotkey.DisplayIn(L.IsGerman));

    private void ShowPage(StackPanel page)
    {
        foreach (var p in _pages) p.Visibility = Shown(p == page);
    }

    private static Visibility Shown(bool on) => on ? Visibility.Visible : Visibility.Collapsed;

    private static string Mb(long bytes) => string.Format(L.Culture, "{0:N0} MB", bytes / 1048576.0);
}
