/*
 * Keeps a copy of the trial start time in the registry, under the same subkey in both HKLM and
 * HKCU, as one string value per fingerprint. Write stores a UTC round-trip string in HKCU and then
 * HKLM, and Read looks in HKLM before HKCU and parses the result back to UTC. Every registry
 * access swallows its exceptions, so a hive that is missing or not permitted acts as absent, and
 * no call here throws because of permissions. Delete clears the value from both hives in the same
 * tolerant way.
 */
using System.Globalization;
using Microsoft.Win32;

namespace QuateFen;

public sealed record TrialState(DateTime StartUtc, string? Fingerprint = null);

/// <summary>Mirror of the trial-start timestamp in the Windows Registry, as
/// defence in depth against a filesystem-side reset (e.g. reinstall wiping
/// <c>%LocalAppData%</c>). Reads prefer HKLM and fall back to HKCU; writes go to
/// both, so a non-admin user install still gets the per-user half. None of this is
/// bulletproof against a determined registry edit, but it raises the bar above
/// trivial filesystem-only resets.
///
/// Key: <c>HKCU\Software\QuateFen</c> and a parallel <c>HKLM\Software\QuateFen</c>.
/// Value name: <c>Trial_&lt;Fingerprint&gt;</c>. Type: REG_SZ holding an
/// ISO-8601 round-trip UTC string.
///
/// Tests can pass a different sub path; production always uses the default.
/// </summary>
public static class TrialMirror
{
    /// <summary>
    /// Relative to each hive root; the same path is opened under both HKLM and HKCU.
    /// </summary>
    public const string DefaultSubPath = @"SOFTWARE\QuateFen";
    /// <summary>
    /// Value name is this prefix plus the fingerprint, so several fingerprints can coexist under
    /// one key.
    /// </summary>
    private const string ValuePrefix = "Trial_";

    /// <summary>Read the mirrored trial start. Returns null when the value is missing
    /// from BOTH halves (or when the parse fails). <paramref name="subPath"/> overrides the default for tests.</summary>
    public static DateTime? Read(string fingerprint, string subPath = DefaultSubPath)
    {
        // ReadFrom returns null on any access error, so an unreadable or missing HKLM value falls
        // through to HKCU.
        string? raw = ReadFrom(Registry.LocalMachine, fingerprint, subPath)
                    ?? ReadFrom(Registry.CurrentUser, fingerprint, subPath);
        if (raw is null) return null;
        // RoundtripKind keeps a trailing Z as DateTimeKind.Utc instead of shifting it to local
        // time.
        if (!DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime parsed))
            return null;
        // A Utc value is unchanged here, and a Local one is converted.
        return parsed.ToUniversalTime();
    }

    /// <summary>Write the mirrored trial start to BOTH HKLM and HKCU. Write to both
    /// rather than falling back only-on-failure, because reading prefers HKLM while
    /// non-admin users would otherwise have only the HKCU half present. <paramref name="subPath"/>
    /// overrides the default for tests.</summary>
    public static void Write(string fingerprint, DateTime startUtc, string subPath = DefaultSubPath)
    {
        // Converted to UTC before the "O" format, so the stored text ends in Z whatever the
        // incoming Kind was; an Unspecified Kind is treated as local time.
        string iso = startUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
        // HKCU first, because WriteTo swallows the HKLM failure that non-admin users get, and the
        // per-user copy is already stored by then.
        WriteTo(Registry.CurrentUser, fingerprint, iso, subPath);
        WriteTo(Registry.LocalMachine, fingerprint, iso, subPath);
    }

    /// <summary>Best-effort delete from both halves.</summary>
    internal static void Delete(string fingerprint, string subPath = DefaultSubPath)
    {
        // Separate try blocks, so a failure in HKCU does not skip the HKLM delete.
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(subPath, writable: true);
            // A missing key makes OpenSubKey return null, and a missing value is ignored, so
            // deleting twice does nothing the second time.
            key?.DeleteValue(ValuePrefix + fingerprint, throwOnMissingValue: false);
        }
        catch
        {
            // Permission race; swallow.
        }

        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(subPath, writable: true);
            key?.DeleteValue(ValuePrefix + fingerprint, throwOnMissingValue: false);
        }
        catch
        {
            // Expected without admin rights.
        }
    }

    /// <summary>
    /// Opens read-only; a value of any non-string type, such as a DWORD, comes back as null through
    /// the as cast.
    /// </summary>
    private static string? ReadFrom(RegistryKey root, string fingerprint, string subPath)
    {
        try
        {
            using RegistryKey? key = root.OpenSubKey(subPath);
            return key?.GetValue(ValuePrefix + fingerprint) as string;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// CreateSubKey opens the key if it exists and creates it otherwise; SetValue overwrites any
    /// earlier start time for this fingerprint.
    /// </summary>
    private static void WriteTo(RegistryKey root, string fingerprint, string iso, string subPath)
    {
        try
        {
            using RegistryKey? key = root.CreateSubKey(subPath, writable: true);
            key?.SetValue(ValuePrefix + fingerprint, iso, RegistryValueKind.String);
        }
        catch
        {
            // Non-admin can't write HKLM SOFTWARE; the HKCU half still works for the user.
        }
    }
}
