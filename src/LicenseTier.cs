// LicenseTier — enum + benefit-id → tier mapping.

using System;
using System.Collections.Generic;

namespace QuateFen;

/// <summary>
/// License tiers, ascending in capability. Subscriber and Lifetime unlock
/// macros and anti-recoil.
/// </summary>
public enum LicenseTier
{
    /// <summary>
    /// Tier is written to disk as its number, because the serializer options add no string enum
    /// converter. Renumbering would therefore change what existing saved files mean.
    /// </summary>
    Trial = 0,
    Basic = 1,
    Subscriber = 2,
    Lifetime = 3,
}

/// <summary>
/// Maps benefit IDs to a <see cref="LicenseTier"/>.
///
/// Unknown benefit IDs default to <see cref="LicenseTier.Basic"/>.
/// </summary>
public static class LicenseTierMap
{
    /// <summary>
    /// Ids are matched case-insensitively, so an uppercase copy of a listed id resolves to the same
    /// tier. Several ids share each paid tier.
    /// </summary>
    private static readonly Dictionary<string, LicenseTier> ByBenefitId =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["a0201b08-b893-41e9-be17-7da6cd5a4a12"] = LicenseTier.Subscriber,

            ["ee888d31-31fe-4800-95b0-d47e19b32190"] = LicenseTier.Subscriber,

            ["5f5399da-ff0e-4212-9db2-d7c3f3cb667e"] = LicenseTier.Subscriber,

            ["32162d4c-9218-4982-b4c5-7fdf5aa7b6fd"] = LicenseTier.Lifetime,

            ["3f81821e-0029-477f-af76-957d8bd83fc2"] = LicenseTier.Lifetime,

            ["5442e0fc-ba89-44e7-ab0f-899d5a7d48da"] = LicenseTier.Lifetime,
        };

    /// <summary>
    /// Null, empty and unlisted ids all fall back to Basic. For example, FromBenefitId(null)
    /// returns Basic, while a listed Lifetime id returns Lifetime. Trial is never returned from
    /// here.
    /// </summary>
    public static LicenseTier FromBenefitId(string? id) =>
        !string.IsNullOrEmpty(id) && ByBenefitId.TryGetValue(id, out var t)
            ? t
            : LicenseTier.Basic;
}

/// <summary>
/// Tier-gate helpers. Centralizes the "what does this tier unlock" rules.
/// </summary>
public static class TierFeatures
{
    /// <summary>
    /// Trial and Basic both return false.
    /// </summary>
    public static bool MacrosAllowed(LicenseTier t) =>
        t is LicenseTier.Subscriber or LicenseTier.Lifetime;

    /// <summary>
    /// This follows the same rule as MacrosAllowed, so a change to which tiers are paid must update
    /// both gates.
    /// </summary>
    public static bool AntiRecoilAllowed(LicenseTier t) =>
        t is LicenseTier.Subscriber or LicenseTier.Lifetime;

    /// <summary>
    /// Display name for a tier.
    /// Trial → "Trial", Basic → "Basic", Subscriber → "Subscription",
    /// Lifetime → "Lifetime".
    /// </summary>
    public static string DisplayName(LicenseTier t) => t switch
    {
        LicenseTier.Trial => "Trial",
        LicenseTier.Basic => "Basic",
        LicenseTier.Subscriber => "Subscription",
        LicenseTier.Lifetime => "Lifetime",
        _ => t.ToString(),
    };
}
