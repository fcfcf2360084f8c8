namespace Evnolix.Licensing;

/// <summary>Outcome of acquiring or modifying a license in this device.</summary>
public sealed record LicenseOperationResult(
    bool Succeeded,
    string? ErrorMessage,
    LicenseDetails? Details)
{
    /// <summary>Creates a successful license operation result.</summary>
    /// <param name="details">The license details to carry with the result.</param>
    /// <returns>A result marked as successful.</returns>
    public static LicenseOperationResult Success(LicenseDetails details) => new(true, null, details);

    /// <summary>Creates a failed license operation result.</summary>
    /// <param name="errorMessage">The safe error message to return.</param>
    /// <param name="details">The related license details, when available.</param>
    /// <returns>A result marked as failed.</returns>
    public static LicenseOperationResult Failure(string errorMessage, LicenseDetails? details)
        => new(false, errorMessage, details);
}
