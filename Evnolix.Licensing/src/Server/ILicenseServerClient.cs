namespace Evnolix.Licensing.Server;

/// <summary>Talks to the license server: activate, validate and deactivate a license on this device.</summary>
public interface ILicenseServerClient
{
    Task<LicenseServerResult> ActivateAsync(LicenseServerRequest request, CancellationToken cancellationToken);

    Task<LicenseServerResult> ValidateAsync(LicenseServerRequest request, CancellationToken cancellationToken);

    Task<LicenseServerResult> DeactivateAsync(LicenseServerRequest request, CancellationToken cancellationToken);
}
