/*
 * The small enums shared by the profile, the engine and the window. They are stored in JSON as
 * their numbers (no string converter), so the order of existing values must not change.
 */
namespace QuateFen;

/// <summary>The bindable buttons of the virtual Xbox 360 pad.</summary>
public enum PadButton
{
    A, B, X, Y,
    LB, RB,
    LStickClick, RStickClick,
    DUp, DDown, DLeft, DRight,
    Start, Back,
}

/// <summary>
/// Which field of an <see cref="InputCode"/> has meaning. None and Disabled are other names of
/// Unbound: all three mean "no input".
/// </summary>
public enum InputKind
{
    Unbound = 0,
    Keyboard,
    Mouse,
    Wheel,
    Controller,
    None = Unbound,
    Disabled = Unbound,
}

public enum MouseBtn { Left, Right, Middle, X1, X2 }

public enum WheelDir { Up, Down }

/// <summary>An input of a physical controller: its buttons, triggers and stick directions.</summary>
public enum PhysInput
{
    None,
    A, B, X, Y,
    LB, RB, LT, RT,
    LStickClick, RStickClick,
    DUp, DDown, DLeft, DRight,
    Start, Back, Guide,
    LStickUp, LStickDown, LStickLeft, LStickRight,
    RStickUp, RStickDown, RStickLeft, RStickRight,
}

/// <summary>Where a profile's input comes from.</summary>
public enum InputSource { KeyboardMouse = 0, MouseOnly, Controller }

public enum TuningTarget { Sensitivity, Decay, Smoothing, AntiDeadzone }

public enum TuningDirection { Increase, Decrease }

/// <summary>How the chosen physical controller is read; None means no reader.</summary>
public enum ControllerDeviceKind { None = 0, XInput, Hid }
