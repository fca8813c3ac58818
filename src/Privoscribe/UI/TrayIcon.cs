/*
 * Shows a notification-area icon: a right-click opens a styled WPF context menu, and a left-click
 * raises SettingsRequested. Menu choices leave the class only through events or through the
 * callback passed to SetUpdate. A hidden, zero-size window far off screen serves as the menu's
 * placement target and as the window brought to the foreground. The icon image is rebuilt from the
 * small-icon size, the taskbar's light setting and the recording flag, both on recording changes
 * and on general preference changes. Dispose unhooks the static system event and releases the icon
 * and the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Interop;
using Diktat.Input;
using Diktat.Localization;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace Diktat.UI;

internal sealed class TrayIcon : IDisposable
{
    readonly WinForms.NotifyIcon _icon;
    readonly Window _anchor;
    readonly ContextMenu _menu;
    readonly MenuItem _status, _copyLast, _update;
    Action? _onUpdate;
    readonly MenuItem _settings, _quit;

    bool _recording;

    public event Action? CopyLastRequested;
    public event Action? SettingsRequested;
    public event Action? QuitRequested;

    public TrayIcon()
    {
        // With no size, no frame, no taskbar entry and a position of -32000, it never appears, yet
        // Show is still called because WindowInteropHelper only has a handle once the window
        // exists.
        _anchor = new Window { Width = 0, Height = 0, Left = -32000, Top = -32000, WindowStyle = WindowStyle.None,
                               ShowInTaskbar = false, ShowActivated = false, AllowsTransparency = true,
                               Background = Brushes.Transparent };
        _anchor.Show();

        // FindResource throws when the key is absent, so the application's resources must already
        // hold these styles.
        _menu = new ContextMenu { Style = (Style)Application.Current.FindResource("DiktatMenu") };
        _menu.Items.Add(Header("Privoscribe", "MenuTitle"));
        _status = Header("", "MenuStatus");
        _menu.Items.Add(_status);
        // The lambda reads _onUpdate at click time, so SetUpdate can swap the callback without
        // rebuilding the item, which stays hidden until a non-null text arrives.
        _update = Item(() => _onUpdate?.Invoke());
        _update.Visibility = Visibility.Collapsed;
        _menu.Items.Add(_update);
        _menu.Items.Add(new Separator());
        // Stays disabled until SetHasLastText(true) is called.
        _copyLast = Item(() => CopyLastRequested?.Invoke()); _copyLast.IsEnabled = false;
        _menu.Items.Add(_copyLast);
        _menu.Items.Add(new Separator());
        _settings = Item(() => SettingsRequested?.Invoke());
        _quit     = Item(() => QuitRequested?.Invoke());
        _menu.Items.Add(_settings); _menu.Items.Add(_quit);

        _icon = new WinForms.NotifyIcon { Text = "Privoscribe", Visible = true };
        _icon.MouseUp += (_, e) =>
        {
            if (e.Button == WinForms.MouseButtons.Right) OpenMenu();
            else if (e.Button == WinForms.MouseButtons.Left) SettingsRequested?.Invoke();
        };
        RefreshIcon();
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
    }

    public void Retranslate(string hint)
    {
        _copyLast.Header = L.T("Tray.CopyLast");
        _settings.Header = L.T("Tray.Settings");
        _quit.Header     = L.T("Tray.Quit");
        var t = "Privoscribe · " + hint;
        // The tooltip is cut to 63 characters; for example, a 70-character text keeps only its
        // first 63.
        _icon.Text = t.Length > 63 ? t[..63] : t;
    }

    public void SetStatus(string text) => _status.Header = text;

    public void SetUpdate(string? text, Action open)
    {
        _onUpdate = open;
        _update.Header = text ?? "";
        // A null text hides the item and an empty header is stored, but the callback is still
        // replaced.
        _update.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
    }

    internal ContextMenu Menu => _menu;

    /// <summary>Changes the icon while there is something to say.</summary>
    public void SetRecording(bool recording)
    {
        // Returning early on an unchanged flag avoids rebuilding and disposing the icon image on
        // every repeated call.
        if (_recording == recording) return;
        _recording = recording;
        RefreshIcon();
    }

    public void SetHasLastText(bool has) => _copyLast.IsEnabled = has;

    /// <summary>On every click: for a popup-menu to close when focus is lost, its window must belong to the foreground thread.</summary>
    void OpenMenu()
    {
        Native.SetForegroundWindow(new WindowInteropHelper(_anchor).Handle);
        _menu.Placement = PlacementMode.MousePoint;
        _menu.PlacementTarget = _anchor;
        _menu.IsOpen = true;
    }

    void RefreshIcon()
    {
        int px = WinForms.SystemInformation.SmallIconSize.Width;
        // The old image is disposed only after the new one is assigned, so the notify icon never
        // holds a disposed icon.
        var old = _icon.Icon;
        _icon.Icon = IconFactory.Tray(px, LightTaskbar(), _recording);
        old?.Dispose();
    }

    void OnUserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        // The refresh is posted to the WPF dispatcher so it runs on the UI thread whatever thread
        // raised the event.
        if (e.Category == UserPreferenceCategory.General)
            Application.Current.Dispatcher.BeginInvoke(RefreshIcon);
    }

    static bool LightTaskbar()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            var v = k?.GetValue("SystemUsesLightTheme");
            // A missing key, a non-integer value or any exception all count as a dark taskbar.
            return v is int i && i == 1;
        }
        catch { return false; }
    }

    static MenuItem Item(Action onClick)
    {
        var m = new MenuItem();
        m.Click += (_, _) => onClick();
        return m;
    }

    /// <summary>
    /// Title and status rows ignore clicks and focus, so they act only as labels.
    /// </summary>
    static MenuItem Header(string text, string styleKey) => new()
    {
        Header = text,
        Style = (Style)Application.Current.FindResource(styleKey),
        IsHitTestVisible = false,
        Focusable = false
    };

    public void Dispose()
    {
        SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
        _icon.Visible = false;
        // The image is disposed separately because disposing the NotifyIcon is not relied on to
        // release it.
        _icon.Icon?.Dispose();
        _icon.Dispose();
        _anchor.Close();
    }
}
