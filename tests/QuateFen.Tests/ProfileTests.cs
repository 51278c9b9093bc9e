/*
 * Tests for binding profiles. BindingProfileStore loads and saves profiles.json in a TestDir,
 * BindingProfile holds mappings, alternates, combos, macros and anti-recoil, and MacroTemplates
 * builds macros. RichProfile fills the parts that the round-trip and clone tests compare, and
 * AssertSameProfile checks them one by one, so a field dropped by serialization or cloning shows
 * up as a failure.
 */
using System.Text.Json;

namespace QuateFen.Tests;

public class ProfileTests
{
    [Fact]
    public void FirstLoadCreatesAndSavesTheApexPreset()
    {
        using var dir = new TestDir();
        var state = new BindingProfileStore(dir.Path).Load();

        Assert.Equal("Apex", state.ActiveName);
        // The preset binds A to key 0x20. Load writes the file immediately rather than waiting for
        // a save.
        Assert.Equal(InputCode.Key(0x20), Assert.Single(state.Profiles).Get(PadButton.A));
        Assert.True(File.Exists(Path.Combine(dir.Path, "profiles.json")));
    }

    [Theory]
    [InlineData("null")]
    [InlineData("{\"ActiveName\":\"x\",\"Profiles\":[]}")]
    [InlineData("{not json")]
    public void UnusableFileIsReplacedByTheApexPreset(string content)
    {
        using var dir = new TestDir();
        File.WriteAllText(Path.Combine(dir.Path, "profiles.json"), content);

        // A JSON null, a state with no profiles and malformed JSON are each discarded, and the
        // store falls back to the single Apex preset.
        var state = new BindingProfileStore(dir.Path).Load();

        Assert.Equal("Apex", Assert.Single(state.Profiles).Name);
    }

    private static BindingProfile RichProfile()
    {
        // Starts from the Apex preset, so a macro is already present. It then adds an alternate, a
        // two-output combo, enabled anti-recoil and the MouseOnly input source.
        var p = BindingProfile.AggressiveApex();
        p.AddAlt(PadButton.A, InputCode.Btn(MouseBtn.X1));
        p.Combos.Add(new BindingCombo { Trigger = InputCode.Key(0x46), Outputs = { PadButton.A, PadButton.B } });
        p.AntiRecoil = new AntiRecoil { Enabled = true, Strength = 0.4f, Trigger = InputCode.Btn(MouseBtn.Left) };
        p.InputSource = InputSource.MouseOnly;
        return p;
    }

    private static void AssertSameProfile(BindingProfile expected, BindingProfile actual)
    {
        Assert.Equal(expected.Name, actual.Name);
        Assert.Equal(expected.Get(PadButton.Y), actual.Get(PadButton.Y));
        Assert.Equal(expected.GetAlts(PadButton.A), actual.GetAlts(PadButton.A));
        Assert.Equal(expected.Combos[0].Outputs, actual.Combos[0].Outputs);
        Assert.Equal(expected.Combos[0].Trigger, actual.Combos[0].Trigger);
        Assert.Equal(expected.Macros[0].Trigger, actual.Macros[0].Trigger);
        Assert.Equal(expected.Macros[0].Steps.Count, actual.Macros[0].Steps.Count);
        // The last checks compare against fixed values instead of expected, so a field lost on
        // both sides can't pass by matching itself.
        Assert.True(actual.FiringAimFeelEnabled);
        Assert.Equal(InputSource.MouseOnly, actual.InputSource);
        Assert.True(actual.AntiRecoil.Enabled);
        Assert.Equal(0.4f, actual.AntiRecoil.Strength);
        Assert.Equal(expected.AntiRecoil.Trigger, actual.AntiRecoil.Trigger);
    }

    [Fact]
    public void ProfileSurvivesSaveAndLoad()
    {
        using var dir = new TestDir();
        var p = RichProfile();
        // Saving through one store and loading through a new one proves the data comes from disk,
        // not from memory.
        new BindingProfileStore(dir.Path).Save(new BindingProfileStore.State { ActiveName = p.Name, Profiles = { p } });

        var loaded = new BindingProfileStore(dir.Path).Load();

        Assert.Equal(p.Name, loaded.ActiveName);
        AssertSameProfile(p, Assert.Single(loaded.Profiles));
        // Save must not leave its temporary profiles.json.tmp behind.
        Assert.False(File.Exists(Path.Combine(dir.Path, "profiles.json.tmp")));
    }

    [Fact]
    public void ProfileSurvivesTheExportImportJsonRoundTrip()
    {
        var p = RichProfile();
        // Plain JsonSerializer without custom converters or naming options must round-trip the
        // whole profile.
        var json = JsonSerializer.Serialize(p, new JsonSerializerOptions { WriteIndented = true });

        AssertSameProfile(p, JsonSerializer.Deserialize<BindingProfile>(json)!);
    }

    [Fact]
    public void CloneIsIndependentOfTheOriginal()
    {
        var p = RichProfile();
        var c = p.Clone("Copy");

        // Each edit reaches a different nested part of the copy: the main map, the alternates, a
        // combo's output list, a macro step and the anti-recoil settings.
        c.Set(PadButton.Y, InputCode.Key(0x59));
        c.AddAlt(PadButton.A, InputCode.Key(0x41));
        c.Combos[0].Outputs.Add(PadButton.X);
        c.Macros[0].Steps[0].PressMs = 999;
        c.AntiRecoil.Strength = 0.9f;

        Assert.Equal("Copy", c.Name);
        // The original keeps its values, so Clone copies these nested collections and objects
        // instead of sharing them. Apex binds Y to wheel up.
        Assert.Equal(InputCode.Scroll(WheelDir.Up), p.Get(PadButton.Y));
        Assert.Single(p.GetAlts(PadButton.A));
        Assert.Equal(2, p.Combos[0].Outputs.Count);
        Assert.NotEqual(999, p.Macros[0].Steps[0].PressMs);
        Assert.Equal(0.4f, p.AntiRecoil.Strength);
        // The copy still carries the Enabled flag it was cloned with.
        Assert.True(c.AntiRecoil.Enabled);
    }

    [Fact]
    public void RemovingTheLastAltDropsTheButtonAndBadIndexesAreIgnored()
    {
        var p = new BindingProfile();
        p.AddAlt(PadButton.B, InputCode.Key(0x42));
        // Index 5 is past the single alternate, so SetAlt ignores it. RemoveAlt at index 1 is out
        // of range too and does nothing.
        p.SetAlt(PadButton.B, 5, InputCode.Key(0x43));
        p.RemoveAlt(PadButton.B, 1);
        Assert.Equal(InputCode.Key(0x42), Assert.Single(p.GetAlts(PadButton.B)));

        p.RemoveAlt(PadButton.B, 0);
        // Removing the only alternate deletes the button's MapAlt entry instead of leaving an
        // empty list.
        Assert.False(p.MapAlt.ContainsKey(PadButton.B));
    }

    [Fact]
    public void AggressiveApexBindsAFreshLoopingStickPulseToRightMouse()
    {
        var a = BindingProfile.AggressiveApex();
        var b = BindingProfile.AggressiveApex();

        // The preset has exactly one macro. It fires on the right mouse button, repeats while
        // held, and moves the right stick without pressing any pad button.
        var pulse = Assert.Single(a.Macros);
        Assert.Equal(InputCode.Btn(MouseBtn.Right), pulse.Trigger);
        Assert.True(pulse.LoopWhileHeld);
        Assert.All(pulse.Steps, s => Assert.False(s.PressButton));
        Assert.Contains(pulse.Steps, s => s.StickRX != 0 || s.StickRY != 0);
        // Each call builds its own macro instance, so playback state on one profile can't leak
        // into another.
        Assert.NotSame(pulse, b.Macros[0]);
    }

    [Fact]
    public void MacroTemplatesAreFreshEachCall()
    {
        var first = MacroTemplates.Strafe();
        first.Steps.Clear();

        // Clearing one Strafe result's steps leaves the next call with its two steps, so templates
        // are built anew each time rather than shared.
        Assert.Equal(2, MacroTemplates.Strafe().Steps.Count);
        Assert.NotSame(MacroTemplates.StickPulse().Steps, MacroTemplates.StickPulse().Steps);
    }

    [Fact]
    public void MacroCloneStartsIdle()
    {
        var m = MacroTemplates.BunnyHop();
        // Simulates a macro mid-playback.
        m.IsPlaying = true;
        m.StepIndex = 1;

        var c = m.Clone();

        // The clone resets the playing state and step index, and copies each step object.
        Assert.False(c.IsPlaying);
        Assert.Equal(0, c.StepIndex);
        Assert.NotSame(m.Steps[0], c.Steps[0]);
    }
}
