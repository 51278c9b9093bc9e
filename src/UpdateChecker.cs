/*
 * Asks the update server for a small JSON manifest, {"version": "2.4.1", "url": "…", "notes": "…"},
 * and compares its version with the running assembly's. Any network, status or parse failure is
 * reported as Failed, never as an exception.
 */
using System;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;

namespace QuateFen;

public enum UpdateOutcome { Newer, UpToDate, Failed }

public sealed record UpdateInfo(Version Latest, string DownloadUrl, string? Notes);

public sealed record UpdateCheckResult(UpdateOutcome Status, UpdateInfo? Info);

public static class UpdateChecker
{
    private const string ManifestUrl = "https://padtool.example/quatefen/latest.json";

    /// The assembly version, set by &lt;Version&gt; in the project file.
    public static Version CurrentVersion { get; } =
        typeof(UpdateChecker).Assembly.GetName().Version ?? new Version(0, 0, 0);

    private static readonly HttpClient DefaultHttp = BuildClient(handler: null);

    private static HttpClient BuildClient(HttpMessageHandler? handler)
    {
        var client = handler is null ? new HttpClient() : new HttpClient(handler);
        client.Timeout = Tuning.License.HttpTimeout;
        return client;
    }

    /// <summary>Test seam: pass a handler to fake the update server.</summary>
    public static async Task<UpdateCheckResult> CheckAsync(HttpMessageHandler? handler = null)
    {
        try
        {
            var http = handler is null ? DefaultHttp : BuildClient(handler);
            string text = await http.GetStringAsync(ManifestUrl);
            using JsonDocument doc = JsonDocument.Parse(text);
            JsonElement root = doc.RootElement;
            var latest = Normalize(Version.Parse(root.GetProperty("version").GetString()!));
            string url = root.GetProperty("url").GetString()!;
            string? notes = root.TryGetProperty("notes", out JsonElement n) ? n.GetString() : null;
            return latest > Normalize(CurrentVersion)
                ? new UpdateCheckResult(UpdateOutcome.Newer, new UpdateInfo(latest, url, notes))
                : new UpdateCheckResult(UpdateOutcome.UpToDate, null);
        }
        catch
        {
            return new UpdateCheckResult(UpdateOutcome.Failed, null);
        }
    }

    /// Keeps major.minor.build, so 2.4.1 and 2.4.1.0 compare equal and 2.5 shows as 2.5.0.
    private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));
}
