/*
 * Models one physical input as an immutable record with a kind tag, where only the field for that
 * kind has meaning and the others keep their defaults. Factory methods set the tag and its
 * matching field, and Display derives the GUI label. For example, Key(0x70) shows F1 because 0x70
 * − 0x6F = 1, Key(0x63) shows Num3, letter and digit codes show their character, and any other
 * code shows VK_ followed by two hex digits.
 */
namespace QuateFen;

/// <summary>
/// Records compare by value, so two separately built Key(0x51) codes are equal and hash alike.
/// </summary>
public sealed record InputCode(
    InputKind Kind,
    uint Vk = 0,
    MouseBtn Mouse = MouseBtn.Left,
    WheelDir Wheel = WheelDir.Up,
    PhysInput Phys = PhysInput.None)
{
    /// <summary>
    /// Shared instance; because equality is by value, an unbound code read back from JSON still
    /// equals it.
    /// </summary>
    public static readonly InputCode Unbound = new(InputKind.Unbound);

    /// <summary>
    /// Each factory leaves the unused fields at their defaults; Key(0x20), for example, carries
    /// Mouse Left and Wheel Up, so two equal keys never differ by leftover values.
    /// </summary>
    public static InputCode Key(uint vk) => new(InputKind.Keyboard, Vk: vk);
    public static InputCode Btn(MouseBtn button) => new(InputKind.Mouse, Mouse: button);
    public static InputCode Scroll(WheelDir dir) => new(InputKind.Wheel, Wheel: dir);
    public static InputCode Pad(PhysInput phys) => new(InputKind.Controller, Phys: phys);

    // Display is computed from the other fields, so it is left out of the JSON shape.
    [System.Text.Json.Serialization.JsonIgnore]
    public string Display => Kind switch
    {
        InputKind.Unbound => "—",
        InputKind.Keyboard => VkToString(Vk),
        InputKind.Mouse => Mouse switch
        {
            MouseBtn.Left => "LMB",
            MouseBtn.Right => "RMB",
            MouseBtn.Middle => "MMB",
            MouseBtn.X1 => "MB4",
            MouseBtn.X2 => "MB5",
            _ => "?",
        },
        InputKind.Wheel => Wheel == WheelDir.Up ? "Wheel ↑" : "Wheel ↓",
        InputKind.Controller => Phys == PhysInput.None ? "—" : $"Pad {PhysToString(Phys)}",
        _ => "?",
    };

    /// <summary>
    /// Also covers triggers, Guide and stick directions, which have no PadButton, so controller
    /// bindings on those inputs still get a readable label.
    /// </summary>
    private static string PhysToString(PhysInput p) => p switch
    {
        PhysInput.A => "A", PhysInput.B => "B", PhysInput.X => "X", PhysInput.Y => "Y",
        PhysInput.LB => "LB", PhysInput.RB => "RB",
        PhysInput.LT => "LT", PhysInput.RT => "RT",
        PhysInput.LStickClick => "LS", PhysInput.RStickClick => "RS",
        PhysInput.DUp => "D↑", PhysInput.DDown => "D↓", PhysInput.DLeft => "D←", PhysInput.DRight => "D→",
        PhysInput.Start => "Start", PhysInput.Back => "Back", PhysInput.Guide => "Guide",
        PhysInput.LStickUp => "LS↑", PhysInput.LStickDown => "LS↓", PhysInput.LStickLeft => "LS←", PhysInput.LStickRight => "LS→",
        PhysInput.RStickUp => "RS↑", PhysInput.RStickDown => "RS↓", PhysInput.RStickLeft => "RS←", PhysInput.RStickRight => "RS→",
        _ => "?",
    };

    // Named VKs; everything else falls through to VK_NN.
    private static string VkToString(uint vk) => vk switch
    {
        0x08 => "Backspace", 0x09 => "Tab", 0x0D => "Enter",
        0x10 => "Shift",     0x11 => "Ctrl", 0x12 => "Alt", 0x14 => "CapsLock",
        0x1B => "Esc",       0x20 => "Space",
        0x21 => "PgUp", 0x22 => "PgDn", 0x23 => "End", 0x24 => "Home",
        0x25 => "←", 0x26 => "↑", 0x27 => "→", 0x28 => "↓",
        0x2D => "Insert", 0x2E => "Delete",
        0x30 or 0x31 or 0x32 or 0x33 or 0x34 or 0x35 or 0x36 or 0x37 or 0x38 or 0x39
            or 0x41 or 0x42 or 0x43 or 0x44 or 0x45 or 0x46 or 0x47 or 0x48 or 0x49 or 0x4A
            or 0x4B or 0x4C or 0x4D or 0x4E or 0x4F or 0x50 or 0x51 or 0x52 or 0x53 or 0x54
            or 0x55 or 0x56 or 0x57 or 0x58 or 0x59 or 0x5A
            => ((char)vk).ToString(),
        >= 0x60 and <= 0x69 => $"Num{vk - 0x60}",
        >= 0x70 and <= 0x87 => $"F{vk - 0x6F}",
        0xA0 => "L-Shift", 0xA1 => "R-Shift",
        0xA2 => "L-Ctrl",  0xA3 => "R-Ctrl",
        0xA4 => "L-Alt",   0xA5 => "R-Alt",
        _ => $"VK_{vk:X2}",
    };
}
