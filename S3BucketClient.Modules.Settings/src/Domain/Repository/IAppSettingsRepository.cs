using S3BucketClient.Modules.Settings.Domain.Entity;
using System.Threading;
using System.Threading.Tasks;

namespace S3BucketClient.Modules.Settings.Domain.Repository;

/// <summary>
/// Reads and writes the application's stored settings.
/// </summary>
public interface IAppSettingsRepository
{
    Task<AppSettings> GetAsync(CancellationToken cancellationToken);

    Task SaveAsync(AppSettings settings, CancellationToken cancellationToken);
}
