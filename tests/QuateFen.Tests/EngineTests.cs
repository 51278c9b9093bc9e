using System.Reflection;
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

        Assert.Equal(ex, ox, 4);
        Assert.Equal(ey, oy, 4);
    }

    private sealed class FixedRandom(double value) : Random
    {
        public override double NextDouble() => value;
    }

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
        var p = new BindingProfile { Sensitivity = 0.099f, Decay = 0.985f, Smoothing = 0.01f, AntiDeadzone = 0.29f };
        if (direction == TuningDirection.Decrease) p.Sensitivity = 0.002f;

        GamepadEngine.ApplyTuningStep(p, new TuningHotkey { Target = target, Direction = direction, StepUiUnits = 5 });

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
        engine.SetEnabled(true);
        engine.SetEnabled(false);

        Assert.Equal([true, false], changes);
        Assert.Collection(log, l => Assert.EndsWith("Toggle ON", l), l => Assert.EndsWith("Toggle OFF", l));
    }

    private sealed class FixedReader(PhysControllerSnapshot s) : IPhysicalControllerReader
    {
        public PhysControllerSnapshot Current => s;
        public void Start() { }
        public void Dispose() { }
    }

    private static FieldInfo Field(Type type, string name) => type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!;

    // Start installs the Windows hooks, so the tick loop is run directly, on a pad that only fires
    // its right trigger, until it has sent a report.
    [Theory]
    [InlineData(LicenseTier.Lifetime, -16384)]
    [InlineData(LicenseTier.Basic, 0)]
    public void AntiRecoilPullsTheRightStickDownOnlyOnTiersThatAllowIt(LicenseTier tier, short expectedY)
    {
        using var engine = new GamepadEngine { Tier = tier };
        var profile = BindingProfile.DefaultControllerPassthrough();
        profile.AntiRecoil = new AntiRecoil { Enabled = true, Strength = 0.5f };
        engine.Profile = profile;
        Field(typeof(GamepadEngine), "_phys").SetValue(engine, new FixedReader(new PhysControllerSnapshot(0, 0, 0, 0, 0, 1f, 0)));
        engine.SetEnabled(true);
        var pad = (Xbox360Controller)Field(typeof(ControllerEmulator), "_pad").GetValue(Field(typeof(GamepadEngine), "_controller").GetValue(engine))!;

        var running = Field(typeof(GamepadEngine), "_running");
        running.SetValue(engine, true);
        var loop = new Thread(() => typeof(GamepadEngine).GetMethod("TickLoop", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(engine, null));
        loop.Start();
        Assert.True(SpinWait.SpinUntil(() => pad.Submitted is not null, 5000));
        running.SetValue(engine, false);
        loop.Join();

        Assert.Equal(expectedY, pad.Submitted!.Axes[Xbox360Axis.RightThumbY]);
        Assert.Equal(255, pad.Submitted.Sliders[Xbox360Slider.RightTrigger]);
    }
}
