using System.IO;
using System.Windows;
using System.Windows.Threading;
using Diktat.Audio;
using static Diktat.Editions;
using Diktat.Engine;
using Diktat.Input;
using Diktat.Localization;
using Diktat.Setup;
using Diktat.UI;
using Diktat.Text;

namespace Diktat;

/// <summary>
/// Tray app: a hotkey starts dictation, the pill shows mic level, stop
/// transcribes and inserts at the cursor.
/// </summary>
public partial class App : System.Windows.Application
{
    internal const string ModelFile = "parakeet-ultra-Q8_0.gguf";
    const float SilencePeak = 0.2f;

    // Intent is decided on release: anything shorter than this counts as an
    // accidental tap, not a dictation.
    static readonly TimeSpan TapThreshold = TimeSpan.FromMilliseconds(260);
    // Ctrl+C arrives like any other key. A shortcut in its first moments is
    // never dictation.
    static readonly TimeSpan ShortcutGrace = TimeSpan.FromMilliseconds(900);
    // A real word keeps the finger down longer than this. Anything shorter is
    // average fast typing and gets no feedback - that is what makes the app
    // safe to leave running.
    static readonly TimeSpan PresentDelay = TimeSpan.FromMilliseconds(110);
    // Keep recording briefly after the key comes up, so the last syllable is in.
    static readonly TimeSpan TailAfterRelease = TimeSpan.FromMilliseconds(160);
    // Belt and braces: a dropped key-up must not record forever.
    static readonly TimeSpan MaxTake = TimeSpan.FromMinutes(10);

    System.Threading.Mutex? _single;
    InstanceSignal? _signal;
    Settings _settings = new();
    Transcriber? _engine;
    Recorder? _recorder;
    HotkeyHook? _hook;
    PillWindow? _pill;
    TrayIcon? _tray;
    SettingsWindow? _settingsWindow;
    Task _modelReady = Task.CompletedTask;
    string _lastText = "";
    string _statusKey = "Status.Loading";
    const int SettingsTipCount = 3;
    DispatcherTimer? _watch;

    enum State { Idle, Recording, Processing }
    State _state = State.Idle;
    bool _handsFree;
    bool _presented;       // the user saw the pill this take
    int _take;             // invalidates work from a cancelled take
    DateTime _startedAt;
    // Count of consecutive watchdog ticks that saw the combo released. The
    // hook and this timer can read the same key state a few ticks apart, so
    // one sample proves nothing - two in a row do.
    int _comboMissing;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Developer tools only - the published app takes no arguments.
        if (e.Args.Length >= 2 && e.Args[0].StartsWith("--"))
        {
            RunDevTool(e.Args);
            return;
        }

        // Lite is its own launcher band: its own layout and its own steps (DE/EN only,
        // no model download). Same engine, same start gate below.
        if (SetupMode.TryRun(this, e.Args, new LiteSetup())) return;

        _single = new System.Threading.Mutex(initiallyOwned: true,
            LiteLock, out bool owns);
        if (!owns)
        {
            InstanceSignal.Ring(LiteShow);
            Shutdown();
            return;
        }

        Log.Open(Settings.Folder);
        DispatcherUnhandledException += (_, ex) =>
        {
            Log.Error($"unhandled: {ex.Exception}");
            _pill?.ShowMessage(L.T("Msg.Error"), 2200);
            ex.Handled = true;
        };

        _settings = Settings.Load();
        L.Apply(L.Parse(_settings.Language));
        Sounds.Enabled = _settings.Sounds;
        var appDir = FindAppDir();
        if (appDir == null)
        {
            System.Windows.MessageBox.Show(L.T("Msg.RuntimeMissing"), "Privoscribe",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            Shutdown();
            return;
        }

        _pill = new PillWindow();
        _pill.CancelClicked += () => Cancel(withSound: true);
        _pill.StopClicked += () => FinishAsync();

        ApplyAutostartDefault();
        StartMenu.Ensure(LiteName, L.T("App.Description"), firstTime: !_settings.StartMenuApplied);
        if (!_settings.StartMenuApplied) { _settings.StartMenuApplied = true; _settings.Save(); }

        _tray = new TrayIcon();
        _tray.QuitRequested += () => Shutdown();
        _tray.SettingsRequested += OpenSettings;
        _tray.CopyLastRequested += () =>
        {
            if (_lastText.Length == 0) return;
            try { System.Windows.Clipboard.SetText(_lastText); }
            catch (Exception ex) { Log.Warn("copy failed: " + ex.Message); }
        };
        L.Changed += RefreshTexts;
        RefreshTexts();

        _recorder = new Recorder { DeviceName = _settings.Microphone };

        _hook = new HotkeyHook(Dispatcher) { Hotkey = CurrentHotkey };
        _hook.ComboDown += OnComboDown;
        _hook.ComboUp += OnComboUp;
        _hook.SpaceInCombo += OnSpaceInCombo;
        _hook.OtherKeyInCombo += OnOtherKeyInCombo;
        _hook.Escape += () => Cancel(withSound: true);

        _watch = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _watch.Tick += OnWatch;

        _engine = new Transcriber(
            Path.Combine(appDir, "runtime"), Path.Combine(appDir, "models", ModelFile));
        var wantsGpu = _settings.Device == "gpu";
        if (_settings.GpuLoadPending)
        {
            // The previous start got no result back - typically the shell closed while
            // the GPU backend was loading. Honour the trigger we recorded before the
            // load, so we always notice, and use the CPU for this start.
            Log.Warn("previous GPU load did not finish, using the CPU");
            _settings.GpuLoadPending = false;
            _settings.Device = "cpu";
            _settings.Save();
            wantsGpu = false;

            // This start is plain CPU and cannot hit the problem. Let the user know.
            _pill.ShowMessage(L.T("Msg.GpuProblem"), 4000);
        }
        LoadModel(wantsGpu);

        _signal = InstanceSignal.Listen(LiteShow, Dispatcher, OpenSettings);

        // A second Start Menu entry launches us with /autostart at login. That
        // must never reset the welcome, so only a plain launch counts as first.
        if (Array.IndexOf(e.Args, AutostartArg) < 0 && !_settings.HintShown)
        {
            _settings.HintShown = true;
            _settings.Save();
            _pill.ShowMessage(L.F("Msg.Welcome", SpeakHint()), 4500);
        }

        _ = CheckForUpdateAsync();
    }

    static string AppVersion => typeof(App).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    async Task CheckForUpdateAsync()
    {
        ShowUpdate();

        // Not at launch: let the core start above settle first, and once a day is enough.
        await Task.Delay(TimeSpan.FromSeconds(20));
        if (!_settings.CheckUpdates || !UpdateCheck.Due(_settings.LastUpdateCheck)) return;

        var found = await UpdateCheck.LatestAsync(UpdateCheck.LiteKey, AppVersion, CancellationToken.None);
        if (found == null) return;

        _settings.LastUpdateCheck = DateTime.UtcNow;
        (_settings.LatestVersion, _settings.LatestPage) = found.Value;
        _settings.Save();
        ShowUpdate();
    }

    void ShowUpdate()
    {
        var version = _settings.CheckUpdates && UpdateCheck.IsNewer(_settings.LatestVersion, AppVersion)
            ? _settings.LatestVersion : null;
        _tray?.SetUpdate(version == null ? null : L.F("Tray.Update", version),
            () => UpdateCheck.OpenPage(_settings.LatestPage ?? "https://dictation-app.example"));

        if (version != null && _settings.UpdateAnnounced != version && _state == State.Idle)
        {
            // Once, and only when the app is free to notice - never on top of a take.
            _settings.UpdateAnnounced = version;
            _settings.Save();
            _pill?.ShowMessage(L.F("Msg.Update", version), 5000);
        }
    }

    string SpeakHint() => L.F(Toggle ? "Hint.Press" : "Hint.Hold",
        CurrentHotkey.DisplayIn(L.IsGerman));

    /// <summary>Put the current language everywhere text is drawn.</summary>
    void RefreshTexts()
    {
        _tray?.Retranslate(SpeakHint());
        if (_tray != null) ShowUpdate();   // re-draw the labels in the new wording
        _pill?.SetButtonTips(L.T("Pill.Cancel"), L.F("Pill.Stop", CurrentHotkey.DisplayIn(L.IsGerman)));

        _tray?.SetStatus(L.T(_statusKey));
    }

    void SetStatus(string key)
    {
        _statusKey = key;
        _tray?.SetStatus(L.T(key));
    }

    /// <summary>
    /// Start with Windows - but only once for a fresh installation, and never
    /// over a version of the app already registered to start. Whether it is
    /// enabled afterwards is the user's business; Settings decides that.
    /// </summary>
    void ApplyAutostartDefault()
    {
        LiteAutostart.MoveOld();
        if (_settings.AutostartApplied) return;
        if (!LiteAutostart.OtherEnabled) LiteAutostart.Set(true);
        _settings.AutostartApplied = true;
        _settings.Save();
    }

    /// <summary>
    /// Load, or reload, the model. Used at startup and when the device changes.
    /// </summary>
    void LoadModel(bool gpu)
    {
        if (_engine == null || _tray == null) return;
        SetStatus("Status.Loading");
        // Arm the guard before the load and lower it only from OnLoaded. If the shell
        // closes while the GPU backend is loading, the callback never runs and the
        // next start uses the CPU instead of hanging the same way again.
        _settings.GpuLoadPending = gpu;
        _settings.Save();
        _modelReady = LoadModelAsync(gpu);
    }

    async Task LoadModelAsync(bool gpu)
    {
        try
        {
            var status = await _engine!.LoadAsync(gpu);
            // Done: the shell is back and reported. Lower the guard so a normal start
            // no longer carries the extra warning.
            _settings.GpuLoadPending = false;
            _settings.Save();

            var onGpu = _engine.IsGpu;
            _settingsWindow?.SetDevice(onGpu, _engine.GpuAvailable);
            SetStatus(onGpu ? "Status.Gpu" : "Status.Cpu");
            if (gpu && !onGpu) Log.Warn($"wanted GPU, got {status}");
        }
        catch (Exception ex)
        {
            _settings.GpuLoadPending = false;
            _settings.Save();
            Log.Error($"model load failed: {ex}");
            SetStatus("Status.Failed");
            _pill!.ShowMessage(L.T("Status.Failed"), 4000);
        }
    }

    Hotkey CurrentHotkey => Hotkey.Parse(_settings.Hotkey) ?? Hotkey.Default;
    bool Toggle => _settings.RecordingMode == "toggle";

    void OpenSettings()
    {
        if (_settingsWindow != null) { _settingsWindow.Activate(); return; }

        // Before the engine has answered, show what the user chose rather than
        // flashing CPU: a GPU failure falls back to the CPU, and saying so on a
        // window that is already open looks like a defect to whoever is testing.
        var gpu = _engine!.Backend.Length == 0 ? _settings.Device == "gpu" : _engine.IsGpu;
        _settingsWindow = new SettingsWindow(_settings, _hook!, gpu,
            _engine.Backend.Length == 0 || _engine.GpuAvailable);
        _settingsWindow.SettingsChanged += () =>
        {
            Sounds.Enabled = _settings.Sounds;
            _settings.Save();
            ShowUpdate();   // the update-check toggle is settings, not the sound only
        };
        _settingsWindow.HotkeyChanged += (hotkey, toggle) =>
        {
            _settings.Hotkey = hotkey.Serialize();
            _settings.RecordingMode = toggle ? "toggle" : "hold";
            _settings.Save();
            _hook!.Hotkey = hotkey;
            RefreshTexts();             // the hints name the hotkey
        };
        _settingsWindow.DeviceChosen += useGpu =>
        {
            _settings.Device = useGpu ? "gpu" : "cpu";
            _settings.Save();
            LoadModel(useGpu);
        };
        _settingsWindow.MicrophoneChosen += device =>
        {
            _settings.Microphone = device;
            _settings.Save();
            _recorder!.DeviceName = device;
        };
        _settingsWindow.LanguageChosen += code =>
        {
            _settings.Language = code;
            _settings.Save();
            L.Apply(L.Parse(code));     // Changed -> RefreshTexts
        };
        _settingsWindow.QuitRequested += Shutdown;
        _settingsWindow.Closed += (_, _) => _settingsWindow = null;
        _settingsWindow.Show();
        _settingsWindow.Activate();
    }

    /// <summary>
    /// A finished recording is the one moment the pill is about nothing but
    /// the audio, so it is the one moment the user can be told the settings
    /// exist - a few times, and without a trip to the tray to find out.
    /// </summary>
    void MaybeShowSettingsTip()
    {
        if (_settings.SettingsTips >= SettingsTipCount) return;
        _settings.SettingsTips++;
        _settings.Save();
        _pill!.ShowMessage(L.T("Msg.SettingsTip"), 3500);
    }

    // ----- combo events -----

    void OnComboDown()
    {
        if (_state == State.Recording && (_handsFree || Toggle))
        {
            FinishAsync();
            return;
        }
        if (_state != State.Idle) return;
        StartRecording();
    }

    void OnComboUp()
    {
        // In toggle mode and in long-press hands-free the key is irrelevant;
        // only a plain hold counts as a finished dictation.
        if (_state != State.Recording || _handsFree || Toggle) return;
        if (DateTime.UtcNow - _startedAt < TapThreshold)
        {
            Cancel(withSound: false);   // a tap, not a dictation - and no user to notice
            return;
        }
        FinishAsync();
    }

    void OnSpaceInCombo()
    {
        if (_state != State.Recording || _handsFree) return;
        _handsFree = true;
        Present();                       // a long hold is about to begin
        _pill!.SetHandsFree();
    }

    /// <summary>Another key inside a fresh press is a shortcut or a mistake, never dictation.</summary>
    void OnOtherKeyInCombo()
    {
        if (_state != State.Recording || _handsFree || Toggle) return;
        if (DateTime.UtcNow - _startedAt >= ShortcutGrace) return;
        Cancel(withSound: _presented);   // nothing to undo when the user saw nothing
    }

    // The hook is not a guaranteed delivery path: a dropped key-up would leave
    // the mic running forever. The watchdog asks the OS directly.
    void OnWatch(object? sender, EventArgs e)
    {
        if (_state != State.Recording) return;

        if (DateTime.UtcNow - _startedAt > MaxTake)
        {
            FinishAsync();
            return;
        }
        if (_handsFree || Toggle) return;
        _comboMissing = _hook!.IsHeldPhysically(0) ? 0 : _comboMissing + 1;
        if (_comboMissing < 3) return;
        Log.Warn("combo released without a key-up event, finishing");
        _hook.ResyncFromHardware();
        OnComboUp();
    }

    // ----- recording -----

    void StartRecording()
    {
        try { _recorder!.Start(); }
        catch (Exception ex)
        {
            Log.Warn($"microphone failed: {ex.Message}");
            _pill!.ShowMessage(L.T("Msg.NoMic"), 2200);
            return;
        }
        _state = State.Recording;
        _handsFree = Toggle;             // toggle mode is hands-free by definition
        _presented = false;
        _comboMissing = 0;
        _startedAt = DateTime.UtcNow;
        _hook!.CaptureEscape = true;
        _watch!.Start();
        var take = ++_take;

        // Nothing appears yet. A word is usually over well inside PresentDelay;
        // only a longer hold or a deliberate hands-free promotes the pill.
        _ = Task.Delay(PresentDelay).ContinueWith(_ => Dispatcher.BeginInvoke(() =>
        {
            if (_state == State.Recording && _take == take) Present();
        }));
    }

    /// <summary>Show the pill and the recording tone - once per take.</summary>
    void Present()
    {
        if (_presented) return;
        _presented = true;
        _tray!.SetRecording(true);
        _pill!.ShowListening(() => _recorder!.Level, _handsFree);
        Sounds.Start();
    }

    void Cancel(bool withSound)
    {
        if (_state != State.Recording) return;
        _recorder!.Stop();                                   // discard, never transcribe
        EndRecordingUi();
        _state = State.Idle;
        _pill!.HideAnimated();
        if (withSound) Sounds.Cancel();                      // triad - never for a silent tap
    }

    async Task FinishAsync()
    {
        if (_state != State.Recording) return;
        _state = State.Processing;
        var take = _take;

        await Task.Delay(TailAfterRelease);                  // keep the trailing word
        if (_take != take) return;                           // cancelled in the meantime

        var peak = _recorder!.PeakLevel;
        var pcm = _recorder.Stop();
        var presented = _presented;
        EndRecordingUi();

        // Nothing the user saw, or too short to carry a sentence.
        if (!presented || pcm.Length < Recorder.SampleRate / 3) { _state = State.Idle; _pill!.HideAnimated(); return; }
        Sounds.Stop();                                       // two-tone descend - the take is kept

        // Nothing said: no usable peak level. Quiet speech near the limit stays
        // above SilencePeak and still gets a chance.
        if (peak < SilencePeak)
        {
            _state = State.Idle;
            _pill!.ShowMessage(L.T("Msg.NothingHeard"), 2200);
            return;
        }

        _pill!.ShowProcessing();
        var inserting = false;
        try
        {
            await _modelReady;                               // first use right after launch
            var started = DateTime.UtcNow;
            var text = await _engine!.TranscribeAsync(pcm);
            Log.Info($"take {pcm.Length / (double)Recorder.SampleRate:0.0} s -> " +
                     $"{(DateTime.UtcNow - started).TotalMilliseconds:0} ms on {_engine.Backend}, {text.Length} chars");

            text = PersonalDictionary.Apply(text, _settings.Dictionary);
            if (text.Length == 0)
            {
                _pill.ShowMessage(L.T("Msg.NothingUnderstood"), 2200);
                return;
            }

            _lastText = text;
            _tray!.SetHasLastText(true);
            _pill.HideAnimated();                            // before injection steals focus
            inserting = true;
            await TextInserter.InsertAsync(_settings.TrailingSpace ? text + " " : text);
            MaybeShowSettingsTip();
        }
        catch (Exception ex)
        {
            Log.Error($"dictation failed: {ex}");
            _pill.ShowMessage(L.T(inserting ? "Msg.InsertFailed" : "Msg.Failed"), 2200);
        }
        finally
        {
            _state = State.Idle;
        }
    }

    void EndRecordingUi()
    {
        _watch!.Stop();
        _hook!.CaptureEscape = false;
        _tray!.SetRecording(false);
        _take++;
    }

    // ----- test mode -----

    /// <summary>
    /// Developer tools, off the published launch path.
    /// </summary>
    async void RunDevTool(string[] args)
    {
        try
        {
            switch (args[0])
            {
                case "--make-icon": IconFactory.WriteAppIcon(args[1], false); break;
                case "--packages": await SetupEngine.FetchPackagesAsync(new LiteSetup(), args[1], line => File.AppendAllText(args[1] + ".txt", line + Environment.NewLine), CancellationToken.None); break;
                case "--setup-snapshot": await SetupSnapshot.SaveAsync(new LiteSetup(), args[1], args.Length > 2 ? args[2] : "de"); break;
                case "--snapshot": await DevTools.SnapshotAsync(args[1], args.Length > 2 ? args[2] : "de"); break;
                case "--selftest":
                    if (FindAppDir() is { } dir) await DevTools.SelfTestAsync(dir, args[1], args.Length <= 2 || args[2] != "cpu");
                    break;
            }
        }
        finally { Shutdown(); }
    }

    static string? FindAppDir()
    {
        // Both receive scenarios: a plain launch from dist/ (App beside the exe)
        // and a Start Menu shortcut (exe in dist/bin, App one level up).
        bool Complete(string dir) => File.Exists(Path.Combine(dir, "runtime", "transcribe.dll"))
            && File.Exists(Path.Combine(dir, "models", ModelFile));

        var exeDir = new DirectoryInfo(AppContext.BaseDirectory);
        if (Complete(exeDir.FullName)) return exeDir.FullName;
        for (var d = exeDir; d != null; d = d.Parent)
        {
            // The layout the installer writes: bin\ and App\ side by side.
            var appDir = Path.Combine(d.FullName, "App");
            if (Complete(appDir)) return appDir;
        }
        return null;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _signal?.Dispose();
        _settingsWindow?.Close();
        _hook?.Dispose();
        _recorder?.Dispose();
        _tray?.Dispose();
        _engine?.Dispose();
        _single?.Dispose();
        base.OnExit(e);
    }
}
