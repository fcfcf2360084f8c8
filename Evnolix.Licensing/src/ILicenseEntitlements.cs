/*
 * Contract for fetching entitlements of a caller-chosen type asynchronously, with optional
 * cancellation.
 */
namespace Evnolix.Licensing;

public interface ILicenseEntitlements<TEntitlements>
{
    Task<TEntitlements> GetAsync(CancellationToken cancellationToken = default);
}
