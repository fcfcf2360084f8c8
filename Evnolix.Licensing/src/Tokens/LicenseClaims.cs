namespace Evnolix.Licensing.Tokens;

/// <summary>Paid licensing claims embedded in a server-signed token.</summary>
public sealed record LicenseClaims(
    string LicenseKey,
    string MachineId,
    string? Plan,
    string? CustomerEmail,
    DateTimeOffset IssuedAt,
    DateTimeOffset ValidUntil,
    DateTimeOffset? SubscriptionEndsAt)
{
    /// <summary>
    /// Every time bound is widened by this much to tolerate clock drift between server and device.
    /// </summary>
    private static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(5);

    /// <summary>
    /// A key or machine mismatch returns Inactive regardless of time. An ended subscription returns
    /// Expired even for a fresh token. With ValidUntil at 12:00, 12:04 is Active and 12:06 is
    /// ValidationRequired.
    /// </summary>
    public LicenseState Evaluate(LicenseKey licenseKey, string machineId, DateTimeOffset now)
    {
        if (!string.Equals(LicenseKey, licenseKey.Value, StringComparison.Ordinal) ||
            !string.Equals(MachineId, machineId, StringComparison.Ordinal))
        {
            return LicenseState.Inactive;
        }
        if (SubscriptionEndsAt is { } endsAt && now > endsAt + ClockSkew)
        {
            return LicenseState.Expired;
        }
        if (now < IssuedAt - ClockSkew)
        {
            return LicenseState.ValidationRequired;
        }
        return now <= ValidUntil + ClockSkew ? LicenseState.Active : LicenseState.ValidationRequired;
    }
}
