/*
 * Immutable snapshot of license state, plan and subscription end date, with one shared unlicensed
 * instance.
 */
namespace Evnolix.Licensing;

public sealed record LicenseStatus(
    LicenseState State,
    string? Plan,
    DateTimeOffset? SubscriptionEndsAt)
{
    public static LicenseStatus Unlicensed { get; } = new(LicenseState.Unlicensed, null, null);

    /// <summary>
    /// Only Active counts as licensed; Expired, ValidationRequired and Inactive do not.
    /// </summary>
    public bool IsLicensed => State == LicenseState.Active;
}
