/*
 * Connects one virtual Xbox 360 controller through ViGEm and converts float stick and trigger
 * values into its raw ranges. Because automatic submission is off, the setters only stage state,
 * and nothing reaches the device until Submit is called. The controller disconnects on Dispose or
 * at process exit, whichever comes first.
 */
using Nefarius.ViGEm.Client;
using Nefarius.ViGEm.Client.Targets;
using Nefarius.ViGEm.Client.Targets.Xbox360;
using System;
using System.Threading;

namespace QuateFen;

/// <summary>Thin wrapper around a ViGEm virtual Xbox 360 controller (creation/destruction and input updates).</summary>
public sealed class ControllerEmulator : IDisposable
{
    private readonly ViGEmClient _client;
    private readonly IXbox360Controller _pad;
    private int _disposed;

    public ControllerEmulator()
    {
        const int attempts = 3;
        var delayMs = (int)Tuning.ViGEm.RetryDelay.TotalMilliseconds;
        Exception? last = null;
        // Makes up to three attempts and sleeps for Tuning.ViGEm.RetryDelay between them but not
        // after the last. A partly built client or pad is released before the next try, and the
        // last failure is rethrown.
        for (var i = 0; i < attempts; i++)
        {
            ViGEmClient? client = null;
            IXbox360Controller? pad = null;
            try
            {
                client = new ViGEmClient();
                pad = client.CreateXbox360Controller();
                pad.AutoSubmitReport = false;
                pad.Connect();
                _client = client;
                _pad = pad;
                AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
                return;
            }
            catch (Exception ex)
            {
                last = ex;
                try { pad?.Disconnect(); } catch { }
                try { client?.Dispose(); } catch { }
                if (i < attempts - 1) Thread.Sleep(delayMs);
            }
        }
        throw last!;
    }

    public void SetLeftStick(float x, float y)
    {
        _pad.SetAxisValue(Xbox360Axis.LeftThumbX, FloatToShort(x));
        _pad.SetAxisValue(Xbox360Axis.LeftThumbY, FloatToShort(y));
    }

    public void SetRightStick(float x, float y)
    {
        _pad.SetAxisValue(Xbox360Axis.RightThumbX, FloatToShort(x));
        _pad.SetAxisValue(Xbox360Axis.RightThumbY, FloatToShort(y));
    }

    public void SetTrigger(bool isLeft, float value)
    {
        var slider = isLeft ? Xbox360Slider.LeftTrigger : Xbox360Slider.RightTrigger;
        // Clamps the value to 0..1 and truncates, so 0.5 gives 127.5, which is stored as 127.
        byte b = (byte)System.Math.Clamp((int)(System.Math.Clamp(value, 0f, 1f) * 255f), 0, 255);
        _pad.SetSliderValue(slider, b);
    }

    public void SetButton(Xbox360Button button, bool pressed) => _pad.SetButtonState(button, pressed);

    public void Submit() => _pad.SubmitReport();

    private static short FloatToShort(float v)
    {
        v = System.Math.Clamp(v, -1f, 1f);
        // Scales asymmetrically to use the full signed range: 1 gives 32767, -1 gives -32768, and
        // 0.5 gives 16383.5, which is truncated to 16383.
        return (short)(v * (v >= 0 ? 32767 : 32768));
    }

    public void Dispose()
    {
        // Only the first call gets past this check, even across threads, so a later ProcessExit or
        // a repeated Dispose does nothing.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        AppDomain.CurrentDomain.ProcessExit -= OnProcessExit;
        try { _pad.Disconnect(); } catch { }
        _client.Dispose();
    }

    private void OnProcessExit(object? sender, EventArgs e) => Dispose();
}
