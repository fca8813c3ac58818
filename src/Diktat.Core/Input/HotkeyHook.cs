/*
 * Watches all keyboard input through a low-level hook on its own thread with a message loop,
 * passes each key press and release (plus mouse side buttons from a mouse hook installed on
 * demand) through a shared ChordTracker under one lock, and raises the tracker's results as events
 * queued to the UI dispatcher with BeginInvoke. A callback that returns 1 swallows the input;
 * otherwise it hands it on with CallNextHookEx. Public setters update the tracker under the lock,
 * then resync it with the physical key state and post a private thread message asking the hook
 * thread to add or remove the mouse hook. The constructor blocks until the keyboard hook is
 * installed and throws if that fails; Dispose posts WM_QUIT so the loop ends and unhooks.
 */
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace Diktat.Input;

/// <summary>
/// Eigener WH_KEYBOARD_LL-Hook – statt RegisterHotKey –, weil das <b>Loslassen</b> der
/// Kombination gebraucht wird.
///
/// Threading: Der Hook laeuft auf einem eigenen Thread mit Nachrichtenschleife.
/// Die Chord-Logik laeuft unter einem Lock, Ereignisse gehen per <c>BeginInvoke</c> an den
/// UI-Dispatcher.
///
/// Die Maus-Seitentasten kommen ueber einen WH_MOUSE_LL-Hook, der nur aktiv ist, solange eine
/// Kombi sie nutzt oder eine Aufnahme laeuft.
/// </summary>
internal sealed class HotkeyHook : IDisposable
{
    /// <summary>
    /// ComboDown and ComboUp fire for any chord, queued just before the indexed ChordDown and
    /// ChordUp; all handlers run on the dispatcher's thread.
    /// </summary>
    public event Action? ComboDown, ComboUp;
    public event Action? SpaceInCombo;
    public event Action? OtherKeyInCombo;
    public event Action? Escape;
    /// <summary>Signale je Kombination; der Parameter ist der Index der Kombination in <see cref="Hotkeys"/>.</summary>
    public event Action<int>? ChordDown, ChordUp, ChordSwitched;
    /// <summary>
    /// Raised when a capture is done, cancelled or rejected; the argument is the tracker's
    /// CapturedHotkey read at that moment.
    /// </summary>
    public event Action<Hotkey>? CaptureFinished;

    private const uint WM_QUIT = 0x0012;
    private const uint WM_APP_MOUSEHOOK = 0x8001;   // Maushook an/aus pruefen (an den Hook-Thread)
    private const int WH_MOUSE_LL = 14;
    private const int WM_XBUTTONDOWN = 0x20B, WM_XBUTTONUP = 0x20C;
    private readonly Dispatcher _dispatcher;
    private readonly Native.LowLevelKeyboardProc _keyProc, _mouseProc;   // gehalten, damit der GC sie nicht sammelt
    private readonly Thread _thread;
    private readonly object _gate = new();
    private readonly ChordTracker _tracker = new();

    /// <summary>
    /// Set by the hook thread before the constructor is released; while it is 0, no thread message
    /// is posted.
    /// </summary>
    private uint _threadId;
    /// <summary>
    /// The mouse hook handle is changed only on the hook thread, in SyncMouseHook and after the
    /// loop ends.
    /// </summary>
    private nint _keyHook, _mouseHook;
    /// <summary>
    /// Guarded by _gate; it keeps the mouse hook on during a capture so side buttons can be
    /// recorded.
    /// </summary>
    private bool _captureMode;

    /// <summary>
    /// Returns 0 on WM_QUIT and -1 on error; the loop runs only while the result is positive, so
    /// either ends it.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int GetMessage(out MSG lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

    [DllImport("user32.dll")]
    private static extern bool TranslateMessage(ref MSG lpMsg);

    [DllImport("user32.dll")]
    private static extern nint DispatchMessage(ref MSG lpMsg);

    [DllImport("user32.dll")]
    private static extern bool PostThreadMessage(uint idThread, uint msg, nint wParam, nint lParam);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    public HotkeyHook(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        _keyProc = KeyProc;
        _mouseProc = MouseProc;

        // Lets the constructor wait until the hook thread knows whether installation worked; error
        // carries the Win32 code back.
        using var ready = new ManualResetEventSlim();
        int error = 0;
        _thread = new Thread(() =>
        {
            _threadId = GetCurrentThreadId();
            _keyHook = Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, _keyProc, Native.GetModuleHandle(null), 0);
            // The error code is read right after the failed call, on the same thread.
            if (_keyHook == 0) error = Marshal.GetLastWin32Error();
            ready.Set();
            // On failure the thread ends without a loop and the constructor throws.
            if (_keyHook == 0) return;

            // Low-level hook callbacks are delivered only while the installing thread pumps
            // messages, so this loop must keep running.
            while (GetMessage(out MSG msg, 0, 0, 0) > 0)
            {
                // A zero hwnd marks a thread message posted by RequestMouseHookSync, as opposed to
                // a window message.
                if (msg.hwnd == 0 && msg.message == WM_APP_MOUSEHOOK) SyncMouseHook();
                else { TranslateMessage(ref msg); DispatchMessage(ref msg); }
            }
            if (_mouseHook != 0) Native.UnhookWindowsHookEx(_mouseHook);
            Native.UnhookWindowsHookEx(_keyHook);
        })
        { Name = "keyboard hook", Priority = ThreadPriority.AboveNormal, IsBackground = true };
        _thread.Start();
        ready.Wait();
        if (_keyHook == 0) throw new System.ComponentModel.Win32Exception(error, "Tastatur-Hook fehlgeschlagen");
    }

    public Hotkey Hotkey { get { lock (_gate) return _tracker.Hotkey; } set => SetHotkeys(new[] { value }); }

    /// <summary>Setzt alle Kombinationen; jede ist ein Chord mit eigenem Index fuer
    /// <see cref="ChordDown"/>/<see cref="ChordUp"/>/<see cref="ChordSwitched"/>.</summary>
    public void SetHotkeys(IReadOnlyList<Hotkey> hotkeys)
    {
        // The tracker is updated first so that the resync and the mouse-hook check both see the
        // new combinations.
        lock (_gate) _tracker.SetHotkeys(hotkeys);
        ResyncFromHardware();
        RequestMouseHookSync();
    }
    /// <summary>
    /// Returns a copy taken under the lock, so callers enumerate it without holding _gate.
    /// </summary>
    public IReadOnlyList<Hotkey> Hotkeys { get { lock (_gate) return _tracker.Hotkeys.ToList(); } }

    public bool CaptureEscape { get { lock (_gate) return _tracker.CaptureEscape; } set { lock (_gate) _tracker.CaptureEscape = value; } }

    public void BeginCapture() { lock (_gate) { _tracker.BeginCapture(); _captureMode = true; } RequestMouseHookSync(); }
    public void CancelCapture() { lock (_gate) { if (!_captureMode) return; _tracker.EndCapture(); _captureMode = false; } RequestMouseHookSync(); }

    /// <summary>Ist die Kombination mit dem Index <paramref name="chord"/> gerade physisch gedrueckt?</summary>
    public bool IsHeldPhysically(int chord = 0)
    {
        Hotkey hk;
        // An out-of-range index is clamped, e.g. chord 5 with two combinations checks index 1.
        lock (_gate) hk = _tracker.Hotkeys[Math.Clamp(chord, 0, _tracker.Hotkeys.Count - 1)];
        // Every modifier must be down on at least one side; the first one that is not makes the
        // result false.
        foreach (Mods m in Hotkey.Each(hk.Modifiers))
            if (m switch
            {
                Mods.Ctrl => Native.IsDown((int)Vk.LeftCtrl) || Native.IsDown((int)Vk.RightCtrl),
                Mods.Alt => Native.IsDown((int)Vk.LeftAlt) || Native.IsDown((int)Vk.RightAlt),
                Mods.Shift => Native.IsDown((int)Vk.LeftShift) || Native.IsDown((int)Vk.RightShift),
                _ => Native.IsDown((int)Vk.LeftWin) || Native.IsDown((int)Vk.RightWin),
            })
            { } else return false;
        return hk.IsModifierOnly || Native.IsDown(hk.Key);
    }

    /// <summary>Gleicht den intern gemerkten Tastenzustand an die reale Hardware an.</summary>
    public void ResyncFromHardware()
    {
        // The whole call runs under the lock: it reads both sides of each modifier plus whichever
        // non-modifier keys of all combinations are held now.
        lock (_gate) _tracker.Resync(
            Native.IsDown((int)Vk.LeftCtrl), Native.IsDown((int)Vk.RightCtrl),
            Native.IsDown((int)Vk.LeftAlt), Native.IsDown((int)Vk.RightAlt),
            Native.IsDown((int)Vk.LeftShift), Native.IsDown((int)Vk.RightShift),
            Native.IsDown((int)Vk.LeftWin), Native.IsDown((int)Vk.RightWin),
            _tracker.Hotkeys.Where(h => !h.IsModifierOnly).Select(h => h.Key).Distinct()
                .Where(Native.IsDown).ToList());
    }

    // --- Hook-Callback (Hook-Thread) -------------------------------------------------

    private nint KeyProc(int nCode, nint wParam, nint lParam)
    {
        // Negative codes must be passed on untouched, as the hook contract requires.
        if (nCode < 0) return Native.CallNextHookEx(_keyHook, nCode, wParam, lParam);
        var h = Marshal.PtrToStructure<Native.KBDLLHOOKSTRUCT>(lParam);
        // Input sent by this program carries the tag, so the injected mask key below is not fed
        // back into the tracker.
        if (h.dwExtraInfo == Native.OurInputTag)
            return Native.CallNextHookEx(_keyHook, nCode, wParam, lParam);   // eigene Eingaben durchlassen
        int msg = (int)wParam;
        bool down = msg is Native.WM_KEYDOWN or Native.WM_SYSKEYDOWN;
        bool up = msg is Native.WM_KEYUP or Native.WM_SYSKEYUP;
        if (!down && !up) return Native.CallNextHookEx(_keyHook, nCode, wParam, lParam);
        // Only press and release messages reach the tracker; a true result swallows the key.
        return Apply((int)h.vkCode, down) ? 1 : Native.CallNextHookEx(_keyHook, nCode, wParam, lParam);
    }

    /// <summary>Die Maustasten-Seite: WM_XBUTTON → Key-Code 5/6 → <see cref="Apply"/>.</summary>
    private nint MouseProc(int nCode, nint wParam, nint lParam)
    {
        int msg = (int)wParam;
        if (nCode >= 0 && msg is WM_XBUTTONDOWN or WM_XBUTTONUP)
        {
            var h = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
            // The high word of mouseData names the side button: 1 maps to Mouse4 (5), 2 to Mouse5
            // (6), and anything else is ignored.
            int key = (int)(h.mouseData >> 16) switch { 1 => Hotkey.Mouse4, 2 => Hotkey.Mouse5, _ => 0 };
            if (key != 0 && h.dwExtraInfo != Native.OurInputTag && Apply(key, msg == WM_XBUTTONDOWN))
                return 1;   // schlucken
        }
        return Native.CallNextHookEx(_mouseHook, nCode, wParam, lParam);
    }

    /// <summary>Fuehrt ein Tasten- oder Maustastenereignis durch den <see cref="ChordTracker"/> und
    /// meldet die Ergebnisse an den UI-Dispatcher. Liefert, ob das Ereignis geschluckt wird.</summary>
    private bool Apply(int vk, bool down)
    {
        Hotkey? captured = null;
        ChordDecision d;
        bool finished = false;
        // Capture end is detected and _captureMode cleared in the same lock as the tracker update,
        // so SyncMouseHook never sees a stale mode.
        lock (_gate)
        {
            d = _tracker.OnInput(vk, down);
            foreach (var e in d.Events)
                if (e is ChordEvent.CaptureDone or ChordEvent.CaptureCancelled or ChordEvent.CaptureRejected)
                {
                    captured = _tracker.CapturedHotkey;
                    finished = true;
                    _captureMode = false;
                }
        }

        // The mask key is sent after the lock is released; it comes back through KeyProc tagged
        // and is passed on unchanged.
        if (d.InjectMask)
        {
            // Nicht belegte Taste 0xE8 druecken und loslassen.
            Native.Send(new[] { Native.Key(0xE8, false), Native.Key(0xE8, true) });
        }
        foreach (var s in d.Signals)
        {
            switch (s.Event)
            {
                case ChordEvent.ChordDown: Post(ComboDown); Post(ChordDown, s.Chord); break;
                case ChordEvent.ChordUp: Post(ComboUp); Post(ChordUp, s.Chord); break;
                case ChordEvent.ChordSwitched: Post(ChordSwitched, s.Chord); break;
                case ChordEvent.SpaceInChord: Post(SpaceInCombo); break;
                case ChordEvent.OtherKeyInChord: Post(OtherKeyInCombo); break;
                case ChordEvent.Escape: Post(Escape); break;
            }
        }

        if (finished)
        {
            // The handler is copied first so the queued call uses the subscribers present at this
            // moment.
            var handler = CaptureFinished;
            if (handler != null) _dispatcher.BeginInvoke(() => handler(captured!));
            // The capture has ended, so the mouse hook may no longer be needed.
            RequestMouseHookSync();   // Maushook ggf. wieder aus
        }
        return d.Swallow;
    }

    private void Post(Action? handler)
    {
        // BeginInvoke only queues the call, so the hook callback returns without waiting for UI
        // handlers.
        if (handler != null) _dispatcher.BeginInvoke(handler);
    }
    private void Post(Action<int>? handler, int chord)
    {
        if (handler != null) _dispatcher.BeginInvoke(() => handler(chord));
    }

    // --- Maushook an/aus --------------------------------------------------------------

    /// <summary>Bittet den Hook-Thread, den Maushook an den aktuellen Zustand anzupassen.</summary>
    private void RequestMouseHookSync()
    {
        if (_threadId != 0) PostThreadMessage(_threadId, WM_APP_MOUSEHOOK, 0, 0);
    }

    /// <summary>Laeuft eine Aufnahme oder nutzt eine Kombi eine Maustaste → Maushook an, sonst aus.
    /// Wird auf dem Hook-Thread aufgerufen.</summary>
    private void SyncMouseHook()
    {
        bool need;
        // The need is decided under the lock, but hooks are added or removed outside it, on the
        // hook thread that pumps their messages.
        lock (_gate) need = _captureMode || _tracker.Hotkeys.Any(h => h.IsMouse);
        if (need && _mouseHook == 0)
            _mouseHook = Native.SetWindowsHookEx(WH_MOUSE_LL, _mouseProc, Native.GetModuleHandle(null), 0);
        else if (!need && _mouseHook != 0)
        {
            Native.UnhookWindowsHookEx(_mouseHook);
            _mouseHook = 0;
        }
    }

    public void Dispose()
    {
        if (_threadId != 0) PostThreadMessage(_threadId, WM_QUIT, 0, 0);
        // Waits at most one second; if the thread has not finished, Dispose returns anyway, and
        // being a background thread it does not keep the process alive.
        _thread.Join(1000);
    }

    /// <summary>
    /// The layout matches the Win32 MSG structure that GetMessage fills.
    /// </summary>
    private struct MSG
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public Native.POINT pt;
    }

    /// <summary>
    /// The layout matches the Win32 low-level mouse hook structure; mouseData's high word carries
    /// the X button number.
    /// </summary>
    private struct MSLLHOOKSTRUCT
    {
        public Native.POINT pt;
        public uint mouseData;
        public uint flags;
        public uint time;
        public nint dwExtraInfo;
    }
}
