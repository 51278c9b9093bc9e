namespace QuateFen;

/// <summary>
/// One tuning hotkey: which numeric field it adjusts, whether it increases
/// or decreases the value, and the step amount added or subtracted.
/// </summary>
public sealed class TuningHotkey
{
    public uint Vk { get; set; }
    public TuningTarget Target { get; set; }
    public TuningDirection Direction { get; set; }
    /// <summary>Step size, in UI-native units.</summary>
    public int StepUiUnits { get; set; } = 5;

    /// <summary>
    /// Returns a separate instance with the same four values, so setting properties on the copy
    /// leaves this one unchanged.
    /// </summary>
    public TuningHotkey Clone() => new()
    {
        Vk = Vk, Target = Target, Direction = Direction, StepUiUnits = StepUiUnits,
    };
}
