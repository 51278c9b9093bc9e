/*
 * Tests for licensing. TrialStore keeps a seven-day trial start tied to a machine fingerprint.
 * LicenseValidator talks to the license server through an injected HttpMessageHandler and turns
 * server answers and network failures into result objects. The tier helpers decide which paid
 * features unlock. Stores point at a fresh TestDir, so files don't leak between tests, and
 * FakeHttp records the last request so the path and body sent can be checked.
 */
using System.Net;

namespace QuateFen.Tests;

public class LicenseTests
{
    /// <summary>
    /// The fingerprint each Store here reports for the current machine. Tests write other values to
    /// simulate a record saved on a different machine.
    /// </summary>
    private const string ThisMachine = "fp-this";

    /// <summary>
    /// The lambda replaces the real hardware fingerprint, so results don't depend on the machine
    /// running the tests.
    /// </summary>
    private static TrialStore Store(TestDir dir) =>
        new(dir.Path, @"SOFTWARE\QuateFenTests", () => ThisMachine);

    /// <summary>
    /// Writes trial.json by hand in the shape the store reads. StartUtc uses the round-trip (O)
    /// format, so the exact DateTime compares equal after loading.
    /// </summary>
    private static void WriteTrial(TestDir dir, DateTime start, string fingerprint) =>
        File.WriteAllText(Path.Combine(dir.Path, "trial.json"),
            $"{{\"StartUtc\":\"{start:O}\",\"Fingerprint\":\"{fingerprint}\"}}");

    [Fact]
    public void FirstRunStartsTheTrialNowAndSavesIt()
    {
        using var dir = new TestDir();
        var state = Store(dir).EnsureStarted();

        Assert.True(DateTime.UtcNow - state.StartUtc < TimeSpan.FromMinutes(1));
        Assert.Equal(ThisMachine, state.Fingerprint);
        Assert.True(TrialStore.IsValid(state));
        Assert.Equal(7, TrialStore.DaysRemaining(state));
        // A second store over the same folder loads a record equal to the one just started, which
        // proves EnsureStarted saved it.
        Assert.Equal(state, Store(dir).Load());
    }

    [Fact]
    public void AnEarlierStartForThisMachineIsKept()
    {
        using var dir = new TestDir();
        var start = DateTime.UtcNow.AddDays(-3);
        WriteTrial(dir, start, ThisMachine);

        // A start three days back with a matching fingerprint is returned unchanged rather than
        // reset.
        Assert.Equal(start, Store(dir).EnsureStarted().StartUtc);
    }

    [Theory]
    [InlineData(-3, "fp-other")]   // a record saved under another machine's fingerprint
    [InlineData(5, ThisMachine)]   // a start in the future
    public void AnUntrustedStartRestartsTheTrialNow(int daysFromNow, string fingerprint)
    {
        using var dir = new TestDir();
        // Both cases count as unusable. A mismatched fingerprint or a start later than now is
        // replaced by a new start at the current time, stamped with this machine's fingerprint.
        WriteTrial(dir, DateTime.UtcNow.AddDays(daysFromNow), fingerprint);

        var state = Store(dir).EnsureStarted();

        Assert.True(DateTime.UtcNow - state.StartUtc < TimeSpan.FromMinutes(1));
        Assert.Equal(ThisMachine, state.Fingerprint);
    }

    [Theory]
    [InlineData(4.7, true, 3)]
    [InlineData(7.01, false, 0)]
    public void TrialExpiresAfterSevenDaysAndRoundsDaysUp(double daysAgo, bool valid, int daysLeft)
    {
        // Worked values: 4.7 days used leaves 2.3, which rounds up to 3. At 7.01 days used the
        // trial is past the limit, so it is invalid and the count stops at 0 instead of going
        // negative.
        var state = new TrialState(DateTime.UtcNow.AddDays(-daysAgo));

        Assert.Equal(valid, TrialStore.IsValid(state));
        Assert.Equal(daysLeft, TrialStore.DaysRemaining(state));
    }

    [Fact]
    public void FingerprintIsStablePerMachine()
    {
        Assert.Equal(HardwareFingerprint.Get(), HardwareFingerprint.Get());
        Assert.False(string.IsNullOrWhiteSpace(HardwareFingerprint.Get()));
    }

    [Fact]
    public async Task ActivationRefusalCarriesTheServersDetail()
    {
        var http = new FakeHttp(HttpStatusCode.NotFound, "{\"detail\":\"License key not found\"}");

        // The key is sent trimmed: the surrounding spaces are dropped before it goes into the
        // request body.
        var r = await new LicenseValidator(http).ActivateAsync("  KEY-1  ", "pc");

        Assert.False(r.Success);
        Assert.Null(r.ActivationId);
        // On a 404, the server's detail text becomes the error and no activation id is returned.
        Assert.Equal("License key not found", r.Error);
        Assert.Equal("/v1/customer-portal/license-keys/activate", http.LastRequest!.RequestUri!.AbsolutePath);
        Assert.Contains("\"key\":\"KEY-1\"", await http.LastRequest.Content!.ReadAsStringAsync());
    }

    [Theory]
    [InlineData("revoked", "expired")]
    [InlineData("disabled", "disabled")]
    public async Task ValidationOfARevokedOrDisabledKeyIsNotValid(string serverStatus, string status)
    {
        // limit_activations is sent as a string and Limit stays null, while the numeric usage of 2
        // is read. The benefit id still resolves to Lifetime.
        var http = new FakeHttp(HttpStatusCode.OK,
            $"{{\"status\":\"{serverStatus}\",\"benefit_id\":\"32162D4C-9218-4982-B4C5-7FDF5AA7B6FD\",\"usage\":2,\"limit_activations\":\"5\"}}");

        var r = await new LicenseValidator(http).ValidateAsync("KEY", "act");

        Assert.False(r.Valid);
        // revoked is reported as expired while disabled passes through unchanged. In both cases
        // Valid is false, even though the tier is still resolved.
        Assert.Equal(status, r.Status);
        Assert.Equal(LicenseTier.Lifetime, r.Tier);
        Assert.Equal(2, r.Usage);
        Assert.Null(r.Limit);
    }

    [Fact]
    public async Task ValidationRejectedByTheServerIsInvalid()
    {
        // A refusal whose body is not JSON falls back to the status invalid and the generic
        // message License invalid.
        var r = await new LicenseValidator(new FakeHttp(HttpStatusCode.NotFound, "not json")).ValidateAsync("KEY", "act");

        Assert.Equal("invalid", r.Status);
        Assert.Equal("License invalid", r.Error);
    }

    /// <summary>
    /// Each failure is paired with the exact message the validator returns: a transport failure
    /// reads as unreachable and a cancellation as a timeout.
    /// </summary>
    public static TheoryData<Exception, string> NetworkFailures => new()
    {
        { new HttpRequestException("no route"), "Could not reach license server. Check your internet connection." },
        { new TaskCanceledException(), "License server timed out." },
    };

    [Theory]
    [MemberData(nameof(NetworkFailures))]
    public async Task NetworkFailuresAreUnreachableNotExceptions(Exception error, string message)
    {
        // FakeHttp throws the given exception on send, so all three calls take the failure path.
        // None of them may throw, and validation also reports the status unreachable.
        var v = new LicenseValidator(new FakeHttp(HttpStatusCode.OK, error: error));

        var validation = await v.ValidateAsync("KEY", "act");
        var activation = await v.ActivateAsync("KEY", "pc");
        var deactivation = await v.DeactivateAsync("KEY", "act");

        Assert.Equal("unreachable", validation.Status);
        Assert.Equal(message, validation.Error);
        Assert.Equal(message, activation.Error);
        Assert.Equal(message, deactivation.Error);
    }

    [Fact]
    public async Task DeactivationOnlySucceedsOnNoContent()
    {
        // A 200 with an error body is still a failure because only No Content counts as success.
        // The body's error text is passed through.
        var r = await new LicenseValidator(new FakeHttp(HttpStatusCode.OK, "{\"error\":\"nope\"}")).DeactivateAsync("KEY", "act");

        Assert.False(r.Success);
        Assert.Equal("nope", r.Error);
    }

    [Theory]
    [InlineData("granted", "active")]
    [InlineData("revoked", "expired")]
    [InlineData("something", "something")]
    public void MapStatusFoldsTheServersStates(string server, string mapped) =>
        Assert.Equal(mapped, LicenseValidator.MapStatus(server));

    /// <summary>
    /// A non-string detail is returned as its raw JSON text, a non-string error is ignored, and
    /// bodies that are not JSON objects give null.
    /// </summary>
    [Theory]
    [InlineData("{\"detail\":[{\"msg\":\"x\"}]}", "[{\"msg\":\"x\"}]")]
    [InlineData("{\"error\":\"bad key\"}", "bad key")]
    [InlineData("{\"error\":5}", null)]
    [InlineData("<html>", null)]
    [InlineData(" ", null)]
    public void ReadErrorFindsTheServersMessage(string body, string? expected) =>
        Assert.Equal(expected, LicenseValidator.ReadError(body));

    /// <summary>
    /// An unknown or null benefit id falls back to Basic rather than failing.
    /// </summary>
    [Theory]
    [InlineData("A0201B08-B893-41E9-BE17-7DA6CD5A4A12", LicenseTier.Subscriber)]
    [InlineData("5442e0fc-ba89-44e7-ab0f-899d5a7d48da", LicenseTier.Lifetime)]
    [InlineData("unknown", LicenseTier.Basic)]
    [InlineData(null, LicenseTier.Basic)]
    public void BenefitIdsMapToTiers(string? id, LicenseTier tier) =>
        Assert.Equal(tier, LicenseTierMap.FromBenefitId(id));

    [Theory]
    [InlineData(LicenseTier.Trial, false)]
    [InlineData(LicenseTier.Basic, false)]
    [InlineData(LicenseTier.Subscriber, true)]
    [InlineData(LicenseTier.Lifetime, true)]
    public void OnlyPaidTiersUnlockMacrosAndAntiRecoil(LicenseTier tier, bool allowed)
    {
        // Both features share one gate: Trial and Basic are refused, while Subscriber and Lifetime
        // are allowed.
        Assert.Equal(allowed, TierFeatures.MacrosAllowed(tier));
        Assert.Equal(allowed, TierFeatures.AntiRecoilAllowed(tier));
    }

    [Fact]
    public void UnreadableLicenseFileLoadsAsUnlicensed()
    {
        using var dir = new TestDir();
        // A key stored as plain text is not accepted: Load returns null, so the machine counts as
        // unlicensed.
        File.WriteAllText(Path.Combine(dir.Path, "license.json"), "{\"Key\":\"plain text is not accepted\"}");

        Assert.Null(new LicenseStore(dir.Path).Load());
    }
}
