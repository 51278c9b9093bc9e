/*
 * Keeps one license record per store directory as a DPAPI-encrypted JSON file. Save serializes,
 * encrypts for the current Windows user, writes a sibling temp file and renames it over the
 * target. Load reverses those steps and turns every failure into null. Clear removes both files.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace QuateFen;

/// <summary>
/// Persists <see cref="LicenseInfo"/> to
/// <c>%AppData%\QuateFen\license.json</c>. The file is DPAPI-protected at rest
/// (per-user, no extra secret to manage).
///
/// Defensive load path:
///   * Bad JSON or DPAPI failure → return null; caller treats as unlicensed.
///   * LastValidatedUtc in the future → clamped to UtcNow on load (forward-
///     clock-skew defence).
/// </summary>
public sealed class LicenseStore
{
    /// <summary>
    /// Used only when the constructor receives null; it resolves to the per-user roaming
    /// application data folder.
    /// </summary>
    private static readonly string DefaultDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "QuateFen");

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
    };

    private readonly string _dir;
    private readonly string _filePath;
    /// <summary>
    /// The temp file sits in the same directory as the target, so the later File.Move is a rename
    /// within one folder.
    /// </summary>
    private readonly string _tempPath;

    public LicenseStore(string? dir = null)
    {
        _dir = dir ?? DefaultDir;
        _filePath = Path.Combine(_dir, "license.json");
        _tempPath = _filePath + ".tmp";
    }

    /// <summary>
    /// Load + DPAPI-decrypt the persisted license. Returns null if the file
    /// is missing, fails to decrypt (different user account), or fails to
    /// parse. Clamps LastValidatedUtc to UtcNow if in the future (forward-
    /// clock-skew defence).
    /// </summary>
    public LicenseInfo? Load()
    {
        // A missing file is the ordinary unlicensed case and returns before any read or decrypt is
        // attempted.
        if (!File.Exists(_filePath)) return null;
        try
        {
            var raw = File.ReadAllBytes(_filePath);
            var json = TryDecrypt(raw);
            if (json is null) return null;
            // Deserialize returns null for a JSON null literal, and malformed JSON or read errors
            // land in the catch, so Load never throws to its caller.
            var info = JsonSerializer.Deserialize<LicenseInfo>(json);
            if (info is null) return null;

            // Defence against forward clock skew: a validation time in the
            // future is capped at the present.
            if (info.LastValidatedUtc > DateTime.UtcNow)
                info = info with { LastValidatedUtc = DateTime.UtcNow };

            return info;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// DPAPI-protect-then-atomic-write save. Writes to a temp file and renames
    /// into place so a mid-write power-loss leaves the previous license intact.
    /// </summary>
    public void Save(LicenseInfo info)
    {
        // CreateDirectory does nothing if the folder already exists, and it is required before the
        // first write.
        Directory.CreateDirectory(_dir);
        var json = JsonSerializer.Serialize(info, Options);
        var protectedBytes = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(json),
            optionalEntropy: null,
            scope: DataProtectionScope.CurrentUser);
        // Unlike Load, Save lets encryption and IO exceptions propagate to the caller.
        File.WriteAllBytes(_tempPath, protectedBytes);
        // overwrite: true replaces any earlier license. If this step fails, the .tmp file can be
        // left behind.
        File.Move(_tempPath, _filePath, overwrite: true);
    }

    public void Clear()
    {
        // Both paths are deleted so that a temp file left by a failed Save does not remain after
        // the license is cleared.
        if (File.Exists(_filePath)) File.Delete(_filePath);
        if (File.Exists(_tempPath)) File.Delete(_tempPath);
    }

    /// <summary>
    /// Returns null if the bytes are not a DPAPI ciphertext (e.g. a plaintext
    /// file) or the decrypt fails (different user account, corrupted file).
    /// Caller treats null as "no usable license".
    /// </summary>
    private static string? TryDecrypt(byte[] raw)
    {
        try
        {
            // CurrentUser scope and null entropy must match the Protect call in Save, or every
            // saved file fails to decrypt here.
            var unprotected = ProtectedData.Unprotect(
                raw,
                optionalEntropy: null,
                scope: DataProtectionScope.CurrentUser);
            // Invalid UTF-8 becomes replacement characters rather than an exception, and the JSON
            // parse in Load then rejects it.
            return Encoding.UTF8.GetString(unprotected);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }
}
