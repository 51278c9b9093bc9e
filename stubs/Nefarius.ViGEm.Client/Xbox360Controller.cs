/*
 * Stand-in for Nefarius.ViGEm.Client's virtual Xbox 360 target. It keeps the staged axes, sliders
 * and buttons, and copies them into Submitted on SubmitReport (or on every change while
 * AutoSubmitReport is set), so a test can read what reached the pad.
 */
using Nefarius.ViGEm.Client.Targets.Xbox360;

namespace Nefarius.ViGEm.Client.Targets;

public interface IXbox360Controller
{
    bool AutoSubmitReport { get; set; }
    void Connect();
    void Disconnect();
    void SetAxisValue(Xbox360Axis axis, short value);
    void SetSliderValue(Xbox360Slider slider, byte value);
    void SetButtonState(Xbox360Button button, bool pressed);
    void SubmitReport();
}

/// <summary>One report as the pad would receive it: axes, sliders and the XInput button bits.</summary>
public sealed record Xbox360Report(IReadOnlyDictionary<Xbox360Axis, short> Axes, IReadOnlyDictionary<Xbox360Slider, byte> Sliders, ushort Buttons);

public sealed class Xbox360Controller : IXbox360Controller
{
    private readonly Dictionary<Xbox360Axis, short> _axes = new();
    private readonly Dictionary<Xbox360Slider, byte> _sliders = new();
    private ushort _buttons;

    public bool AutoSubmitReport { get; set; } = true;
    public bool IsConnected { get; private set; }
    /// The last report submitted while connected; null before the first.
    public Xbox360Report? Submitted { get; private set; }

    public void Connect() => IsConnected = true;

    public void Disconnect() => IsConnected = false;

    public void SetAxisValue(Xbox360Axis axis, short value) { _axes[axis] = value; Changed(); }

    public void SetSliderValue(Xbox360Slider slider, byte value) { _sliders[slider] = value; Changed(); }

    public void SetButtonState(Xbox360Button button, bool pressed)
    {
        _buttons = pressed ? (ushort)(_buttons | (ushort)button) : (ushort)(_buttons & ~(ushort)button);
        Changed();
    }

    public void SubmitReport()
    {
        if (!IsConnected) throw new InvalidOperationException("The target is not connected.");
        Submitted = new Xbox360Report(new Dictionary<Xbox360Axis, short>(_axes), new Dictionary<Xbox360Slider, byte>(_sliders), _buttons);
    }

    private void Changed()
    {
        if (AutoSubmitReport && IsConnected) SubmitReport();
    }
}
