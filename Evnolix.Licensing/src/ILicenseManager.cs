namespace Evnolix.Licensing;

/// <summary>Reads the stored license and runs the server operations on it.</summary>
public interface ILicenseManager
{
    IObservable<LicenseStatus> StatusChanged { get; }

    Uri? PurchaseUrl { get; }

    Task<LicenseDetails> GetDetailsAsync(CancellationToken cancellationToken);

    Task<LicenseOperationResult> ActivateAsync(string licenseKey, CancellationToken cancellationToken);

    Task<LicenseOperationResult> RefreshAsync(CancellationToken cancellationToken);

    Task<LicenseOperationResult> DeactivateAsync(CancellationToken cancellationToken);
}
