/*
 * Supplies license status both on request and as an observable stream of changes.
 */
namespace Evnolix.Licensing;

public interface ILicenseStatusProvider
{
    Task<LicenseStatus> GetStatusAsync(CancellationToken cancellationToken);

    IObservable<LicenseStatus> StatusChanged { get; }
}
