/*
 * Pairs one trigger input with a set of virtual-pad buttons to press together, and can copy itself
 * when a profile is duplicated.
 */
using System.Collections.Generic;

namespace QuateFen;

/// <summary>
/// One trigger input mapped to any number of simultaneous virtual-pad outputs.
/// </summary>
public sealed class BindingCombo
{
    /// The physical input that fires this combo: kb / mouse / wheel / controller.
    public InputCode Trigger { get; set; } = InputCode.Unbound;

    /// Outputs to fire together while the trigger is held.
    public List<PadButton> Outputs { get; set; } = new();

    /// <summary>
    /// Outputs gets a new list so edits to a cloned combo never reach the original; Trigger is
    /// shared because InputCode is an immutable record.
    /// </summary>
    public BindingCombo Clone() => new()
    {
        Trigger = Trigger,
        Outputs = new List<PadButton>(Outputs),
    };
}
