/*
 * A profile's anti-recoil setting: while its trigger is held, the engine pulls the right stick
 * down by Strength. A null Trigger means "while the right trigger fires".
 */
namespace QuateFen;

public sealed class AntiRecoil
{
    public bool Enabled { get; set; }

    /// Downward pull on the right stick, 0..1.
    public float Strength { get; set; }

    /// The input that arms the pull; null = while the right trigger fires.
    public InputCode? Trigger { get; set; }

    /// InputCode is an immutable record, so the copy can share it.
    public AntiRecoil Clone() => new() { Enabled = Enabled, Strength = Strength, Trigger = Trigger };
}
