/*
 * Resolves a machine's trial start and persists it as JSON plus a mirror entry keyed by hardware
 * fingerprint. EnsureStarted loads the file, reads the mirror, keeps the earliest usable start and
 * writes it back through Save, which refreshes both copies. IsValid and DaysRemaining only compare
 * that start with the current UTC clock.
 */
using System;
using System.IO;
using System.Text.Json;

namespace QuateFen;

/// <summary>
/// Local per-machine trial record stored at %APPDATA%\QuateFen\trial.json. Each save is also
/// mirrored, keyed by the hardware fingerprint, to a second location under
/// SOFTWARE\QuateFen, so deleting %APPDATA% does not reset the trial.
/// </summary>
public sealed class TrialStore
{
    private static readonly string DefaultDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuateFen");
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private readonly string _dir;
    private readonly string _filePath;
    private readonly string _tempPath;
    private readonly string _mirrorSubPath;
    private readonly Func<string> _fingerprintFn;

    public static TimeSpan TrialLength => Tuning.Trial.Length;

    /// <summary>
    /// Each null argument falls back to a default, so a caller can point the store at another
    /// folder, mirror path or fingerprint source.
    /// </summary>
    public TrialStore(string? dir = null, string? mirrorSubPath = null, Func<string>? fingerprintFn = null)
    {
        _dir = dir ?? DefaultDir;
        _filePath = Path.Combine(_dir, "trial.json");
        _tempPath = _filePath + ".tmp";
        _mirrorSubPath = mirrorSubPath ?? @"SOFTWARE\QuateFen";
        _fingerprintFn = fingerprintFn ?? HardwareFingerprint.Get;
    }

    public TrialState? Load()
    {
        if (!File.Exists(_filePath)) return null;
        // Malformed JSON yields null, the same as a missing file, leaving EnsureStarted to rely on
        // the mirror alone.
        try { return JsonSerializer.Deserialize<TrialState>(File.ReadAllText(_filePath)); }
        catch { return null; }
    }

    public void Save(TrialState state)
    {
        Directory.CreateDirectory(_dir);
        // Writing the .tmp file first and then moving it over the target means an interrupted
        // write leaves the previous trial.json intact.
        File.WriteAllText(_tempPath, JsonSerializer.Serialize(state, Options));
        File.Move(_tempPath, _filePath, overwrite: true);
        // Reached only after the move succeeds; a record without a fingerprint is mirrored under
        // the current machine's fingerprint.
        TrialMirror.Write(state.Fingerprint ?? _fingerprintFn(), state.StartUtc, _mirrorSubPath);
    }

    /// <summary>
    /// Returns the trial record for the current machine and saves it. The start is the earliest of
    /// the primary file (only if saved under the current fingerprint) and the mirror; if neither
    /// exists or the earliest lies in the future, the trial starts now.
    /// </summary>
    public TrialState EnsureStarted()
    {
        string fp = _fingerprintFn();
        TrialState? primary = Load();
        // Only trust the primary file if it was saved under the current fingerprint.
        bool primaryValid = primary is not null && primary.Fingerprint == fp;

        // Trust the earliest candidate for the current machine: a valid primary or the mirror.
        DateTime? mirror = TrialMirror.Read(fp, _mirrorSubPath);
        DateTime? earliest = null;
        if (primaryValid) earliest = primary!.StartUtc;
        // Example: a valid primary from 10 days ago and a mirror from 20 days ago give a start 20
        // days ago.
        if (mirror is { } m && (earliest is null || m < earliest.Value)) earliest = m;

        // A start in the future would falsely expire the trial; no valid record at all → start now.
        DateTime now = DateTime.UtcNow;
        DateTime start = (earliest is { } e && e <= now) ? e : now;

        var state = new TrialState(start, fp);
        // Saving on every call rewrites the file under the current fingerprint, even when the
        // start came only from the mirror.
        Save(state);
        return state;
    }

    public static bool IsValid(TrialState state) =>
        state is not null && DateTime.UtcNow - state.StartUtc < TrialLength;

    public static int DaysRemaining(TrialState state)
    {
        if (state is null) return 0;
        TimeSpan left = TrialLength - (DateTime.UtcNow - state.StartUtc);
        // Example: 2.3 days left rounds up to 3, while zero or negative time left reports 0.
        return left.Ticks > 0 ? (int)Math.Ceiling(left.TotalDays) : 0;
    }
}
