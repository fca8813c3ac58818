namespace Diktat.Input;

/// <summary>
/// A snapshot of the keys physically held down, as a bitmask.
/// </summary>
[Flags]
internal enum Mods
{
    /// <summary>
    /// Zero means no modifier is held; test other flags with HasFlag or masks, never equality,
    /// since several can be set at once.
    /// </summary>
    None = 0,

    /// <summary>Control.</summary>
    Ctrl = 1,

    /// <summary>Alt.</summary>
    Alt = 2,

    /// <summary>Shift.</summary>
    Shift = 4,

    /// <summary>Windows.</summary>
    Win = 8,
}

/// <summary>
/// Something that happened in the chord, which the form acts on.
/// </summary>
internal enum ChordEvent
{
    /// <summary>The chord has been held for the whole wait: start recording.</summary>
    ChordDown,

    /// <summary>A recorded chord was released: stop recording.</summary>
    ChordUp,

    /// <summary>A held modifier flipped during recording: split the clip, then start again.</summary>
    ChordSwitched,

    /// <summary>Space joined the chord: enter the lock or the command mode.</summary>
    SpaceInChord,

    /// <summary>An ordinary key was pressed alongside the chord (a hotkey): disarm.</summary>
    OtherKeyInChord,

    /// <summary>Esc while the chord is held: exit the command mode.</summary>
    Escape,

    /// <summary>The third key of a capture was released: the combination is set.</summary>
    CaptureDone,

    /// <summary>Esc ended a capture without saving.</summary>
    CaptureCancelled,

    /// <summary>All keys of a capture were released, but they make no valid hotkey.</summary>
    CaptureRejected,
}
