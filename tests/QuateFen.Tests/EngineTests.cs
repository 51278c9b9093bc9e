/*
 * Tests GamepadEngine at two levels: its static helpers (AdzCircular, NextJitter, ApplyTuningStep)
 * are called directly on inline data, and the rest drive the full engine through reflection. These
 * engine tests plug in a fixed physical-controller reader or feed key and mouse messages into the
 * hook callbacks on a hand-built buffer. They then run the private tick loop on a thread until the
 * emulated Xbox 360 pad holds a submitted report. Each one sets the profile and enables emulation,
 * feeds input, then calls Tick, because the report reflects only input already held when the loop
 * runs.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Nefarius.ViGEm.Client.Targets;
using Nefarius.ViGEm.Client.Targets.Xbox360;

namespace QuateFen.Tests;

public class EngineTests
{
    [Theory]
    [InlineData(0f, 0f, 0.2f, 0f, 0f)]      // zero stays zero
    [InlineData(0.3f, 0.4f, 0.2f, 0.36f, 0.48f)] // length 0.5 -> 0.2 + 0.5 × 0.8 = 0.6
    [InlineData(3f, 4f, 0.2f, 0.6f, 0.8f)]   // clipped to length 1
    [InlineData(0.3f, 0.4f, 0f, 0.3f, 0.4f)] // no anti-deadzone: unchanged
    [InlineData(3f, 4f, 0f, 0.6f, 0.8f)]
    public void AdzCircularLiftsAndClipsTheLength(float x, float y, float adz, float ex, float ey)
    {
        var (ox, oy) = GamepadEngine.AdzCircular(x, y, adz);

        // Compared to four decimal places because results such as 0.2 + 0.5 × 0.8 are not exact in
        // float.
        Assert.Equal(ex, ox, 4);
        Assert.Equal(ey, oy, 4);
    }

    /// <summary>
    /// Returns the same roll from every NextDouble call, so each jitter row can pin the random
    /// draw.
    /// </summary>
    private sealed class FixedRandom(double value) : Random
    {
        public override double NextDouble() => value;
    }

    /// <summary>
    /// The rows pin the band's edges: jitter 0.2 with a roll of 1 gives 1.2, and jitter 1.5 with a
    /// roll of 0 would give -0.5 but is raised to the 0.1 floor.
    /// </summary>
    [Theory]
    [InlineData(0f, 0.0, 1f)]
    [InlineData(0.2f, 1.0, 1.2f)]
    [InlineData(1.5f, 0.0, 0.1f)] // 1 - 1.5 is floored
    public void NextJitterStaysInItsBandWithAFloor(float jitter, double roll, float expected)
    {
        Assert.Equal(expected, GamepadEngine.NextJitter(new FixedRandom(roll), jitter), 4);
    }

    [Theory]
    [InlineData(TuningTarget.Sensitivity, TuningDirection.Increase, 0.1f)]
    [InlineData(TuningTarget.Sensitivity, TuningDirection.Decrease, 0.001f)]
    [InlineData(TuningTarget.Decay, TuningDirection.Increase, 0.99f)]
    [InlineData(TuningTarget.Smoothing, TuningDirection.Decrease, 0f)]
    [InlineData(TuningTarget.AntiDeadzone, TuningDirection.Increase, 0.3f)]
    public void ApplyTuningStepClamps(TuningTarget target, TuningDirection direction, float expected)
    {
        // Each start value sits just inside a limit, so a 5-unit step overshoots it and the
        // expected value is the clamp bound. Sensitivity is lowered to 0.002 for decrease rows so
        // the step runs into the 0.001 floor.
        var p = new BindingProfile { Sensitivity = 0.099f, Decay = 0.985f, Smoothing = 0.01f, AntiDeadzone = 0.29f };
        if (direction == TuningDirection.Decrease) p.Sensitivity = 0.002f;

        GamepadEngine.ApplyTuningStep(p, new TuningHotkey { Target = target, Direction = direction, StepUiUnits = 5 });

        // Reads back only the field the hotkey targeted; the other three are not checked.
        float actual = target switch
        {
            TuningTarget.Sensitivity => p.Sensitivity,
            TuningTarget.Decay => p.Decay,
            TuningTarget.Smoothing => p.Smoothing,
            _ => p.AntiDeadzone,
        };
        Assert.Equal(expected, actual, 5);
    }

    [Fact]
    public void SetEnabledRaisesAndLogsOncePerChange()
    {
        using var engine = new GamepadEngine();
        var changes = new List<bool>();
        var log = new List<string>();
        engine.EnabledChanged += changes.Add;
        engine.Log += log.Add;

        engine.SetEnabled(true);
        // Repeating the current state is ignored, so it neither raises EnabledChanged nor writes a
        // log line; only two changes are recorded.
        engine.SetEnabled(true);
        engine.SetEnabled(false);

        Assert.Equal([true, false], changes);
        Assert.Collection(log, l => Assert.EndsWith("Toggle ON", l), l => Assert.EndsWith("Toggle OFF", l));
    }

    /// <summary>
    /// Reports one fixed snapshot on every read, and Start and Dispose do nothing, so the tick
    /// output depends only on the snapshot given.
    /// </summary>
    private sealed class FixedReader(PhysControllerSnapshot s) : IPhysicalControllerReader
    {
        public PhysControllerSnapshot Current => s;
        public void Start() { }
        public void Dispose() { }
    }

    /// <summary>
    /// Finds a private instance field by name; the null-forgiving operator means a renamed field
    /// fails at its first use rather than here.
    /// </summary>
    private static FieldInfo Field(Type type, string name) => type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!;

    // Start installs the Windows hooks, so the tick loop is run directly, on input fed in
    // beforehand, until it has sent a report. The input stays the same, so every report is alike.
    private static Xbox360Report Tick(GamepadEngine engine)
    {
        // The pad is reached through the engine's _controller and then the emulator's _pad, both
        // private.
        var pad = (Xbox360Controller)Field(typeof(ControllerEmulator), "_pad").GetValue(Field(typeof(GamepadEngine), "_controller").GetValue(engine))!;
        var running = Field(typeof(GamepadEngine), "_running");
        // _running is set before the thread starts and cleared after the first report, and Join
        // then waits for TickLoop to return.
        running.SetValue(engine, true);
        var loop = new Thread(() => typeof(GamepadEngine).GetMethod("TickLoop", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(engine, null));
        loop.Start();
        // Fails the test if no report arrives within 5000 ms.
        Assert.True(SpinWait.SpinUntil(() => pad.Submitted is not null, 5000));
        running.SetValue(engine, false);
        loop.Join();
        return pad.Submitted!;
    }

    // Runs a hook's own callback on a KBDLLHOOKSTRUCT or MSLLHOOKSTRUCT whose first field is given.
    // While emulation is on the hook swallows the input, so nothing is passed on to user32.
    private static void Hook(object hook, int message, int firstField = 0)
    {
        IntPtr data = Marshal.AllocHGlobal(24);
        try
        {
            // Zeroed in 4-byte steps so that every field but the first reads as zero.
            for (int offset = 0; offset < 24; offset += 4) Marshal.WriteInt32(data, offset, 0);
            Marshal.WriteInt32(data, firstField);
            // Called as a hook would be, with code 0 (HC_ACTION), the window message as wParam and
            // the buffer as lParam.
            hook.GetType().GetMethod("Callback", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(hook, [0, (IntPtr)message, data]);
        }
        finally { Marshal.FreeHGlobal(data); }
    }

    /// <summary>
    /// Sends only WM_KEYDOWN with the key as vkCode; no key-up follows, so the key stays held when
    /// Tick runs.
    /// </summary>
    private static void Press(GamepadEngine engine, uint vk) => Hook(engine.Keyboard, 0x0100, (int)vk);

    [Theory]
    [InlineData(LicenseTier.Lifetime, -16384)]
    [InlineData(LicenseTier.Basic, 0)]
    public void AntiRecoilPullsTheRightStickDownOnlyOnTiersThatAllowIt(LicenseTier tier, short expectedY)
    {
        // The right trigger reads 255 on both tiers; only the right stick differs: at strength 0.5
        // Lifetime pulls Y to -16384, half of full downward travel, while Basic leaves it at 0.
        using var engine = new GamepadEngine { Tier = tier };
        var profile = BindingProfile.DefaultControllerPassthrough();
        profile.AntiRecoil = new AntiRecoil { Enabled = true, Strength = 0.5f };
        engine.Profile = profile;
        // A pad that only fires its right trigger.
        Field(typeof(GamepadEngine), "_phys").SetValue(engine, new FixedReader(new PhysControllerSnapshot(0, 0, 0, 0, 0, 1f, 0)));
        engine.SetEnabled(true);

        var report = Tick(engine);

        Assert.Equal(expectedY, report.Axes[Xbox360Axis.RightThumbY]);
        Assert.Equal(255, report.Sliders[Xbox360Slider.RightTrigger]);
    }

    [Fact]
    public void EmulationTurnsKeysAndMouseIntoThePad()
    {
        using var engine = new GamepadEngine();
        var profile = BindingProfile.DefaultApex();
        profile.Decay = 0f; // the stick stays where the mouse pushed it, whichever report is read
        profile.AddAlt(PadButton.B, InputCode.Key(0x46)); // F as well as C
        engine.Profile = profile;
        engine.SetEnabled(true);
        // Space and F give A and B, and W with D push the left stick up and right by the same
        // amount, so its X and Y match.
        foreach (uint vk in new uint[] { 0x20, 0x46, 0x57, 0x44 }) Press(engine, vk); // Space, F, W, D
        // WM_LBUTTONDOWN; the asserts expect the left button to drive the right trigger to 255.
        Hook(engine.Mouse, 0x0201); // left button down
        var raw = Field(typeof(GamepadEngine), "_raw").GetValue(engine)!;
        // The raw mouse counters are written directly: equal rightward and upward moves of 10 make
        // the right stick's X and Y match.
        Field(typeof(RawMouseInput), "_dx").SetValue(raw, 10); // right
        Field(typeof(RawMouseInput), "_dyUp").SetValue(raw, 10); // up

        var report = Tick(engine);

        // Only A and B are set, since the movement keys and mouse feed axes and the trigger, not
        // buttons.
        Assert.Equal((ushort)(Xbox360Button.A | Xbox360Button.B), report.Buttons);
        Assert.True(report.Axes[Xbox360Axis.LeftThumbX] > 20000);
        Assert.Equal(report.Axes[Xbox360Axis.LeftThumbX], report.Axes[Xbox360Axis.LeftThumbY]);
        Assert.True(report.Axes[Xbox360Axis.RightThumbX] > 0);
        Assert.Equal(report.Axes[Xbox360Axis.RightThumbX], report.Axes[Xbox360Axis.RightThumbY]);
        Assert.Equal(255, report.Sliders[Xbox360Slider.RightTrigger]);
        Assert.Equal(0, report.Sliders[Xbox360Slider.LeftTrigger]);
    }

    [Fact]
    public void HoldingAComboTriggerPressesAllItsOutputs()
    {
        using var engine = new GamepadEngine();
        var profile = BindingProfile.DefaultApex();
        // Z (0x5A) held alone must set both shoulder buttons in the same report.
        profile.Combos.Add(new BindingCombo { Trigger = InputCode.Key(0x5A), Outputs = [PadButton.LB, PadButton.RB] });
        engine.Profile = profile;
        engine.SetEnabled(true);
        Press(engine, 0x5A);

        Assert.Equal((ushort)(Xbox360Button.LeftShoulder | Xbox360Button.RightShoulder), Tick(engine).Buttons);
    }

    [Theory]
    [InlineData(LicenseTier.Lifetime, (ushort)Xbox360Button.Y)]
    [InlineData(LicenseTier.Trial, (ushort)0)]
    public void AOneShotMacroPressesItsButtonOnlyOnTiersThatAllowIt(LicenseTier tier, ushort expected)
    {
        using var engine = new GamepadEngine { Tier = tier };
        var profile = BindingProfile.DefaultApex();
        // A press far longer than the test, so every report falls inside it.
        profile.Macros.Add(new Macro { Trigger = InputCode.Key(0x5A), Steps = [new MacroStep { Button = PadButton.Y, PressMs = 60_000 }] });
        engine.Profile = profile;
        engine.SetEnabled(true);
        Press(engine, 0x5A);

        // On Trial the report has no buttons, so Z alone maps to nothing and only the macro could
        // have pressed Y.
        Assert.Equal(expected, Tick(engine).Buttons);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TheToggleKeyTurnsEmulationOffUnlessHotkeysAreSuspended(bool suspended)
    {
        using var engine = new GamepadEngine { HotkeysSuspended = suspended };
        // Joined as Start joins it; Start itself would install the Windows hooks.
        engine.Keyboard.KeyPressed += typeof(GamepadEngine).GetMethod("HandleHotkey", BindingFlags.NonPublic | BindingFlags.Instance)!.CreateDelegate<Action<uint>>(engine);
        engine.SetEnabled(true);
        var changes = new List<bool>();
        // Subscribed after enabling, so only the change caused by the toggle key is recorded.
        engine.EnabledChanged += changes.Add;

        Press(engine, engine.ToggleKey);

        // When suspended, emulation stays on and no change is raised; otherwise one change to
        // false is expected.
        Assert.Equal(suspended, engine.Enabled);
        Assert.Equal(suspended ? [] : [false], changes);
    }
}
