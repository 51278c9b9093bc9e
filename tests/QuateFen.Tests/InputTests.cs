/*
 * Unit tests for the input layer: MouseToStick turns mouse counts into a stick position,
 * DualSenseUsbReader.Parse turns a raw USB report into a PhysControllerSnapshot, and the
 * snapshot's IsDown reads buttons, triggers and stick directions against thresholds. Each test
 * builds its own objects, so no state carries from one test to the next.
 */
namespace QuateFen.Tests;

public class InputTests
{
    /// <summary>
    /// Sensitivity is fixed at 0.03 per count. The defaults turn off decay and smoothing and keep
    /// the curve linear, so each test changes only the factor it checks.
    /// </summary>
    private static MouseToStick Stick(float decay = 0f, float smoothing = 0f, float curve = 1f) =>
        new() { Sensitivity = 0.03f, Decay = decay, Smoothing = smoothing, ResponseCurve = curve };

    [Fact]
    public void MouseUpPushesTheStickUpAndDecayBringsItBack()
    {
        var stick = Stick(decay: 0.1f);
        stick.Update(0, -10, 0.001f); // screen Y grows down, so -10 is a move up

        // -10 counts × 0.03 is 0.3 of travel, and the 0.2 bound leaves room for the decay applied
        // within that 1 ms step. With no horizontal movement, X stays exactly zero.
        Assert.True(stick.Y > 0.2f);
        Assert.Equal(0f, stick.X);

        // A hundred idle 1 ms updates with decay 0.1 must pull Y back under 0.001 without any
        // opposite mouse movement.
        for (int i = 0; i < 100; i++) stick.Update(0, 0, 0.001f);
        Assert.True(stick.Y < 0.001f);
    }

    [Fact]
    public void TheStickNeverLeavesTheUnitCircle()
    {
        var stick = Stick();
        // 500 counts per axis is 15 of travel on each axis, far past full deflection. The squared
        // length landing between 0.99 and 1.0001 shows the vector is scaled back onto the circle;
        // clamping each axis to 1 separately would give 2.
        stick.Update(500, -500, 0.001f);

        Assert.InRange(stick.X * stick.X + stick.Y * stick.Y, 0.99f, 1.0001f);
    }

    // 10 counts × 0.03 = 0.3 of travel; smoothing 0.5 keeps half the previous (0) output over 1 ms,
    // and curve 2 squares the length.
    [Theory]
    [InlineData(0f, 1f, 0.3f)]
    [InlineData(0.5f, 1f, 0.15f)]
    [InlineData(0f, 2f, 0.09f)]
    public void SmoothingAndCurveShapeTheOutput(float smoothing, float curve, float expectedX)
    {
        var stick = Stick(smoothing: smoothing, curve: curve);
        stick.Update(10, 0, 0.001f);

        Assert.Equal(expectedX, stick.X, 4);
    }

    [Fact]
    public void DualSenseReportIsParsedToXboxPositions()
    {
        // Byte 0 selects the USB layout, bytes 1–4 hold the stick axes and bytes 5–6 the triggers,
        // each as a value from 0 to 255.
        var r = new byte[64];
        r[0] = 0x01;
        (r[1], r[2], r[3], r[4]) = (255, 0, 128, 255); // left stick right and up, right stick down
        (r[5], r[6]) = (0, 255);                        // L2 released, R2 fully pressed
        r[8] = 0x20 | 1;                                // Cross, hat up-right
        r[9] = 0x20;                                    // Options
        r[10] = 0x01;                                   // PS

        var s = DualSenseUsbReader.Parse(r);

        // A stick X of 255 reads as 1 and 128 as centre 0. Y is inverted, so 0 reads as full up
        // (1) and 255 as full down (-1). Trigger bytes map 0–255 onto 0–1.
        Assert.Equal((1f, 1f, 0f, -1f, 0f, 1f), (s.Lx, s.Ly, s.Rx, s.Ry, s.Lt, s.Rt));
        // Hat value 1 must set both DUp and DRight, and the bits in bytes 8, 9 and 10 map to A,
        // Start and Guide.
        Assert.All(new[] { PhysInput.A, PhysInput.DUp, PhysInput.DRight, PhysInput.Start, PhysInput.Guide }, p => Assert.True(s.IsDown(p), p.ToString()));
        Assert.All(new[] { PhysInput.B, PhysInput.X, PhysInput.DDown, PhysInput.Back, PhysInput.LB }, p => Assert.False(s.IsDown(p), p.ToString()));

        r[0] = 0x31; // a Bluetooth-layout report
        // Any other report ID rejects the whole report and yields the Disconnected snapshot rather
        // than a misread one.
        Assert.Equal(PhysControllerSnapshot.Disconnected, DualSenseUsbReader.Parse(r));
    }

    [Theory]
    [InlineData(PhysInput.B, true)]
    [InlineData(PhysInput.A, false)]
    [InlineData(PhysInput.RT, true)]
    [InlineData(PhysInput.LT, false)]
    [InlineData(PhysInput.LStickRight, true)]
    [InlineData(PhysInput.LStickDown, true)]
    [InlineData(PhysInput.LStickUp, false)]
    [InlineData(PhysInput.RStickUp, true)]
    [InlineData(PhysInput.RStickLeft, false)]
    public void SnapshotReadsButtonsTriggersAndStickDirections(PhysInput input, bool down)
    {
        // The values are Lx, Ly, Rx, Ry, Lt, Rt and the button mask. The cases pin the thresholds:
        // trigger 0.9 counts as down but 0.4 does not; stick values of ±0.6 and 0.7 count as
        // pressed, but -0.2 does not. Ly -0.6 reads as LStickDown.
        var s = new PhysControllerSnapshot(0.6f, -0.6f, -0.2f, 0.7f, 0.4f, 0.9f, PhysControllerSnapshot.Bit(PhysInput.B));

        Assert.Equal(down, s.IsDown(input));
    }
}
