namespace Diktat.Input;

/// <summary>What the chord did to one raw keyboard transition. Everything the service needs to
/// act is here, so the state machine and the Win32 hook never see each other's types.</summary>
internal readonly record struct ChordSignal(ChordEvent Event, int Chord);

/// <summary>What to do with the key that produced the signals. The tracker decides; the hook obeys.</summary>
internal readonly record struct ChordDecision(bool Swallow, bool InjectMask,
                                              IReadOnlyList<ChordSignal> Signals)
{
    /// <summary>
    /// This is shared and immutable, and returned whenever nothing happened, so callers must not
    /// rely on reference identity for anything else.
    /// </summary>
    public static readonly ChordDecision Pass = new(false, false, Array.Empty<ChordSignal>());

    /// <summary>The events alone, for callers that do not act on chords.</summary>
    public IReadOnlyList<ChordEvent> Events => Signals.Select(s => s.Event).ToList();
}

/// <summary>
/// The one place that knows which keys are pressed. The raw key-down/key-up stream from the
/// low-level hook is the single source of truth, and the Win32 side effects a chord implies
/// (masking Win and Alt, swallowing keys that belong to the chord) fall out of the same decision.
///
/// The up side must undo everything the down side did. A one-sided suppression is what eats a
/// click: swallowing WM_KEYDOWN while letting WM_KEYUP through (or the reverse) hands the message
/// queue a stray half of a keystroke, and the next click arrives as a message nobody owns.
/// </summary>
internal sealed class ChordTracker
{
    /// <summary>
    /// The user's hold chords, sharing one progress machine. Never empty: it starts with the
    /// default chord and SetHotkeys refills it with the default when given nothing.
    /// </summary>
    private readonly List<Hotkey> _chords = new() { Hotkey.Default };
    /// <summary>
    /// -1 means no chord. Any other value indexes _chords and is valid only until the next
    /// SetHotkeys.
    /// </summary>
    private int _active = -1;

    /// <summary>
    /// The first chord. Kept for callers that configure a single hotkey and read back how the
    /// tracker interpreted it.
    /// </summary>
    public Hotkey Hotkey
    {
        get => _chords[0];
        set => SetHotkeys(new[] { value });
    }

    /// <summary>Every registered chord, in the order they were set. Stable order is what keeps
    /// score ties — and with them the whole decision — independent of lookup order.</summary>
    public IReadOnlyList<Hotkey> Hotkeys => _chords;

    /// <summary>
    /// Replaces the registered chords. Empty means the default, not "listen for nothing" —
    /// the trigger must stay usable.
    /// </summary>
    public void SetHotkeys(IEnumerable<Hotkey> hotkeys)
    {
        _chords.Clear();
        _chords.AddRange(hotkeys);
        // An empty input, for example a cleared setting, falls back to the default chord, so index
        // 0 always exists.
        if (_chords.Count == 0) _chords.Add(Hotkey.Default);
        // The indices refer to the old list, so any active chord is dropped rather than remapped.
        _active = -1;
    }

    /// <summary>
    /// Whether a lone Escape, pressed while no chord is held, is swallowed and reported as an
    /// Escape event instead of passing through as ordinary key traffic.
    /// </summary>
    public bool CaptureEscape { get; set; }

    /// <summary>True while a hold chord is stateful.</summary>
    public bool IsActive => _active >= 0;

    /// <summary>Which registered chord is active, or -1.</summary>
    public int ActiveChord => _active;

    /// <summary>The chord the last capture accepted, or null if it was cancelled or rejected.</summary>
    public Hotkey? CapturedHotkey { get; private set; }

    // Which physical side is down. Tracked rather than inferred from Control.ModifierKeys,
    // which answers "Ctrl" and loses the difference between Left Ctrl and Right Ctrl.
    private bool _lctrl, _rctrl, _lalt, _ralt, _lshift, _rshift, _lwin, _rwin;

    /// <summary>
    /// Ordinary virtual keys currently down. Modifiers are tracked in the side flags instead.
    /// </summary>
    private readonly HashSet<int> _keysDown = new();

    /// <summary>
    /// Keys whose key-up the hook must not deliver. Each entry is a key-down that was swallowed;
    /// the matching key-up has to be swallowed with it, or the application sees a release for a
    /// press it never saw.
    /// </summary>
    private readonly HashSet<int> _swallowUp = new();

    /// <summary>The modifiers physically down right now, in mask bits.</summary>
    public Mods HeldMods
    {
        get
        {
            var m = Mods.None;
            if (_lctrl || _rctrl) m |= Mods.Ctrl;
            if (_lalt || _ralt) m |= Mods.Alt;
            if (_lshift || _rshift) m |= Mods.Shift;
            if (_lwin || _rwin) m |= Mods.Win;
            return m;
        }
    }

    /// <summary>
    /// Whether every modifier of the chord — and its trigger key, if it has one — is down.
    /// </summary>
    public bool Held(int i)
    {
        var h = _chords[i];
        bool mods = (HeldMods & h.Modifiers) == h.Modifiers;
        // A modifier-only chord ignores _keysDown. Extra ordinary keys being held does not end it.
        return h.IsModifierOnly ? mods : mods && _keysDown.Contains(h.Key);
    }

    /// <summary>
    /// Reconciles the tracked state with what Windows reports. Drops the active chord if it is
    /// no longer held, and otherwise picks the most specific chord that is held now.
    /// </summary>
    public void Resync(bool lctrl, bool rctrl, bool lalt, bool ralt, bool lshift, bool rshift,
                       bool lwin, bool rwin, IEnumerable<int> keysDown)
    {
        _lctrl = lctrl; _rctrl = rctrl; _lalt = lalt; _ralt = ralt; _lshift = lshift; _rshift = rshift;
        _lwin = lwin; _rwin = rwin;

        _keysDown.Clear();
        foreach (int k in keysDown) _keysDown.Add(k);

        // The active chord survives a resync as long as it is still held, even if a higher-scoring
        // chord is now held as well. The best chord is picked only when nothing is active.
        if (_active >= 0 && !Held(_active)) _active = -1;
        if (_active < 0)
        {
            for (int i = 0; i < _chords.Count; i++)
                if (Held(i) && (_active < 0 || Score(_chords[i]) > Score(_chords[_active])))
                    _active = i;
        }
    }

    /// <summary>
    /// A key-down or key-up from the hook. The returned decision says whether the key was
    /// consumed — suppressed before it reaches the application — and whether the hook must
    /// inject a masking Ctrl press first.
    ///
    /// Takes raw values rather than the hook's KBDLLHOOKSTRUCT so the state machine can be
    /// driven directly; the hook is one caller among equals.
    /// </summary>
    public ChordDecision OnInput(int vk, bool down)
    {
        // Capture runs ahead of the chord machine. While a hotkey is being recorded, completing
        // one must not begin a dictation.
        if (_capturing) return Capture(vk, down);

        var events = new List<ChordSignal>(1);
        bool swallow = false, mask = false;
        var keyMod = Hotkey.ModOf(vk);

        if (down)
        {
            // Key auto-repeat delivers the same key again. Tracking must not react: the second
            // delivery must not complete a chord a second time.
            bool repeat = false;
            // Modifiers are kept in the side flags, never in _keysDown. Because of that, a repeat
            // is only detected for ordinary keys.
            if (keyMod != Mods.None) SetMod(vk, true);
            else repeat = !_keysDown.Add(vk);

            int completed = Completed(vk, keyMod, repeat);

            if (_active < 0)
            {
                if (completed >= 0)
                {
                    // The chord is known now: it becomes active, and a chord with Win or Alt
                    // asks the hook for a mask.
                    _active = completed;
                    // The mask is requested only on the transition into a chord. A plain trigger
                    // repeat later does not ask for another mask.
                    mask = NeedsMask(_chords[completed].Modifiers);
                    events.Add(new ChordSignal(ChordEvent.ChordDown, completed));
                    // The trigger itself triggers. An ordinary key completes the chord only as
                    // its last piece, so its own press is swallowed; a modifier chord completes
                    // on a modifier's press, which must go through.
                    if (!_chords[completed].IsModifierOnly)
                    {
                        // The key is recorded so that its key-up is swallowed later. Without it,
                        // the application would get a release for a press it never saw.
                        _swallowUp.Add(vk);
                        swallow = true;
                    }
                }
                else if (keyMod == Mods.None && _swallowUp.Contains(vk) && IsTrigger(vk))
                {
                    swallow = true;
                }
                // A lone Escape, when the application asks for it, is reported and kept from
                // the foreground window. The up half must go too, or the queue sees a release
                // for a press it dropped.
                else if (vk == (int)Vk.Escape && CaptureEscape)
                {
                    _swallowUp.Add(vk);
                    swallow = true;
                    events.Add(new ChordSignal(ChordEvent.Escape, -1));
                }
            }
            else
            {
                // A chord that extends the held one (ctrl+win inside win) takes over.
                var held = _chords[_active];
                // The chord can only switch to one that contains every modifier of the held chord
                // and keeps the same trigger key. A completion that is not a superset of the held
                // chord is treated as an ordinary extra key.
                if (completed >= 0 && completed != _active && Extends(_chords[completed], held))
                {
                    _active = completed;
                    mask = NeedsMask(_chords[completed].Modifiers);
                    events.Add(new ChordSignal(ChordEvent.ChordSwitched, completed));
                    if (!_chords[completed].IsModifierOnly)
                    {
                        _swallowUp.Add(vk);
                        swallow = true;
                    }
                }
                else if (keyMod != Mods.None)
                {
                    // A modifier the held chord does not use is another key in the chord.
                    if (!held.Modifiers.HasFlag(keyMod))
                        events.Add(new ChordSignal(ChordEvent.OtherKeyInChord, _active));
                }
                // A repeat of the trigger key is the same continuous state, not a new key.
                else if (!held.IsModifierOnly && vk == held.Key)
                {
                    // The repeat is swallowed only when the original press was swallowed.
                    // Otherwise the press and its repeats would reach the application unevenly.
                    if (_swallowUp.Contains(vk)) swallow = true;
                }
                // Space pressed inside a chord that does not use it is consumed, press and
                // release both, and reported on its own.
                else if (vk == (int)Vk.Space && !held.UsesSpace)
                {
                    _swallowUp.Add(vk);
                    swallow = true;
                    events.Add(new ChordSignal(ChordEvent.SpaceInChord, _active));
                }
                else
                {
                    events.Add(new ChordSignal(ChordEvent.OtherKeyInChord, _active));
                }
            }
        }
        else
        {
            if (keyMod != Mods.None) SetMod(vk, false);
            else _keysDown.Remove(vk);

            // The chord ends as soon as any of its parts comes up, whether a modifier or the
            // trigger key. Other keys coming up leave it active.
            if (_active >= 0 && !Held(_active))
            {
                events.Add(new ChordSignal(ChordEvent.ChordUp, _active));
                _active = -1;
            }

            // The release half of anything swallowed on the press half. Without this, the
            // application gets an orphan key-up for a key it never saw go down.
            if (_swallowUp.Remove(vk)) swallow = true;
        }

        // Returning the shared Pass avoids allocating a decision for the common case of unrelated
        // traffic.
        return (events.Count > 0 || swallow || mask)
            ? new ChordDecision(swallow, mask, events)
            : ChordDecision.Pass;
    }

    /// <summary>Starts recording a new hotkey. Every key pressed from now on is swallowed until all keys are released.</summary>
    public void BeginCapture()
    {
        _capturing = true;
        _capturePeakMods = Mods.None;
        _captureKey = 0;
        _captureAnyDown = false;
        _captureHeld.Clear();
        CapturedHotkey = null;
    }

    public void EndCapture() => _capturing = false;

    /// <summary>The most specific chord this key-down completes, or -1.</summary>
    private int Completed(int vk, Mods mod, bool repeat)
    {
        int best = -1;
        for (int i = 0; i < _chords.Count; i++)
        {
            var c = _chords[i];
            bool done = c.IsModifierOnly
                ? mod != Mods.None && (HeldMods & c.Modifiers) == c.Modifiers
                : mod == Mods.None && vk == c.Key && !repeat && HeldMods == c.Modifiers;
            // Strict greater-than keeps the earlier chord on a tie, which makes the registration
            // order decide ties. For example, Ctrl+Win scores 4, Win+H scores 3 and Ctrl+Win+H
            // scores 5.
            if (done && (best < 0 || Score(c) > Score(_chords[best]))) best = i;
        }
        return best;
    }

    /// <summary>Whether a key is the trigger key of some ordinary chord.</summary>
    private bool IsTrigger(int vk) =>
        _chords.Any(h => !h.IsModifierOnly && h.Key == vk);

    /// <summary>More specific chords win: every modifier counts, and a trigger key beats none.</summary>
    private static int Score(Hotkey h) => 2 * Hotkey.CountMods(h.Modifiers) + (h.IsModifierOnly ? 0 : 1);

    /// <summary>
    /// A chord that starts like the one in hand but has more on it — Win held, then Ctrl+Win —
    /// takes over.
    /// </summary>
    private static bool Extends(Hotkey longer, Hotkey shorter) =>
        longer != shorter
        && (longer.Modifiers & shorter.Modifiers) == shorter.Modifiers
        && (shorter.IsModifierOnly || shorter.Key == longer.Key);

    /// <summary>
    /// Windows and Alt hand modifier state to the shell or to keyboard-menu activation, so
    /// injecting a harmless Ctrl keeps either chord away from them.
    /// </summary>
    private static bool NeedsMask(Mods m) => m.HasFlag(Mods.Win) || m.HasFlag(Mods.Alt);

    private bool _capturing;
    private Mods _capturePeakMods;
    private int _captureKey;
    private bool _captureAnyDown;
    private readonly HashSet<int> _captureHeld = new();

    /// <summary>
    /// Builds the candidate a capture has accumulated: every modifier seen and the first
    /// ordinary key. When all keys are up again the capture ends — a bare Escape cancels it,
    /// anything else is accepted if it makes a valid hotkey and rejected otherwise.
    /// </summary>
    private ChordDecision Capture(int vk, bool down)
    {
        var keyMod = Hotkey.ModOf(vk);
        var events = new List<ChordSignal>(1);
        bool swallow = true;

        if (down)
        {
            if (keyMod != Mods.None) SetMod(vk, true);
            // Add fails on auto-repeat, so the peak modifiers and the first key are taken only
            // from real presses.
            if (_captureHeld.Add(vk))
            {
                _captureAnyDown = true;
                // Only the first ordinary key is kept, and later ones do not replace it. A Key of
                // 0 means the capture saw modifiers only.
                if (keyMod == Mods.None && _captureKey == 0) _captureKey = vk;
                // The modifiers are OR-ed at each press, so releasing one early still leaves it in
                // the result. Pressing Ctrl, then Shift, then releasing Ctrl gives Ctrl+Shift.
                _capturePeakMods |= HeldMods;
            }
        }
        else
        {
            if (keyMod != Mods.None) SetMod(vk, false);
            else _keysDown.Remove(vk);
            // A key already down when the capture began had its press delivered unless the chord
            // swallowed it, so its release goes the same way.
            swallow = _captureHeld.Remove(vk) | _swallowUp.Remove(vk);

            // _captureAnyDown stops a key-up that was already in flight when capture began from
            // ending the capture before anything was pressed.
            if (_captureAnyDown && _captureHeld.Count == 0)
            {
                _capturing = false;
                // A bare Escape is distinguished by _capturePeakMods == None — any accumulated
                // modifier makes this a (rejected) attempt rather than a cancel.
                if (_captureKey == (int)Vk.Escape && _capturePeakMods == Mods.None)
                    events.Add(new ChordSignal(ChordEvent.CaptureCancelled, -1));
                else
                {
                    var h = new Hotkey(_capturePeakMods, _captureKey);
                    CapturedHotkey = h.IsValid ? h : null;
                    events.Add(new ChordSignal(CapturedHotkey is null
                        ? ChordEvent.CaptureRejected : ChordEvent.CaptureDone, -1));
                }
            }
        }

        // Every key pressed during the capture, including the releases that finish it, is
        // swallowed, so a capture never leaks input to the foreground window.
        return new ChordDecision(Swallow: swallow, InjectMask: false, events);
    }

    private void SetMod(int vk, bool down)
    {
        switch (vk)
        {
            case (int)Vk.RightCtrl: _rctrl = down; break;
            case (int)Vk.LeftCtrl:
            // The generic code is folded into the left side, so a generic key-up clears only the
            // left flag.
            case (int)Vk.ControlGeneric: _lctrl = down; break;
            case (int)Vk.RightAlt: _ralt = down; break;
            case (int)Vk.LeftAlt:
            case (int)Vk.MenuGeneric: _lalt = down; break;
            case (int)Vk.RightShift: _rshift = down; break;
            case (int)Vk.LeftShift:
            case (int)Vk.ShiftGeneric: _lshift = down; break;
            case (int)Vk.LeftWin: _lwin = down; break;
            case (int)Vk.RightWin: _rwin = down; break;
        }
    }
}
