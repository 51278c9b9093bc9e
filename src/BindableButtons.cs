/*
 * Translates the app's own pad-button enum into text for the GUI and into the ViGEm Xbox 360
 * button flags sent to the virtual controller, and fixes which buttons are offered for binding and
 * in what order. Both switches and the All array cover the same fourteen buttons.
 */
using System;
using Nefarius.ViGEm.Client.Targets.Xbox360;

namespace QuateFen;

public static class BindableButtons
{
    /// <summary>
    /// Any value without a hand-written case falls back to its enum name, so a newly added
    /// PadButton still shows a label instead of failing.
    /// </summary>
    public static string Label(PadButton b) => b switch
    {
        PadButton.A => "A",
        PadButton.B => "B",
        PadButton.X => "X",
        PadButton.Y => "Y",
        PadButton.LB => "LB",
        PadButton.RB => "RB",
        PadButton.LStickClick => "LS click",
        PadButton.RStickClick => "RS click",
        PadButton.DUp => "D-pad ↑",
        PadButton.DDown => "D-pad ↓",
        PadButton.DLeft => "D-pad ←",
        PadButton.DRight => "D-pad →",
        PadButton.Start => "Start",
        PadButton.Back => "Back",
        _ => b.ToString(),
    };

    /// <summary>
    /// Unlike Label, an unmapped value throws ArgumentOutOfRangeException, so a new PadButton needs
    /// a case here before it can reach the virtual pad. Shoulders become LeftShoulder/RightShoulder
    /// and stick clicks LeftThumb/RightThumb.
    /// </summary>
    public static Xbox360Button ToVigem(PadButton b) => b switch
    {
        PadButton.A => Xbox360Button.A,
        PadButton.B => Xbox360Button.B,
        PadButton.X => Xbox360Button.X,
        PadButton.Y => Xbox360Button.Y,
        PadButton.LB => Xbox360Button.LeftShoulder,
        PadButton.RB => Xbox360Button.RightShoulder,
        PadButton.LStickClick => Xbox360Button.LeftThumb,
        PadButton.RStickClick => Xbox360Button.RightThumb,
        PadButton.DUp => Xbox360Button.Up,
        PadButton.DDown => Xbox360Button.Down,
        PadButton.DLeft => Xbox360Button.Left,
        PadButton.DRight => Xbox360Button.Right,
        PadButton.Start => Xbox360Button.Start,
        PadButton.Back => Xbox360Button.Back,
        _ => throw new ArgumentOutOfRangeException(nameof(b)),
    };

    /// Buttons that the GUI should show in the bindings list.
    public static readonly PadButton[] All =
    {
        PadButton.A, PadButton.B, PadButton.X, PadButton.Y,
        PadButton.LB, PadButton.RB,
        PadButton.LStickClick, PadButton.RStickClick,
        PadButton.DUp, PadButton.DDown, PadButton.DLeft, PadButton.DRight,
        PadButton.Start, PadButton.Back,
    };
}
