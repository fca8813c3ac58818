/*
 * Drives a ChordTracker with raw key presses and releases and checks each decision it returns: the
 * events raised, whether the key is swallowed, and whether a masking key is to be injected. The
 * tests cover the default Ctrl+Win chord, keys pressed inside it, a configured hotkey with a
 * trigger key, resynchronising from a snapshot of held keys, and capturing a new hotkey.
 */
using Diktat.Input;

namespace Diktat.Tests;

public class ChordTrackerTests
{
    /// <summary>
    /// The modifier codes are the left-hand keys, yet a Hotkey built from Mods.Ctrl and Mods.Shift
    /// matches them, so the tracker maps each side onto the generic modifier.
    /// </summary>
    const int LCtrl = 0xA2, LWin = 0x5B, LShift = 0xA0, Space = 0x20, Esc = 0x1B, F5 = 0x74, A = 0x41;

    [Fact]
    public void HoldingCtrlWinStartsDictationAndReleasingEitherKeyEndsIt()
    {
        var t = new ChordTracker();
        // Ctrl alone completes no chord, so the tracker answers with the shared pass decision,
        // whose Signals instance is returned as is.
        Assert.Same(ChordDecision.Pass.Signals, t.OnInput(LCtrl, true).Signals);
        var down = t.OnInput(LWin, true);
        Assert.Equal([ChordEvent.ChordDown], down.Events);
        // This chord is made only of modifiers, so Win is passed through rather than swallowed,
        // and InjectMask is set instead.
        Assert.True(down.InjectMask);
        Assert.False(down.Swallow);
        // Releasing Ctrl, not Win, which completed the chord, still ends it.
        Assert.Equal([ChordEvent.ChordUp], t.OnInput(LCtrl, false).Events);
        Assert.False(t.IsActive);
    }

    [Fact]
    public void KeysInsideTheChordAreReportedAndSwallowedInPairs()
    {
        var t = new ChordTracker { CaptureEscape = true };
        t.OnInput(LCtrl, true);
        t.OnInput(LWin, true);
        var space = t.OnInput(Space, true);
        Assert.Equal([ChordEvent.SpaceInChord], space.Events);
        Assert.True(space.Swallow);
        // A swallowed press must have its release swallowed too, so Space's release is held back
        // even though it raises no event.
        Assert.True(t.OnInput(Space, false).Swallow);
        var other = t.OnInput(A, true);
        Assert.Equal([ChordEvent.OtherKeyInChord], other.Events);
        // Keys other than Space are reported but still reach the application.
        Assert.False(other.Swallow);
        t.OnInput(A, false);
        t.OnInput(LWin, false);
        t.OnInput(LCtrl, false);

        // Escape is reported only because CaptureEscape is set; with no chord held, it raises
        // Escape, and both its press and its release are swallowed.
        var esc = t.OnInput(Esc, true);
        Assert.Equal([ChordEvent.Escape], esc.Events);
        Assert.True(esc.Swallow);
        Assert.True(t.OnInput(Esc, false).Swallow);
    }

    [Fact]
    public void ATriggerKeyIsSwallowedOnPressAndRelease()
    {
        var t = new ChordTracker { Hotkey = new Hotkey(Mods.Ctrl | Mods.Shift, F5) };
        t.OnInput(LCtrl, true);
        t.OnInput(LShift, true);
        var press = t.OnInput(F5, true);
        Assert.Equal([ChordEvent.ChordDown], press.Events);
        Assert.True(press.Swallow);
        // A chord that ends in a non-modifier key swallows that key, so no masking key is needed.
        Assert.False(press.InjectMask);
        var release = t.OnInput(F5, false);
        Assert.Equal([ChordEvent.ChordUp], release.Events);
        Assert.True(release.Swallow);
    }

    [Fact]
    public void ResyncDropsAChordThatIsNoLongerHeld()
    {
        var t = new ChordTracker();
        t.OnInput(LCtrl, true);
        t.OnInput(LWin, true);
        // Resync replaces the tracked state with a snapshot of flags and a key list; this snapshot
        // no longer holds the chord, so the tracker drops it.
        t.Resync(true, false, false, false, false, false, false, false, []);
        Assert.False(t.IsActive);
        // A snapshot with a different flag set still leaves no chord, and ActiveChord reads 0.
        t.Resync(true, false, false, false, false, false, true, false, []);
        Assert.Equal(0, t.ActiveChord);
    }

    [Fact]
    public void CaptureAcceptsRejectsAndCancelsAndSwallowsEveryKeyPressedDuringIt()
    {
        var t = new ChordTracker();
        t.OnInput(A, true);
        t.BeginCapture();
        // A was pressed before the capture began, so its release passes through to match its
        // unswallowed press.
        Assert.False(t.OnInput(A, false).Swallow);   // its press reached the application
        var keys = new[] { (LCtrl, true), (LShift, true), (F5, true), (F5, false), (LShift, false), (LCtrl, false) };
        var decisions = keys.Select(k => t.OnInput(k.Item1, k.Item2)).ToList();
        Assert.All(decisions, d => Assert.True(d.Swallow));
        // The capture finishes only when the last held key is released, not when F5 is pressed,
        // and the hotkey is built from both modifiers and F5.
        Assert.Equal([ChordEvent.CaptureDone], decisions[^1].Events);
        Assert.Equal(new Hotkey(Mods.Ctrl | Mods.Shift, F5), t.CapturedHotkey);

        t.BeginCapture();
        t.OnInput(LCtrl, true);
        // A combination with no non-modifier key is rejected and leaves no captured hotkey.
        Assert.Equal([ChordEvent.CaptureRejected], t.OnInput(LCtrl, false).Events);
        Assert.Null(t.CapturedHotkey);
        Assert.False(t.OnInput(A, true).Swallow);   // the capture has ended
        t.OnInput(A, false);

        t.BeginCapture();
        t.OnInput(Esc, true);
        // Escape pressed alone cancels the capture instead of being recorded as the trigger key.
        Assert.Equal([ChordEvent.CaptureCancelled], t.OnInput(Esc, false).Events);
        Assert.Null(t.CapturedHotkey);
    }
}
