namespace Evnolix.Licensing.Persistence;

/// <summary>Stores the one license of this device.</summary>
public interface ILicenseRepository
{
    /// <summary>Returns null when no usable license is stored.</summary>
    Task<StoredLicense?> GetAsync(CancellationToken cancellationToken);

    Task SaveAsync(StoredLicense license, CancellationToken cancellationToken);

    Task DeleteAsync(CancellationToken cancellationToken);
}
