/*
 * Settings dialog that shows the values of a Settings object and reports the user's edits through
 * events. Simple switches write straight into the shared Settings and raise SettingsChanged.
 * Hotkey, recording mode, device, microphone, language and quit are only reported, leaving the
 * caller to act on them. The _loading flag stops the initial filling of controls and later
 * SetDevice calls from raising events. Retranslate rebuilds every localized text and runs again on
 * each language change until the window closes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Diktat.Input;
using Diktat.Localization;
using Diktat.Text;
using Application = System.Windows.Application;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;

namespace Diktat.UI;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// The caller's own object, not a copy, so edits here change it directly. Nothing in this
    /// window saves it.
    /// </summary>
    readonly Settings _s;
    readonly HotkeyBox _box;
    /// <summary>
    /// True while controls are being set from code, which keeps the Checked handlers silent. It
    /// starts true so the constructor's initial values raise nothing.
    /// </summary>
    bool _loading = true;

    internal SettingsWindow(Settings settings, HotkeyHook hook, bool gpu, bool gpuAvailable)
    {
        _s = settings;
        InitializeComponent();

        AutostartBox.IsChecked = Editions.LiteAutostart.IsEnabled;
        SoundsBox.IsChecked = _s.Sounds;
        SpaceBox.IsChecked = _s.TrailingSpace;
        UpdatesBox.IsChecked = _s.CheckUpdates;
        (L.IsGerman ? UiGerman : UiEnglish).IsChecked = true;

        _box = new HotkeyBox { Style = (Style)FindResource("Chip"), MinWidth = 150 };
        // A saved hotkey that does not parse falls back to the default.
        _box.Attach(hook, Hotkey.Parse(_s.Hotkey) ?? Hotkey.Default);
        HotkeyHost.Content = _box;

        (_s.RecordingMode == "toggle" ? ModeToggle : ModeHold).IsChecked = true;
        SetDevice(gpu, gpuAvailable);
        Retranslate();
        // Cleared before the handlers are attached. The handlers below still test _loading because
        // SetDevice sets it again later.
        _loading = false;

        // Autostart goes to the run entry itself rather than to the settings, so it raises no
        // SettingsChanged.
        Switches.OnChanged(AutostartBox, () => Editions.LiteAutostart.IsEnabled, on => Editions.LiteAutostart.Set(on));
        Switches.OnChanged(SoundsBox, () => _s.Sounds, on => { _s.Sounds = on; SettingsChanged?.Invoke(); });
        Switches.OnChanged(SpaceBox, () => _s.TrailingSpace, on => { _s.TrailingSpace = on; SettingsChanged?.Invoke(); });
        Switches.OnChanged(UpdatesBox, () => _s.CheckUpdates, on => { _s.CheckUpdates = on; SettingsChanged?.Invoke(); });
        LicensesButton.Click += (_, _) => Notices.Open();
        UiGerman.Checked += (_, _) => { if (!_loading) LanguageChosen?.Invoke("de"); };
        UiEnglish.Checked += (_, _) => { if (!_loading) LanguageChosen?.Invoke("en"); };

        _box.Changed += _ => RaiseHotkey();
        ModeHold.Checked += (_, _) => RaiseHotkey();
        ModeToggle.Checked += (_, _) => RaiseHotkey();
        ResetButton.Click += (_, _) =>
        {
            // Stops any capture in progress before the value is replaced. Checking ModeHold may
            // already raise HotkeyChanged, and the explicit call covers the case where hold was
            // already checked.
            _box.Cancel();
            _box.Value = Hotkey.Default;
            ModeHold.IsChecked = true;
            RaiseHotkey();
        };

        AsrGpu.Checked += (_, _) => { if (!_loading) DeviceChosen?.Invoke(true); };
        AsrCpu.Checked += (_, _) => { if (!_loading) DeviceChosen?.Invoke(false); };

        MicButton.Click += (_, _) => OpenMicrophoneMenu();

        DictionaryButton.Click += (_, _) =>
        {
            var edited = DictionaryDialog.Edit(_s.Dictionary, DictionaryTexts.Current);
            // A null result leaves the dictionary untouched. Otherwise Retranslate refreshes the
            // entry count shown on the button.
            if (edited is null) return;
            _s.Dictionary = edited;
            Retranslate();
            SettingsChanged?.Invoke();
        };

        QuitButton.Click += (_, _) => QuitRequested?.Invoke();
        CloseButton.Click += (_, _) => Close();
        TitleBar.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove();
        };
        // While the hotkey box is capturing, Escape does not close the window.
        PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape && !_box.IsCapturing) Close(); };

        L.Changed += Retranslate;
        // Unsubscribes from the static L.Changed so the closed window is no longer retranslated or
        // kept reachable, and ends any running capture.
        Closed += (_, _) => { L.Changed -= Retranslate; _box.Cancel(); };
    }

    // Shows the device choice without raising DeviceChosen; GPU is greyed out
    // with a tooltip when it is not available.
    internal void SetDevice(bool gpu, bool gpuAvailable)
    {
        // Restores the previous flag instead of clearing it, so a call made during construction
        // leaves _loading true until the constructor finishes.
        var was = _loading;
        _loading = true;
        (gpu ? AsrGpu : AsrCpu).IsChecked = true;
        AsrGpu.IsEnabled = gpuAvailable;
        AsrGpu.ToolTip = gpuAvailable ? null : L.T("Set.GpuUnavailable");
        _loading = was;
    }

    void Retranslate()
    {
        _box.CapturePrompt = L.T("Hotkey.Capture");
        _box.GermanNames = L.IsGerman;
        // Assigning the value to itself runs the Value setter again after the prompt and key-name
        // language have changed.
        _box.Value = _box.Value;
        MicButton.Content = (_s.Microphone ?? L.T("Set.MicDefault")) + "  ▾";
        DictionaryButton.Content = _s.Dictionary.Count == 0
            ? L.T("Set.DictionaryEdit")
            : L.F("Set.DictionaryCount", _s.Dictionary.Count);
        VersionText.Text = "Privoscribe " + System.Reflection.Assembly.GetExecutingAssembly()
            .GetName().Version?.ToString(3)
            + " · transcribe.cpp 0.3.1 · Parakeet Ultra";
        // Only a disabled GPU option keeps a tooltip, fetched again in the new language.
        if (!AsrGpu.IsEnabled) AsrGpu.ToolTip = L.T("Set.GpuUnavailable");
        Warning.Text = L.T("Set.TypingKey");
        UpdateWarning();
    }

    void RaiseHotkey()
    {
        UpdateWarning();
        // Toggle is true only when ModeToggle is checked. A null IsChecked counts as hold.
        if (!_loading) HotkeyChanged?.Invoke(_box.Value, ModeToggle.IsChecked == true);
    }

    void UpdateWarning() => Warning.Visibility = _box.Value.IsTypingKey ? Visibility.Visible : Visibility.Collapsed;

    void OpenMicrophoneMenu()
    {
        var menu = new ContextMenu
        {
            Style = (Style)FindResource("DiktatMenuScroll"),
            PlacementTarget = MicButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            HorizontalOffset = -14, VerticalOffset = -10
        };

        void Add(string label, string? device)
        {
            // The default entry carries null, so it shows as checked when no microphone is stored.
            var item = new MenuItem { Header = label, IsChecked = device == _s.Microphone };
            item.Click += (_, _) =>
            {
                // Passes null for the default entry. Retranslate then shows the new name only if a
                // handler has already stored it in _s.Microphone.
                MicrophoneChosen?.Invoke(device!);
                Retranslate();
            };
            menu.Items.Add(item);
        }

        Add(L.T("Set.MicDefault"), null);
        menu.Items.Add(new Separator());
        foreach (var device in Audio.Recorder.Devices()) Add(device, device);

        menu.IsOpen = true;
    }

    internal event Action? SettingsChanged;
    internal event Action<Hotkey, bool>? HotkeyChanged;   // (hotkey, toggle)
    internal event Action<bool>? DeviceChosen;             // true → GPU, false → CPU
    internal event Action<string?>? MicrophoneChosen;
    internal event Action<string>? LanguageChosen;          // "de" | "en"
    internal event Action? QuitRequested;
}
