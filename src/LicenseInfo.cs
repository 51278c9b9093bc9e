using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuateFen;

/// <summary>
/// Persisted snapshot of an activated license. Stored in
/// <c>%AppData%\QuateFen\license.json</c> by <see cref="LicenseStore"/>.
/// </summary>
/// <param name="Key">The license key the user typed at activation.</param>
/// <param name="ActivationId">The activation id returned on activation.</param>
/// <param name="ActivationLabel">The display label given to the device. May be empty.</param>
/// <param name="LastValidatedUtc">When the record was last successfully validated.</param>
/// <param name="Status">Server-side license state.</param>
/// <param name="Tier">Tier granted by the license. Defaults to <see cref="LicenseTier.Basic"/>.</param>
/// <param name="Usage">Device count reported for the license key. Null when unknown.</param>
/// <param name="Limit">Device limit for the license key. Null when unknown.</param>
public sealed record LicenseInfo(
    string Key,
    string ActivationId,
    string ActivationLabel,
    DateTime LastValidatedUtc,
    string Status,
    LicenseTier Tier = LicenseTier.Basic,
    int? Usage = null,
    int? Limit = null);
