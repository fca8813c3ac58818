/*
 * Describes a key combination (a set of modifiers plus at most one other key or mouse side button)
 * and converts it between stored text, German or English display text, and virtual-key codes.
 * Serialize joins the English parts from Parts with "+", and Parse reads that form back through
 * KeyFromName, so the two round-trip. KeyName and KeyFromName resolve names in the same order: the
 * Names table, then letters and digits, numpad keys, F-keys, and finally a hexadecimal "Key"
 * fallback. ModOf, Each, CountMods and IsTypingVk are static helpers for callers that inspect raw
 * key codes.
 */
namespace Diktat.Input;

/// <summary>
/// Eine Tastenkombination: Modifikatoren und hoechstens eine weitere Taste.
/// <c>Key == 0</c> bedeutet eine Kombi nur aus Modifikatoren. Sie ist nur gueltig, wenn
/// mindestens zwei Modifikatoren dazugehoeren.
///
/// Die Maus-Seitentasten zaehlen als Taste (<see cref="Mouse4"/>/<see cref="Mouse5"/>).
/// </summary>
internal sealed record Hotkey(Mods Modifiers, int Key)
{
    /// <summary>Default: Strg + Win gehalten.</summary>
    public static readonly Hotkey Default = new(Mods.Ctrl | Mods.Win, 0);

    // Key-Codes der Maus-Seitentasten (entsprechen VK_XBUTTON1/VK_XBUTTON2).
    public const int Mouse4 = 5;
    public const int Mouse5 = 6;

    public bool IsModifierOnly => Key == 0;
    public bool IsMouse => Key is Mouse4 or Mouse5;
    public bool UsesSpace => Key == (int)Vk.Space;

    /// <summary>
    /// A combination with a key is valid even with no modifiers (Mouse4 alone passes); a
    /// modifier-only one needs two, so Default (Ctrl+Win, Key 0) passes and Ctrl alone fails.
    /// </summary>
    public bool IsValid => !IsModifierOnly || CountMods(Modifiers) >= 2;

    public bool IsTypingKey => Modifiers == Mods.None && IsTypingVk(Key);

    /// <summary>
    /// The first name is the stored English form used by Serialize and KeyFromName; the second is
    /// shown by Display. "Plus" stands in for the + key so serialized text never holds a bare "+"
    /// that Split would cut.
    /// </summary>
    private static readonly Dictionary<int, (string Name, string German)> Names = new()
    {
        // Maustasten
        [Mouse4] = ("Mouse4", "Maustaste 4"), [Mouse5] = ("Mouse5", "Maustaste 5"),
        [0x08] = ("Backspace", "Rücktaste"), [0x09] = ("Tab", "Tab"), [0x0D] = ("Enter", "Enter"),
        [0x13] = ("Pause", "Pause"), [0x14] = ("CapsLock", "Feststelltaste"), [0x1B] = ("Esc", "Esc"),
        [0x20] = ("Space", "Leertaste"), [0x21] = ("PageUp", "Bild auf"), [0x22] = ("PageDown", "Bild ab"),
        [0x23] = ("End", "Ende"), [0x24] = ("Home", "Pos1"), [0x25] = ("Left", "Links"),
        [0x26] = ("Up", "Oben"), [0x27] = ("Right", "Rechts"), [0x28] = ("Down", "Unten"),
        [0x2C] = ("PrintScreen", "Druck"), [0x2D] = ("Insert", "Einfg"), [0x2E] = ("Delete", "Entf"),
        [0x5D] = ("Menu", "Menütaste"), [0x91] = ("ScrollLock", "Rollen"),
        [0xBA] = ("Oem1", "Ü"), [0xBB] = ("Plus", "+"), [0xBC] = ("Comma", ","), [0xBD] = ("Minus", "-"), [0xBE] = ("Period", "."),
        [0xBF] = ("Oem2", "#"), [0xC0] = ("Oem3", "Ö"), [0xDB] = ("Oem4", "ß"), [0xDC] = ("Oem5", "^"),
        [0xDD] = ("Oem6", "´"), [0xDE] = ("Oem7", "Ä"), [0xE2] = ("Oem102", "<"),
    };

    /// <summary>Ist das eine Taste, die beim Tippen Text erzeugt oder bearbeitet
    /// (Ziffern, Buchstaben, Ziffernblock, Satzzeichen, Leertaste, Enter, Rücktaste, Tab, Entf)?</summary>
    public static bool IsTypingVk(int vk) => vk is >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A or >= 0x60 and <= 0x6F
        or >= 0xBA and <= 0xC0 or >= 0xDB and <= 0xDF or 0x20 or 0x0D or 0x08 or 0x09 or 0x2E;

    /// <summary>
    /// Counts each of the four modifier flags once, so Ctrl|Alt|Win gives 3.
    /// </summary>
    public static int CountMods(Mods m) => (m.HasFlag(Mods.Ctrl) ? 1 : 0) + (m.HasFlag(Mods.Alt) ? 1 : 0)
        + (m.HasFlag(Mods.Shift) ? 1 : 0) + (m.HasFlag(Mods.Win) ? 1 : 0);

    public string Serialize() => string.Join("+", Parts(true));

    public string Display => string.Join(" + ", Parts(false));

    /// <summary>Darstellung in einer Sprache – deutsch: <see cref="Display"/>, englisch:
    /// die englischen Namen, Maustasten mit Leerzeichen.</summary>
    public string DisplayIn(bool german) => german ? Display : string.Join(" + ", Parts(true).Select(EnglishLabel));

    /// <summary>
    /// Only the mouse names change; e.g. Ctrl + Mouse4 shows as "Ctrl + Mouse 4".
    /// </summary>
    private static string EnglishLabel(string part) => part switch
    {
        "Mouse4" => "Mouse 4",
        "Mouse5" => "Mouse 5",
        _ => part,
    };

    public override string ToString() => Serialize();

    /// <summary>
    /// Parts are yielded in the fixed order Ctrl, Alt, Shift, Win, then the key, so the same
    /// combination always serializes to the same text.
    /// </summary>
    private IEnumerable<string> Parts(bool english)
    {
        if (Modifiers.HasFlag(Mods.Ctrl)) yield return english ? "Ctrl" : "Strg";
        if (Modifiers.HasFlag(Mods.Alt)) yield return "Alt";
        if (Modifiers.HasFlag(Mods.Shift)) yield return english ? "Shift" : "Umschalt";
        if (Modifiers.HasFlag(Mods.Win)) yield return "Win";
        if (Key != 0) yield return KeyName(Key, english);
    }

    public static Hotkey? Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        Mods mods = Mods.None;
        int key = 0;
        foreach (string raw in text.Split('+'))
        {
            string p = raw.Trim();
            // Only the English modifier words are matched, case-insensitively, so German display
            // text such as "Strg" is rejected.
            switch (p.ToLowerInvariant())
            {
                case "ctrl": mods |= Mods.Ctrl; continue;
                case "alt": mods |= Mods.Alt; continue;
                case "shift": mods |= Mods.Shift; continue;
                case "win": mods |= Mods.Win; continue;
            }
            int vk = KeyFromName(p);
            // A second non-modifier part, or any unknown or empty part (as from "Ctrl++"), makes
            // the whole text unparsable.
            if (vk == 0 || key != 0) return null; // unbekannt oder zwei Tasten
            key = vk;
        }
        // The result passes through IsValid, so "Ctrl" alone returns null while "Ctrl+Win"
        // succeeds.
        return new Hotkey(mods, key) is { IsValid: true } hk ? hk : null;
    }

    public static string KeyName(int vk, bool english)
    {
        if (Names.TryGetValue(vk, out var n)) return english ? n.Name : n.German;
        if (vk is >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A) return ((char)vk).ToString();
        // 0x63 gives "Num3" in English and "Num 3" in German; only the English form is read back
        // by KeyFromName.
        if (vk is >= 0x60 and <= 0x69) return english ? $"Num{vk - 0x60}" : $"Num {vk - 0x60}";
        // F-keys run from 0x70 (F1) to 0x87 (F24).
        if (vk is >= 0x70 and <= 0x87) return $"F{vk - 0x6F}";
        // Unnamed codes fall back to two-digit hex, e.g. 0x90 becomes "Key90".
        return $"Key{vk:X2}";
    }

    public static int KeyFromName(string name)
    {
        // The table is searched linearly against the English names only, ignoring case.
        foreach (var (vk, n) in Names)
            if (string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase)) return vk;
        // A single letter or digit maps to its upper-case character code, e.g. "a" gives 0x41.
        if (name.Length == 1 && char.IsLetterOrDigit(name[0])) return char.ToUpperInvariant(name[0]);
        if (name.StartsWith("Num", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(name.AsSpan(3), out int nv) && nv is >= 0 and <= 9) return 0x60 + nv;
        if (name.StartsWith("F", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(name.AsSpan(1), out int fv) && fv is >= 1 and <= 24) return 0x6F + fv;
        // Reads the hex fallback written by KeyName, e.g. "Key2F" gives 0x2F; "Key00" yields 0,
        // which Parse treats as unknown.
        if (name.StartsWith("Key", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(name.AsSpan(3), System.Globalization.NumberStyles.HexNumber, null, out int hv)) return hv;
        return 0;
    }

    /// <summary>Welcher Modifikator steckt hinter einem Modifikator-VK? None = keiner.</summary>
    public static Mods ModOf(int vk) => vk switch
    {
        (int)Vk.LeftCtrl or (int)Vk.RightCtrl or (int)Vk.ControlGeneric => Mods.Ctrl,
        (int)Vk.LeftAlt or (int)Vk.RightAlt or (int)Vk.MenuGeneric => Mods.Alt,
        (int)Vk.LeftShift or (int)Vk.RightShift or (int)Vk.ShiftGeneric => Mods.Shift,
        (int)Vk.LeftWin or (int)Vk.RightWin => Mods.Win,
        _ => Mods.None,
    };

    /// <summary>
    /// Yields the set flags in the same fixed order as Parts.
    /// </summary>
    public static IEnumerable<Mods> Each(Mods m) => new[] { Mods.Ctrl, Mods.Alt, Mods.Shift, Mods.Win }.Where(x => m.HasFlag(x));
}
