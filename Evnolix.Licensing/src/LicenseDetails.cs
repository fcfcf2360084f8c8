using System;

namespace Evnolix.Licensing;

public sealed record LicenseDetails(
    LicenseState State,
    string? MaskedKey,
    string? Plan,
    string? CustomerEmail,
    DateTimeOffset? SubscriptionEndsAt,
    DateTimeOffset? ValidUntil,
    DateTimeOffset? LastValidatedAt,
    string? Message)
{
    public static LicenseDetails None { get; } = new(LicenseState.Unlicensed, MaskedKey: null, Plan: null,
        CustomerEmail: null, SubscriptionEndsAt: null, ValidUntil: null, LastValidatedAt: null, Message: null);

    /// <summary>
    /// A key is present even when State is Inactive, so this also holds for rejected or
    /// unverifiable stored licenses.
    /// </summary>
    public bool HasLicense => MaskedKey is not null;

    public LicenseStatus ToStatus() => new(State, Plan, SubscriptionEndsAt);
}
