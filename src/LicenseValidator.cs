/*
 * Wraps the online licence service's activate, validate and deactivate endpoints and turns every
 * outcome into a small result record instead of an exception. Each public method trims the key,
 * posts a JSON body with the fixed organization id to a relative path on the shared or injected
 * client, and reads the body before checking the status so that failures can carry the server's
 * own message through ReadError. Successful responses are parsed for status, benefit tier and
 * activation counts, with MapStatus folding the raw status. Network errors, timeouts and any other
 * exception become fixed messages. Validation marks server rejections "invalid" and every caught
 * exception "unreachable".
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace QuateFen;

/// <summary>
/// Pure Polar.sh license call site. No UI, no service state, no Registry —
/// the caller decides what to do with the result.
/// Three public methods: <see cref="ActivateAsync"/> / <see cref="ValidateAsync"/> /
/// <see cref="DeactivateAsync"/>. Each one takes the raw key, calls Polar, and returns a
/// tiny result record.
///
/// Errors are surfaced as a result record (Error set, no exception escape) so the caller can
/// render a message without try/catch noise. Network failures carry a readable message in
/// Error, and validation reports them with Status = "unreachable".
/// </summary>
public sealed class LicenseValidator
{
    /// <summary>
    /// Sent as organization_id in every request body.
    /// </summary>
    private const string PolarOrganizationId = "YOUR_POLAR_ORGANIZATION_ID";

    // Timeout comes from Tuning.License.HttpTimeout.
    private static readonly HttpClient DefaultHttp = BuildClient(handler: null);

    /// <summary>
    /// Either the process-wide DefaultHttp or a client built around an injected handler; the
    /// instance never disposes it.
    /// </summary>
    private readonly HttpClient _http;

    /// <summary>
    /// Chains with a null handler, so every instance made this way shares DefaultHttp.
    /// </summary>
    public LicenseValidator() : this(handler: null) { }

    /// <summary>Test seam: pass an <see cref="HttpMessageHandler"/> to inject a fake Polar
    /// endpoint. Omit (or pass null) for the shared <see cref="DefaultHttp"/> client.</summary>
    public LicenseValidator(HttpMessageHandler? handler)
    {
        _http = handler is null ? DefaultHttp : BuildClient(handler);
    }

    /// <summary>
    /// The base address lets the methods post to relative paths such as
    /// /v1/customer-portal/license-keys/activate, and the Accept header asks for JSON bodies, which
    /// the parsing below relies on.
    /// </summary>
    private static HttpClient BuildClient(HttpMessageHandler? handler)
    {
        HttpClient client = handler is null ? new HttpClient() : new HttpClient(handler);
        client.BaseAddress = new Uri("https://api.polar.sh");
        client.Timeout = Tuning.License.HttpTimeout;
        client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        return client;
    }

    /// <summary>Polar returns <c>{"usage": 2, "limit_activations": 20, ...}</c> on activate/
    /// validate. Both are optional — when absent or non-numeric they come back null so the UI
    /// just hides the count line.</summary>
    private static (int? Usage, int? Limit) ReadUsage(JsonElement el)
    {
        // Each field is read only when it is a JSON number, so {"usage": 2} with no
        // limit_activations gives (2, null), and "usage": "2" gives null.
        int? usage = el.TryGetProperty("usage", out JsonElement u) && u.ValueKind == JsonValueKind.Number ? u.GetInt32() : null;
        int? limit = el.TryGetProperty("limit_activations", out JsonElement l) && l.ValueKind == JsonValueKind.Number ? l.GetInt32() : null;
        return (usage, limit);
    }

    /// <summary>Activate a key for this device. Returns activation_id + status on success,
    /// otherwise an unsuccessful result with the error message.</summary>
    public async Task<ActivationResult> ActivateAsync(string licenseKey, string label)
    {
        // Trimming drops whitespace picked up when a key is pasted; label travels with the key.
        var body = new { key = licenseKey.Trim(), organization_id = PolarOrganizationId, label };

        try
        {
            using HttpResponseMessage resp = await _http.PostAsJsonAsync("/v1/customer-portal/license-keys/activate", body);
            // Read before the status check so a failure body can still feed ReadError.
            string text = await resp.Content.ReadAsStringAsync();

            // On failure the id and status are null and the tier is Basic; the message comes from
            // the body, or the fixed text when ReadError finds nothing.
            if (!resp.IsSuccessStatusCode)
                return new ActivationResult(false, null, null, LicenseTier.Basic, ReadError(text) ?? "Activation failed", null, null);

            using JsonDocument doc = JsonDocument.Parse(text);
            JsonElement root = doc.RootElement;
            // GetProperty throws when id or license_key is missing, and that exception falls
            // through to the generic catch as "Unexpected error: …".
            string? activationId = root.GetProperty("id").GetString();
            JsonElement lk = root.GetProperty("license_key");
            // Here the status sits inside the nested license_key object; a JSON null status counts
            // as "granted".
            string status = lk.GetProperty("status").GetString() ?? "granted";
            JsonElement bid;
            // benefit_id is optional; when it is absent, LicenseTierMap.FromBenefitId receives
            // null.
            LicenseTier tier = LicenseTierMap.FromBenefitId(lk.TryGetProperty("benefit_id", out bid) ? bid.GetString() : null);
            var (usage, limit) = ReadUsage(lk);
            // Success is true for any 2xx response, even when the key is revoked; the caller must
            // check Status, where "revoked" arrives as "expired".
            return new ActivationResult(true, activationId, MapStatus(status), tier, null, usage, limit);
        }
        catch (HttpRequestException)
        {
            // HttpRequestException covers failures to connect or send.
            return new ActivationResult(false, null, null, LicenseTier.Basic,
                "Could not reach license server. Check your internet connection.", null, null);
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports its Timeout elapsing as a TaskCanceledException.
            return new ActivationResult(false, null, null, LicenseTier.Basic,
                "License server timed out.", null, null);
        }
        catch (Exception ex)
        {
            // Also catches JSON parse failures and missing properties from the success path.
            return new ActivationResult(false, null, null, LicenseTier.Basic, $"Unexpected error: {ex.Message}", null, null);
        }
    }

    /// <summary>Validate a previously-activated key. A live re-validation tells us whether the
    /// activation is still granted by Polar and which benefit/tier to trust going forward.</summary>
    public async Task<ValidationResult> ValidateAsync(string licenseKey, string activationId)
    {
        // Unlike activation, this sends the activation_id returned earlier instead of a label.
        var body = new { key = licenseKey.Trim(), organization_id = PolarOrganizationId, activation_id = activationId };

        try
        {
            using HttpResponseMessage resp = await _http.PostAsJsonAsync("/v1/customer-portal/license-keys/validate", body);
            string text = await resp.Content.ReadAsStringAsync();

            // A non-success status is reported as "invalid", which keeps server rejections apart
            // from the "unreachable" network cases below.
            if (!resp.IsSuccessStatusCode)
                return new ValidationResult(false, "invalid", LicenseTier.Basic, ReadError(text) ?? "License invalid", null, null);

            using JsonDocument doc = JsonDocument.Parse(text);
            JsonElement root = doc.RootElement;
            // In the validate response the status, benefit_id and counts sit at the root, not
            // under license_key.
            string status = root.GetProperty("status").GetString() ?? "granted";
            JsonElement bid;
            LicenseTier tier = LicenseTierMap.FromBenefitId(root.TryGetProperty("benefit_id", out bid) ? bid.GetString() : null);
            var (usage, limit) = ReadUsage(root);
            // Valid holds only for a raw "granted"; for example "disabled" gives Valid false with
            // Status "disabled".
            return new ValidationResult(status == "granted", MapStatus(status), tier, null, usage, limit);
        }
        catch (HttpRequestException)
        {
            // "unreachable" tells the caller that the key was not judged at all.
            return new ValidationResult(false, "unreachable", LicenseTier.Basic,
                "Could not reach license server. Check your internet connection.", null, null);
        }
        catch (TaskCanceledException)
        {
            return new ValidationResult(false, "unreachable", LicenseTier.Basic,
                "License server timed out.", null, null);
        }
        catch (Exception ex)
        {
            // Parse errors in a success body land here too and are reported as "unreachable".
            return new ValidationResult(false, "unreachable", LicenseTier.Basic, $"Unexpected error: {ex.Message}", null, null);
        }
    }

    /// <summary>Best-effort deactivation. Returns true on a 204; false + Error string on other
    /// codes or network failures.</summary>
    public async Task<DeactivationResult> DeactivateAsync(string licenseKey, string activationId)
    {
        // Same shape as the validate body, aimed at the deactivate endpoint.
        var body = new { key = licenseKey.Trim(), organization_id = PolarOrganizationId, activation_id = activationId };

        try
        {
            using HttpResponseMessage resp = await _http.PostAsJsonAsync("/v1/customer-portal/license-keys/deactivate", body);

            // 204 = Polar deactivated it.
            if (resp.StatusCode == System.Net.HttpStatusCode.NoContent)
                return new DeactivationResult(true, null);

            // Any other status, 200 included, counts as failure, and its body is searched for a
            // message.
            string text = await resp.Content.ReadAsStringAsync();
            return new DeactivationResult(false, ReadError(text) ?? "Deactivation failed");
        }
        catch (HttpRequestException)
        {
            return new DeactivationResult(false, "Could not reach license server. Check your internet connection.");
        }
        catch (TaskCanceledException)
        {
            return new DeactivationResult(false, "License server timed out.");
        }
        catch (Exception ex)
        {
            // Error is non-null exactly when Success is false.
            return new DeactivationResult(false, $"Unexpected error: {ex.Message}");
        }
    }

    /// <summary>Polar.sh's status enum is the lower-case strings <c>granted</c> |
    /// <c>revoked</c> | <c>disabled</c>. We fold it to <c>active</c> | <c>expired</c> |
    /// <c>disabled</c>, so revoked keys share the render path of expired ones.</summary>
    internal static string MapStatus(string polarStatus) => polarStatus switch
    {
        "granted" => "active",
        "revoked" => "expired",
        "disabled" => "disabled",
        _ => polarStatus, // unknown — pass through so the UI can display it raw
    };

    /// <summary>Polar error bodies carry a <c>detail</c> field (a string or an object). We return
    /// the string as is, or the object's JSON text, and fall back to an <c>error</c> field;
    /// null when neither is present or the body isn't JSON.</summary>
    internal static string? ReadError(string body)
    {
        // An empty or whitespace body returns null before any parse is attempted.
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            JsonElement root = doc.RootElement;
            // A string detail comes back as is, while an object or array comes back as its raw
            // JSON text, so a detail of [{"msg":"x"}] yields that JSON.
            if (root.TryGetProperty("detail", out JsonElement detail))
            {
                return detail.ValueKind == JsonValueKind.String
                    ? detail.GetString()
                    : detail.ToString();
            }
            // A non-string error value makes GetString throw, and the catch turns that into null.
            if (root.TryGetProperty("error", out JsonElement err)) return err.GetString();
        }
        catch
        {
            // Not JSON — caller falls back to its default message.
        }
        // Reached when the JSON has neither field or the parse failed.
        return null;
    }

    /// <param name="Status">"active" | "expired" | "disabled" — folded from Polar's enum.</param>
    /// <param name="Error">Non-null on failure; Status / Tier are placeholders in that case
    /// and the UI should render the message verbatim.</param>
    /// <param name="Usage">Polar's <c>usage</c> count — number of activations consumed by
    /// <i>this</i> key. Null when the field is absent or non-numeric.</param>
    /// <param name="Limit">Polar's <c>limit_activations</c> count — how many activations this
    /// key is allowed. Null when absent.</param>
    public sealed record ActivationResult(
        bool Success,
        string? ActivationId,
        string? Status,
        LicenseTier Tier,
        string? Error,
        int? Usage = null,
        int? Limit = null);

    /// <param name="Status">"active" | "expired" | "disabled" | "invalid" | "unreachable".</param>
    /// <param name="Usage">/validate sometimes echoes the activation count too; we mirror it
    /// when present so refresh calls keep showing live data without a second request.</param>
    /// <param name="Limit">See <see cref="Usage"/>.</param>
    public sealed record ValidationResult(
        bool Valid,
        string Status,
        LicenseTier Tier,
        string? Error,
        int? Usage = null,
        int? Limit = null);

    /// <summary>
    /// Error is null exactly when Success is true.
    /// </summary>
    public sealed record DeactivationResult(bool Success, string? Error);
}
