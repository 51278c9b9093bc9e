/*
 * Describes a macro as an ordered list of timed steps, each holding an optional button and four
 * stick values for PressMs and then pausing for DelayAfterMs. Macro keeps the saved settings
 * alongside JsonIgnore'd playback fields that a runtime player changes: the previous trigger
 * state, whether it is playing, the current step index and the time spent in that step. Clone
 * copies only the saved part, so a copy starts idle at step 0.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace QuateFen;

/// <summary>One beat in a macro: "hold these virtual-pad inputs, then wait."
/// A macro is just an array of these playing back in order.</summary>
public sealed class MacroStep
{
    /// The button to inject for this step's duration, if <see cref="PressButton"/> is set.
    public PadButton Button { get; set; }

    /// Whether to also inject Button while this step is active. Default true.
    public bool PressButton { get; set; } = true;

    /// How long the virtual-pad input is held for this step, in ms.
    public int PressMs { get; set; } = 50;

    /// Wait after this step ends before moving to the next, in ms. Omit for 0.
    public int DelayAfterMs { get; set; }

    /// Per-step stick positions applied while the step is active.
    public float StickLX { get; set; }
    public float StickLY { get; set; }
    public float StickRX { get; set; }
    public float StickRY { get; set; }

    /// <summary>
    /// Every property is a value type, so this member-wise copy shares nothing with the source
    /// step.
    /// </summary>
    public MacroStep Clone() => new()
    {
        Button = Button,
        PressButton = PressButton,
        PressMs = PressMs,
        DelayAfterMs = DelayAfterMs,
        StickLX = StickLX, StickLY = StickLY,
        StickRX = StickRX, StickRY = StickRY,
    };
}

/// <summary>
/// List of <see cref="MacroStep"/>s played back in sequence when <see cref="Trigger"/> fires.
/// </summary>
/// <remarks>
/// Playback state is runtime-only and is not part of the JSON shape —
/// macros are data, not session state.
/// </remarks>
public sealed class Macro
{
    public string Name { get; set; } = "Macro";
    public InputCode Trigger { get; set; } = InputCode.Unbound;

    /// Steps played back from index 0 in order.
    public List<MacroStep> Steps { get; set; } = new();

    /// When true, playback restarts from step 0 while Trigger is held.
    public bool LoopWhileHeld { get; set; }

    /// Per-macro stick-jitter amount.
    public float Jitter { get; set; }

    // -------------------------------------------------------------------------
    // Runtime state — never serialized.
    // -------------------------------------------------------------------------

    [JsonIgnore] public float CurStepJitter { get; set; } = 1.0f;
    [JsonIgnore] public bool PrevTriggerDown { get; set; }
    [JsonIgnore] public bool IsPlaying { get; set; }
    [JsonIgnore] public int StepIndex { get; set; }
    /// <summary>Elapsed time within the current step.</summary>
    [JsonIgnore] public double StepElapsedSec { get; set; }

    /// <summary>
    /// Steps are deep-copied, while the runtime fields fall back to their initial values (IsPlaying
    /// false, StepIndex 0, CurStepJitter 1.0), so a clone never inherits playback in progress.
    /// </summary>
    public Macro Clone() => new()
    {
        Name = Name,
        Trigger = Trigger,
        LoopWhileHeld = LoopWhileHeld,
        Jitter = Jitter,
        Steps = Steps.Select(s => s.Clone()).ToList(),
    };
}
