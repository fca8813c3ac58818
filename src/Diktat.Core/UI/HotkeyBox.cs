using System.Windows.Controls;
using Diktat.Input;

namespace Diktat.UI;

/// <summary>
/// Shows a hotkey and, when clicked, records a new one through the keyboard hook, which sees
/// combinations (Win, side buttons) that WPF's own key events never get.
/// </summary>
internal sealed class HotkeyBox : Button
{
    private HotkeyHook? _hook;
    private Hotkey _value = Hotkey.Default;

    /// <summary>Raised only for a capture that ended with a valid hotkey.</summary>
    public event Action<Hotkey>? Changed;

    public bool IsCapturing { get; private set; }
    public string CapturePrompt { get; set; } = "…";
    public bool GermanNames { get; set; }

    /// <summary>Every assignment redraws, so re-assigning the same value follows a new language.</summary>
    public Hotkey Value
    {
        get => _value;
        set { _value = value; Content = IsCapturing ? CapturePrompt : value.DisplayIn(GermanNames); }
    }

    public void Attach(HotkeyHook hook, Hotkey value)
    {
        _hook = hook;
        hook.CaptureFinished += OnCaptureFinished;
        Value = value;
    }

    protected override void OnClick()
    {
        base.OnClick();
        if (_hook is null || IsCapturing) return;
        IsCapturing = true;
        _hook.BeginCapture();
        Value = _value;
    }

    public void Cancel()
    {
        if (!IsCapturing) return;
        IsCapturing = false;
        _hook!.CancelCapture();
        Value = _value;
    }

    private void OnCaptureFinished(Hotkey? captured)
    {
        // The hook is shared, so a capture another box started is none of this one's business.
        if (!IsCapturing) return;
        IsCapturing = false;
        Value = captured ?? _value;
        if (captured is not null) Changed?.Invoke(captured);
    }
}
