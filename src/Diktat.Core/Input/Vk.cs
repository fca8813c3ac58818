namespace Diktat.Input;

/// <summary>The Windows virtual-key codes the hotkey code names.</summary>
internal enum Vk
{
    ShiftGeneric = 0x10, ControlGeneric = 0x11, MenuGeneric = 0x12,
    Escape = 0x1B, Space = 0x20,
    LeftWin = 0x5B, RightWin = 0x5C,
    LeftShift = 0xA0, RightShift = 0xA1, LeftCtrl = 0xA2, RightCtrl = 0xA3, LeftAlt = 0xA4, RightAlt = 0xA5,
}
