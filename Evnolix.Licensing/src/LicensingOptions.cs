using Evnolix.Licensing.Persistence;

namespace Evnolix.Licensing;

/// <summary>Configures license activation, storage and offline verification.</summary>
public sealed class LicensingOptions
{
    /// <summary>Gets or sets the license server base URL.</summary>
    public Uri ServerBaseUrl { get; set; } = null!;

    /// <summary>Gets or sets the ECDSA public key used to verify signed license tokens.</summary>
    public string TokenPublicKeyPem { get; set; } = null!;

    /// <summary>Gets or sets the page opened by <see cref="ILicenseManager.PurchaseUrl"/>.</summary>
    public Uri PurchaseUrl { get; set; } = null!;

    /// <summary>Gets or sets the salt mixed into stable device identity fingerprints.</summary>
    public string MachineIdSalt { get; set; } = null!;

    /// <summary>
    /// Gets or sets the absolute path of the stored license file.
    /// </summary>
    public string? LicenseFilePath { get; set; }

    /// <summary>
    /// Gets or sets a stable product identifier.
    /// </summary>
    public string? ProductId { get; set; }

    /// <summary>
    /// Gets or sets how often a connected client should request a fresh signed token.
    /// Defaults to one day.
    /// </summary>
    public TimeSpan RevalidationInterval { get; set; } = TimeSpan.FromDays(1);

    /// <summary>Gets or sets the timeout for requests to the license server. Defaults to 15 seconds.</summary>
    public TimeSpan ServerTimeout { get; set; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Collects every missing required option before throwing, so one exception names all of them.
    /// ProductId is optional and ServerTimeout is not checked here.
    /// </summary>
    internal void Validate()
    {
        var missing = new List<string>();
        if (ServerBaseUrl is null)
        {
            missing.Add(nameof(ServerBaseUrl));
        }
        if (string.IsNullOrWhiteSpace(TokenPublicKeyPem))
        {
            missing.Add(nameof(TokenPublicKeyPem));
        }
        if (PurchaseUrl is null)
        {
            missing.Add(nameof(PurchaseUrl));
        }
        if (string.IsNullOrWhiteSpace(MachineIdSalt))
        {
            missing.Add(nameof(MachineIdSalt));
        }
        if (string.IsNullOrWhiteSpace(LicenseFilePath))
        {
            missing.Add(nameof(LicenseFilePath));
        }
        if (missing.Count > 0)
        {
            throw new InvalidOperationException(
                "Licensing is not configured. Missing option(s): " + string.Join(", ", missing) + ".");
        }
        // Checked only once all required options are present. Zero or a negative interval is
        // rejected.
        if (RevalidationInterval <= TimeSpan.Zero)
        {
            throw new InvalidOperationException("RevalidationInterval must be positive.");
        }
    }
}
