/*
 * Builds preset macros as factory methods, and each call returns a fresh Macro, so editing one
 * result never changes another. Strafe, Bunny hop and Stick pulse set LoopWhileHeld, while Drop shot and Slide
 * cancel run their steps once.
 */
namespace QuateFen;

/// <summary>
/// The Steps blocks use collection initializer syntax, which adds items to the collection Macro
/// already holds rather than assigning a new one, so Macro must create Steps itself.
/// </summary>
public static class MacroTemplates
{
    /// <summary>Strafe: sweeps the left stick fully left and right. Hold.</summary>
    public static Macro Strafe() => new()
    {
        Name = "Strafe",
        LoopWhileHeld = true,
        Steps =
        {
            new MacroStep { PressButton = false, StickLX = -1f, PressMs = 80, DelayAfterMs = 0 },
            new MacroStep { PressButton = false, StickLX =  1f, PressMs = 80, DelayAfterMs = 0 },
        },
    };

    /// <summary>Drop shot: quick crouch (single B press).</summary>
    public static Macro DropShot() => new()
    {
        Name = "Drop shot",
        Steps =
        {
            new MacroStep { Button = PadButton.B, PressButton = true, PressMs = 100, DelayAfterMs = 0 },
        },
    };

    /// <summary>Bunny hop: taps jump repeatedly. Hold.</summary>
    public static Macro BunnyHop() => new()
    {
        Name = "Bunny hop",
        LoopWhileHeld = true,
        Steps =
        {
            new MacroStep { Button = PadButton.A, PressButton = true, PressMs = 30, DelayAfterMs = 30 },
        },
    };

    /// <summary>Slide cancel: left stick click followed by B.</summary>
    public static Macro SlideCancel() => new()
    {
        Name = "Slide cancel",
        Steps =
        {
            new MacroStep { Button = PadButton.LStickClick, PressButton = true, PressMs = 50, DelayAfterMs = 30 },
            new MacroStep { Button = PadButton.B, PressButton = true, PressMs = 50, DelayAfterMs = 0 },
        },
    };

    /// <summary>Stick pulse: nudges the right stick right and back left. Hold.</summary>
    public static Macro StickPulse() => new()
    {
        Name = "Stick pulse",
        LoopWhileHeld = true,
        Steps =
        {
            new MacroStep { PressButton = false, StickRX =  0.15f, PressMs = 25, DelayAfterMs = 0 },
            new MacroStep { PressButton = false, StickRX = -0.15f, PressMs = 25, DelayAfterMs = 0 },
        },
    };
}
