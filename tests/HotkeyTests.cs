/*
 * Checks Hotkey parsing, its canonical serialization, its display in both languages, and key-name
 * lookup in both directions.
 */
using Diktat.Input;

namespace Diktat.Tests;

public class HotkeyTests
{
    [Fact]
    public void ParseAndSerializeRoundTripInCanonicalOrder()
    {
        // Parse ignores case, spaces and modifier order, while Serialize writes Ctrl, Shift and
        // Win, in that order, before the key.
        var h = Hotkey.Parse("win + shift+CTRL+f5")!;
        Assert.Equal("Ctrl+Shift+Win+F5", h.Serialize());
        Assert.Equal(h, Hotkey.Parse(h.Serialize()));
    }

    [Theory]
    [InlineData("Ctrl")]
    [InlineData("Ctrl+A+B")]
    [InlineData("Ctrl+Foo")]
    [InlineData("Ctrl++")]
    public void ParseRefusesWhatIsNoHotkey(string text) => Assert.Null(Hotkey.Parse(text));

    [Fact]
    public void DisplayFollowsTheLanguage()
    {
        var h = new Hotkey(Mods.Ctrl | Mods.Shift, Hotkey.Mouse4);
        Assert.Equal("Strg + Umschalt + Maustaste 4", h.DisplayIn(true));
        Assert.Equal("Ctrl + Shift + Mouse 4", h.DisplayIn(false));
    }

    [Theory]
    [InlineData(0x74, "F5", "F5")]
    [InlineData(0x63, "Num3", "Num 3")]
    [InlineData(0xE8, "KeyE8", "KeyE8")]
    public void KeyNamesReadBack(int vk, string english, string german)
    {
        // A code with no name falls back to "Key" plus two hex digits, and KeyFromName reads that
        // form back.
        Assert.Equal(english, Hotkey.KeyName(vk, true));
        Assert.Equal(german, Hotkey.KeyName(vk, false));
        Assert.Equal(vk, Hotkey.KeyFromName(english));
    }
}
