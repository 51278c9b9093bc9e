/*
 * Tests for the app services: AppSettingsStore defaults and persistence, UpdateChecker against a
 * FakeHttp server, AppLog file rotation, ControllerEmulator's conversion into Xbox 360 report
 * ranges, and the pad bits and labels behind bindable buttons and input codes. Stores and the log
 * write into a TestDir. AppLog is static, so its test resets it afterwards.
 */
using System.Net;
using System.Reflection;
using Nefarius.ViGEm.Client.Targets;
using Nefarius.ViGEm.Client.Targets.Xbox360;

namespace QuateFen.Tests;

public class ServiceTests
{
    [Fact]
    public void SettingsDefaultWhenMissingOrUnreadable()
    {
        using var dir = new TestDir();
        var store = new AppSettingsStore(dir.Path);
        // With no settings.json, the store returns defaults, including a ToggleKey of 0x77.
        Assert.Equal(0x77u, store.Load().ToggleKey);

        // A malformed file yields the full defaults instead of an exception: 1000 Hz ticks, crash
        // reports off, and eight tuning hotkeys, the last of which decreases the anti-deadzone.
        File.WriteAllText(Path.Combine(dir.Path, "settings.json"), "{broken");
        var s = store.Load();

        Assert.Equal(1000, s.TickRateHz);
        Assert.False(s.SendCrashReports);
        Assert.Equal(8, s.TuningHotkeys.Count);
        Assert.Equal(TuningDirection.Decrease, s.TuningHotkeys[7].Direction);
        Assert.Equal(TuningTarget.AntiDeadzone, s.TuningHotkeys[7].Target);
    }

    [Fact]
    public void SettingsSurviveSaveAndLoad()
    {
        using var dir = new TestDir();
        var store = new AppSettingsStore(dir.Path);
        var s = new AppSettings { TickRateHz = 250, ToggleKey = 0x75, SkippedUpdateVersion = "2.0.0", ControllerDeviceKind = ControllerDeviceKind.Hid, ControllerDeviceId = @"\\?\hid#1" };
        // Changes an item inside the hotkey list, which record equality on the list reference
        // would not see.
        s.TuningHotkeys[0].Vk = 0x6B;

        store.Save(s);
        var loaded = store.Load();

        // Record equality compares the list by reference, so the loaded list is swapped in here
        // and its content is checked on the next line.
        Assert.Equal(s with { TuningHotkeys = loaded.TuningHotkeys }, loaded);
        Assert.Equal(0x6Bu, loaded.TuningHotkeys[0].Vk);
    }

    private static Task<UpdateCheckResult> Check(HttpStatusCode status, string body) =>
        UpdateChecker.CheckAsync(new FakeHttp(status, body));

    [Fact]
    public async Task UpdateCheckFindsANewerVersion()
    {
        // The two-part version 99.1 is read so that its third field is 0. The result is Newer,
        // with the download url and notes attached.
        var r = await Check(HttpStatusCode.OK, "{\"version\":\"99.1\",\"url\":\"https://example.test/dl\",\"notes\":\"Fixes\"}");

        Assert.Equal(UpdateOutcome.Newer, r.Status);
        Assert.Equal("99.1.0", r.Info!.Latest.ToString(3));
        Assert.Equal("https://example.test/dl", r.Info.DownloadUrl);
        Assert.Equal("Fixes", r.Info.Notes);
    }

    [Fact]
    public async Task UpdateCheckOnTheSameVersionIsUpToDate()
    {
        // Uses the running build's own version, so the test doesn't depend on a fixed number.
        var current = UpdateChecker.CurrentVersion.ToString(3);

        var r = await Check(HttpStatusCode.OK, $"{{\"version\":\"{current}\",\"url\":\"u\"}}");

        Assert.Equal(UpdateOutcome.UpToDate, r.Status);
        // An equal version yields UpToDate with no update info.
        Assert.Null(r.Info);
    }

    /// <summary>
    /// A server error, a version string that doesn't parse and a missing version each give Failed
    /// instead of throwing.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.InternalServerError, "{\"version\":\"99.0.0\",\"url\":\"u\"}")]
    [InlineData(HttpStatusCode.OK, "{\"version\":\"latest\",\"url\":\"u\"}")]
    [InlineData(HttpStatusCode.OK, "{\"url\":\"u\"}")]
    public async Task UpdateCheckFailuresAreReportedAsFailed(HttpStatusCode status, string body) =>
        Assert.Equal(UpdateOutcome.Failed, (await Check(status, body)).Status);

    [Fact]
    public void LogRotatesToOneBackupPastTheLimit()
    {
        using var dir = new TestDir();
        try
        {
            // Points the static log at the temp folder. The finally block restores it, so later
            // tests log as usual.
            AppLog.Reconfigure(dir.Path);
            var line = new string('x', 1024);
            // Sixty 1 KiB lines push the file past MaxBytes, which forces a rotation partway
            // through.
            for (int i = 0; i < 60; i++) AppLog.Info(line);
            AppLog.Error("after rotation", new InvalidOperationException("boom"));

            var current = File.ReadAllText(Path.Combine(dir.Path, "app.log"));
            // The single backup, app.log.1, holds the oversized file, while app.log restarts below
            // the limit.
            Assert.True(new FileInfo(Path.Combine(dir.Path, "app.log.1")).Length > AppLog.MaxBytes);
            Assert.True(current.Length < AppLog.MaxBytes);
            // Error lines carry an ERROR level field followed by the exception's type and message.
            Assert.Contains(" | ERROR | after rotation", current);
            Assert.Contains("InvalidOperationException: boom", current);
        }
        finally { AppLog.ResetForTests(); }
    }

    [Fact]
    public void EmulatorSendsSticksAndTriggersInTheirRawRanges()
    {
        using var emulator = new ControllerEmulator();
        // Reads the private _pad field by reflection, so the report actually handed to the pad can
        // be inspected.
        var pad = (Xbox360Controller)typeof(ControllerEmulator)
            .GetField("_pad", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(emulator)!;

        // Sticks map -1..1 onto the full short range: 1 gives 32767, -1 gives -32768, 0.5 gives
        // 16383, and 2 is clamped to 32767.
        emulator.SetLeftStick(1f, -1f);
        emulator.SetRightStick(0.5f, 2f);
        // Triggers map 0..1 onto 0..255: 0.5 gives 127 and -1 is clamped to 0. true selects the
        // left trigger and false the right.
        emulator.SetTrigger(true, 0.5f);
        emulator.SetTrigger(false, -1f);
        emulator.SetButton(BindableButtons.ToVigem(PadButton.LB), true);
        // The setters only stage values; nothing reaches the pad until Submit.
        Assert.Null(pad.Submitted);
        emulator.Submit();

        var report = pad.Submitted!;
        Assert.Equal(32767, report.Axes[Xbox360Axis.LeftThumbX]);
        Assert.Equal(-32768, report.Axes[Xbox360Axis.LeftThumbY]);
        Assert.Equal(16383, report.Axes[Xbox360Axis.RightThumbX]);
        Assert.Equal(32767, report.Axes[Xbox360Axis.RightThumbY]);
        Assert.Equal(127, report.Sliders[Xbox360Slider.LeftTrigger]);
        Assert.Equal(0, report.Sliders[Xbox360Slider.RightTrigger]);
        // LB is the only button pressed, so the mask is that single bit.
        Assert.Equal(0x0100, report.Buttons);
    }

    [Fact]
    public void EveryBindableButtonHasItsOwnPadBitAndALabel()
    {
        // When the count of distinct bits equals the PadButton count, no two buttons share a pad
        // bit.
        var bits = BindableButtons.All.Select(b => (ushort)BindableButtons.ToVigem(b)).ToList();

        Assert.Equal(Enum.GetValues<PadButton>().Length, bits.Distinct().Count());
        Assert.Equal("LS click", BindableButtons.Label(PadButton.LStickClick));
    }

    /// <summary>
    /// Known keys get names, and numpad digits show as NumN. An unnamed code falls back to VK_ plus
    /// its hex value.
    /// </summary>
    [Theory]
    [InlineData(0x70u, "F1")]
    [InlineData(0x63u, "Num3")]
    [InlineData(0x51u, "Q")]
    [InlineData(0xFFu, "VK_FF")]
    public void KeyCodesShowReadableNames(uint vk, string text) =>
        Assert.Equal(text, InputCode.Key(vk).Display);

    [Fact]
    public void InputCodesShowTheirKindsLabel()
    {
        Assert.Equal("MB5", InputCode.Btn(MouseBtn.X2).Display);
        Assert.Equal("Wheel ↓", InputCode.Scroll(WheelDir.Down).Display);
        Assert.Equal("Pad RS→", InputCode.Pad(PhysInput.RStickRight).Display);
        // Unbound shows a dash and reports kind None.
        Assert.Equal("—", InputCode.Unbound.Display);
        Assert.Equal(InputKind.None, InputCode.Unbound.Kind);
    }
}
