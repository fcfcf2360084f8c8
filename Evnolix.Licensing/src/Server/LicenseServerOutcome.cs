namespace Evnolix.Licensing.Server;

public enum LicenseServerOutcome
{
    /// <summary>The server accepted the request and returned a token.</summary>
    Success,

    /// <summary>The server definitively refused the request.</summary>
    Rejected,

    /// <summary>The server could not be reached.</summary>
    Unreachable
}
