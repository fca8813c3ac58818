/*
 * Shows a small topmost status pill that never takes focus, in one of three visible modes:
 * listening with an animated level meter, processing with a travelling wave, or a timed text
 * message. Each Show method sets the mode, fades the bar canvas and message in or out, toggles the
 * hands-free buttons and calls Appear. Appear starts per-frame rendering, shows and places the
 * window on first display, and animates opacity, offset, scale and width. HideAnimated reverses
 * this and, when its fade completes while the mode is still hidden, stops rendering and hides the
 * window.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Diktat.Input;

namespace Diktat.UI;

/// <summary>
/// Non-activating status pill. WS_EX_NOACTIVATE|WS_EX_TOOLWINDOW|WS_EX_TRANSPARENT, topmost.
/// Hands-free adds clickable Cancel/Stop and drops WS_EX_TRANSPARENT.
/// 13 bars, redrawn once per rendered frame.
/// </summary>
public partial class PillWindow : Window
{
    /// <summary>
    /// 13 bars 3 wide with 3-unit gaps span 12*6 + 3 = 75 units, and bar heights range from 3 to
    /// 24.
    /// </summary>
    private const int BarCount = 13;
    private const double BarWidth = 3, BarGap = 3, BarMin = 3, BarMax = 24;
    internal const double MessageMaxWidth = 780, MessageFontSize = 12.5;
    private const double WidthListening = 112, WidthHandsFree = 176, WidthProcessing = 112;

    private enum Mode { Hidden, Listening, Processing, Message }

    /// <summary>
    /// The message timer and the hide completion both read this, so events that arrive after a
    /// newer Show call are ignored.
    /// </summary>
    private Mode _mode = Mode.Hidden;
    /// <summary>
    /// Set by ShowListening and read once per frame, only in Listening mode, where it is clamped to
    /// 0..1.
    /// </summary>
    private Func<float>? _level;
    private bool _rendering;
    /// <summary>
    /// Zero until SourceInitialized; style changes and placement are skipped while it is zero.
    /// </summary>
    private nint _hwnd;

    // Frozen brushes, made once and shared by every bar.
    private static SolidColorBrush Freeze(SolidColorBrush b) { b.Freeze(); return b; }
    private static readonly SolidColorBrush WhiteBars = Freeze(new SolidColorBrush(Color.FromArgb(242, 255, 255, 255)));
    private static readonly SolidColorBrush AccentBars = Freeze(new SolidColorBrush(Color.FromArgb(255, 0x8C, 0xAE, 0xFF)));

    internal void SetAccent(bool accent)
    {
        foreach (var bar in _bars) bar.Fill = accent ? AccentBars : WhiteBars;
    }
    internal bool SkipPlacement { get; set; }

    private readonly Rectangle[] _bars = new Rectangle[BarCount];
    /// <summary>
    /// _height is each bar's smoothed height in 0..1; _speed and _phase give each bar its own sine
    /// breathing so the bars do not move in lockstep.
    /// </summary>
    private readonly double[] _height = new double[BarCount];
    private readonly double[] _speed = new double[BarCount];
    private readonly double[] _phase = new double[BarCount];
    private readonly DispatcherTimer _messageTimer = new();
    private readonly DateTime _t0 = DateTime.UtcNow;

    /// <summary>Hands-free controls. Only clickable while listening hands-free.</summary>
    public event Action? CancelClicked;
    public event Action? StopClicked;

    public PillWindow()
    {
        InitializeComponent();
        // A fixed seed gives the same per-bar speeds (5.5 to 11.5) and phases on every run.
        var rnd = new Random(7);
        for (var i = 0; i < BarCount; i++)
        {
            var r = new Rectangle
            {
                Width = BarWidth,
                Height = BarMin,
                RadiusX = 1.5,
                RadiusY = 1.5,
                Fill = WhiteBars
            };
            Canvas.SetLeft(r, i * (BarWidth + BarGap));
            // Bars start vertically centred: (24 - 3) / 2 = 10.5.
            Canvas.SetTop(r, (BarMax - BarMin) / 2);
            Bars.Children.Add(r);
            _bars[i] = r;
            _speed[i] = 5.5 + rnd.NextDouble() * 6;
            _phase[i] = rnd.NextDouble() * Math.PI * 2;
        }

        // The mode check keeps a late tick from hiding a pill that has since switched to another
        // mode.
        _messageTimer.Tick += (_, _) =>
        {
            _messageTimer.Stop();
            if (_mode == Mode.Message) HideAnimated();
        };

        CancelButton.Click += (_, _) => CancelClicked?.Invoke();
        StopButton.Click += (_, _) => StopClicked?.Invoke();

        // Extended styles need a native handle, so they are applied here. WS_EX_TRANSPARENT lets
        // mouse clicks pass through until the hands-free controls turn it off.
        SourceInitialized += (_, _) =>
        {
            _hwnd = new WindowInteropHelper(this).Handle;
            var ex = Native.GetWindowLong(_hwnd, Native.GWL_EXSTYLE);
            ex |= Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW | Native.WS_EX_TRANSPARENT;
            Native.SetWindowLong(_hwnd, Native.GWL_EXSTYLE, ex);
        };
    }

    public void ShowListening(Func<float> level, bool handsFree)
    {
        _level = level;
        _mode = Mode.Listening;
        _messageTimer.Stop();
        Fade(Message, 0);
        Fade(Bars, 1);
        SetHandsFreeChrome(handsFree);
        Appear(handsFree ? WidthHandsFree : WidthListening);
    }

    public void SetHandsFree()
    {
        // Only upgrades a listening pill; in any other mode the call does nothing.
        if (_mode != Mode.Listening) return;
        SetHandsFreeChrome(true);
        AnimateWidth(WidthHandsFree);
    }

    public void ShowProcessing()
    {
        _mode = Mode.Processing;
        _messageTimer.Stop();
        SetHandsFreeChrome(false);
        Fade(Message, 0);
        // The bars stay partly visible at 0.55 opacity while OnFrame draws the processing wave.
        Fade(Bars, 0.55);
        Appear(WidthProcessing);
    }

    public void SetButtonTips(string cancel, string stop)
    {
        CancelButton.ToolTip = cancel;
        StopButton.ToolTip = stop;
    }

    public void ShowMessage(string text, int milliseconds = 2200)
    {
        _mode = Mode.Message;
        SetHandsFreeChrome(false);
        Message.Text = text;
        // Unbounded measuring gives the text's natural width. The pill becomes that width, rounded
        // up, plus 40: e.g. 200.3 gives 241.
        Message.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Fade(Bars, 0);
        Fade(Message, 1);
        Appear(Math.Ceiling(Message.DesiredSize.Width) + 40);
        _messageTimer.Stop();
        // Restarting with the new interval gives each message its full duration, even if another
        // message was showing.
        _messageTimer.Interval = TimeSpan.FromMilliseconds(milliseconds);
        _messageTimer.Start();
    }

    public void HideAnimated()
    {
        // The early return makes repeated hides harmless and avoids starting a second fade.
        if (_mode == Mode.Hidden) return;
        _mode = Mode.Hidden;
        _messageTimer.Stop();
        SetHandsFreeChrome(false);
        var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
        var dur = TimeSpan.FromMilliseconds(170);
        var fade = new DoubleAnimation(0, dur) { EasingFunction = ease };
        // If a Show call arrives during the 170 ms fade, the mode is no longer Hidden and the
        // window stays up and rendering.
        fade.Completed += (_, _) => { if (_mode != Mode.Hidden) return; StopRendering(); Hide(); };
        Pill.BeginAnimation(OpacityProperty, fade);
        PillShift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(6, dur) { EasingFunction = ease });
        PillScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.96, dur) { EasingFunction = ease });
        PillScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.96, dur) { EasingFunction = ease });
    }

    private void Appear(double width)
    {
        // The pill counts as hidden if the window is not shown or a fade-out has brought it near
        // zero opacity; only then does it get the full entrance animation.
        var hiddenBefore = !IsVisible || Pill.Opacity < 0.01;
        StartRendering();
        if (!IsVisible)
        {
            // Placement follows Show because the handle it needs is set in SourceInitialized,
            // which is raised on first display.
            Show();
            PlaceOnActiveMonitor();
            PlaceOnActiveMonitor();
        }
        if (hiddenBefore)
        {
            // Width is set, not animated, so a mode change can never stall behind a stale animation.
            Pill.BeginAnimation(WidthProperty, null);
            Pill.Width = width;
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var dur = TimeSpan.FromMilliseconds(220);
            Pill.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, dur) { EasingFunction = ease });
            PillShift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(10, 0, dur) { EasingFunction = ease });
            PillScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.92, 1, dur) { EasingFunction = ease });
            PillScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.92, 1, dur) { EasingFunction = ease });
        }
        else
        {
            // If the pill is already visible, any partial fade-out is undone from the current
            // values within 120 ms, and only the width change is animated.
            Pill.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(120)));
            PillShift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(120)));
            PillScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(120)));
            PillScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(120)));
            AnimateWidth(width);
        }
    }

    private void AnimateWidth(double width)
    {
        var dur = TimeSpan.FromMilliseconds(240);
        var d = new DoubleAnimation(width, dur) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        Pill.BeginAnimation(WidthProperty, d);
    }

    private void SetHandsFreeChrome(bool on)
    {
        Fade(CancelButton, on ? 1 : 0);
        Fade(StopButton, on ? 1 : 0);
        CancelButton.IsHitTestVisible = on;
        StopButton.IsHitTestVisible = on;
        // Click-through is on exactly when the buttons are hidden, so clicks reach the windows
        // below except in hands-free mode.
        SetClickThrough(!on);
    }

    private void SetClickThrough(bool on)
    {
        // Without a handle there is nothing to change; the styles set in SourceInitialized already
        // include WS_EX_TRANSPARENT.
        if (_hwnd == 0) return;
        var ex = Native.GetWindowLong(_hwnd, Native.GWL_EXSTYLE);
        ex = on ? ex | Native.WS_EX_TRANSPARENT : ex & ~Native.WS_EX_TRANSPARENT;
        Native.SetWindowLong(_hwnd, Native.GWL_EXSTYLE, ex);
    }

    private static void Fade(UIElement element, double to)
    {
        element.BeginAnimation(OpacityProperty, new DoubleAnimation(to, TimeSpan.FromMilliseconds(160)));
    }

    private void PlaceOnActiveMonitor()
    {
        if (_hwnd == 0 || SkipPlacement) return;
        // Active monitor = the foreground window's, else the one under the cursor.
        var fg = Native.GetForegroundWindow();
        nint monitor;
        if (fg != 0)
        {
            monitor = Native.MonitorFromWindow(fg, Native.MONITOR_DEFAULTTONEAREST);
        }
        else
        {
            Native.GetCursorPos(out var cursor);
            monitor = Native.MonitorFromPoint(cursor, Native.MONITOR_DEFAULTTONEAREST);
        }
        var info = new Native.MONITORINFO { cbSize = Marshal.SizeOf<Native.MONITORINFO>() };
        if (!Native.GetMonitorInfo(monitor, ref info)) return;

        // Width/Height are in device-independent units; SetWindowPos wants device pixels,
        // so scale by the monitor's DPI.
        var dpi = Native.GetDpiForMonitor(monitor, 0, out var dpiX, out _) == 0 ? dpiX / 96.0 : 1.0;
        // GetDpiForMonitor returns 0 on success; otherwise the factor is 1. E.g. at 144 DPI the
        // factor is 1.5, so a window 176 units wide becomes 264 device pixels.
        var w = (int)Math.Round(Width * dpi);
        var h = (int)Math.Round(Height * dpi);
        var work = info.rcWork;
        // Centres the window in the work area, which excludes the taskbar, and puts it on the
        // bottom edge. E.g. for a work area 0..1920 and w = 264, x is 828.
        var x = work.Left + (work.Right - work.Left - w) / 2;
        var y = work.Bottom - h;
        Native.SetWindowPos(_hwnd, Native.HWND_TOPMOST, x, y, w, h, Native.SWP_NOACTIVATE);
    }

    private void StartRendering()
    {
        // The guard stops the handler from being attached twice, which would run OnFrame twice per
        // frame.
        if (_rendering) return;
        _rendering = true;
        CompositionTarget.Rendering += OnFrame; // raised once per rendered frame
    }

    private void StopRendering()
    {
        if (!_rendering) return;
        _rendering = false;
        CompositionTarget.Rendering -= OnFrame;
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        var t = (DateTime.UtcNow - _t0).TotalSeconds;
        // Raising the clamped level to the power 0.85 lifts quiet input: 0.3 becomes about 0.36.
        // Outside Listening mode the level is 0, so the bars settle to the idle ripple.
        var level = _mode == Mode.Listening ? Math.Pow(Math.Clamp(_level?.Invoke() ?? 0f, 0f, 1f), 0.85) : 0.0;
        const double mid = (BarCount - 1) / 2.0;
        for (var i = 0; i < BarCount; i++)
        {
            double target;
            double lerp;
            if (_mode == Mode.Processing)
            {
                // Targets between 0.14 and 0.30 travel across the bars as t advances, eased by a
                // fixed 0.22 per frame.
                target = 0.14 + 0.16 * (0.5 + 0.5 * Math.Sin(t * 7 - i * 0.62));
                lerp = 0.22;
            }
            else
            {
                // Tallest in the middle, lower toward both ends.
                var offset = (i - mid) / mid;
                // With 13 bars, mid is 6: the end bars (offset ±1) get a shape of 0.38 and the
                // centre bar gets 1.
                var shape = 1 - 0.62 * Math.Pow(Math.Abs(offset), 1.5);
                var breath = 0.58 + 0.42 * Math.Sin(t * _speed[i] + _phase[i]);
                // The idle ripple (0.05 to 0.08) is a floor, so the bars never go flat in silence.
                // In Message mode the level is 0 and only the ripple shows.
                target = Math.Max(0.05 + 0.03 * (0.5 + 0.5 * Math.Sin(t * 2.4 + i * 0.5)), level * shape * breath);
                // Bars rise by half the remaining gap per frame and fall by 0.16, so peaks jump up
                // quickly and decay smoothly.
                lerp = target > _height[i] ? 0.5 : 0.16;
            }
            _height[i] += (target - _height[i]) * lerp;
            // Maps the 0..1 height to 3..24 units: 0.5 gives 13.5, placed at (24 - 13.5) / 2 =
            // 5.25 to stay centred.
            var h = BarMin + _height[i] * (BarMax - BarMin);
            _bars[i].Height = h;
            Canvas.SetTop(_bars[i], (BarMax - h) / 2);
        }
    }
}
