namespace Evnolix.Licensing.Server;

public sealed record LicenseServerResult(
    LicenseServerOutcome Outcome,
    string? Token,
    string? ErrorCode,
    string? ErrorMessage);
