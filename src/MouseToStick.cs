/*
 * Turns mouse movement into a right-stick position for aiming. Each update pushes an inner position
 * by the deltas times Sensitivity, pulls it back toward centre by Decay and clips it to the unit
 * circle; the output then takes ResponseCurve as the exponent on its length and is blended with the
 * previous output by Smoothing. Decay and Smoothing are rates per millisecond, scaled by dt, so the
 * feel is the same at every tick rate.
 */
using System;

namespace QuateFen;

public sealed class MouseToStick
{
    /// <summary>Stick travel per mouse count.</summary>
    public float Sensitivity { get; set; } = 0.03f;
    /// <summary>Share of the position lost per millisecond (0 = the stick stays where it was pushed).</summary>
    public float Decay { get; set; } = 0.1f;
    /// <summary>Share of the previous output kept per millisecond (0 = off).</summary>
    public float Smoothing { get; set; }
    /// <summary>Exponent on the output's length: above 1 gives finer control near centre.</summary>
    public float ResponseCurve { get; set; } = 1f;

    /// <summary>The output, -1..1 each, Y positive up; never outside the unit circle.</summary>
    public float X { get; private set; }
    public float Y { get; private set; }

    private float _posX, _posY;

    /// <summary>dx and dy are mouse counts since the last update, with dy positive down (screen coordinates).</summary>
    public void Update(float dx, float dy, float dt)
    {
        float ms = dt * 1000f;
        float keep = MathF.Pow(1f - Decay, ms);
        _posX = _posX * keep + dx * Sensitivity;
        _posY = _posY * keep - dy * Sensitivity;
        float m = MathF.Sqrt(_posX * _posX + _posY * _posY);
        if (m > 1f) { _posX /= m; _posY /= m; m = 1f; }
        float scale = m > 0f ? MathF.Pow(m, ResponseCurve) / m : 0f;
        float blend = Smoothing > 0f ? MathF.Pow(Smoothing, ms) : 0f;
        X = X * blend + _posX * scale * (1f - blend);
        Y = Y * blend + _posY * scale * (1f - blend);
    }

    /// <summary>Centres the stick and forgets the smoothing history.</summary>
    public void Reset() => X = Y = _posX = _posY = 0f;
}
