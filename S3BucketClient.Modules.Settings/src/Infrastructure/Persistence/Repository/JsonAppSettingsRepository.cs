/*
 * Stores application settings in a JSON file through an atomic file store. The store is given a
 * factory for a default file object. Reads go straight to the store, and saves do a
 * read-modify-write under a one-slot lock.
 */
using S3BucketClient.Modules.Settings.Domain.Entity;
using S3BucketClient.Modules.Settings.Domain.Repository;
using S3BucketClient.Shared.Persistence;
using System.Threading;
using System.Threading.Tasks;

namespace S3BucketClient.Modules.Settings.Infrastructure.Persistence.Repository;

public class JsonAppSettingsRepository : IAppSettingsRepository
{
    private readonly AtomicJsonFileStore<AppSettingsFile> _store;
    private readonly SemaphoreSlim _semaphoreSlim = new(1, 1);

    public JsonAppSettingsRepository(string filePath)
    {
        _store = new AtomicJsonFileStore<AppSettingsFile>(filePath, () => new AppSettingsFile());
    }

    public async Task<AppSettings> GetAsync(CancellationToken cancellationToken)
    {
        var appSettingsFile = await _store.ReadAsync(cancellationToken);

        return appSettingsFile.AppSettings;
    }

    public async Task SaveAsync(AppSettings settings, CancellationToken cancellationToken)
    {
        // The one-slot semaphore lets only one save run at a time, so overlapping saves cannot
        // interleave their read and write. Reads take no lock.
        await _semaphoreSlim.WaitAsync(cancellationToken);
        try
        {
            // Reading first keeps the rest of the file, such as SchemaVersion, so only the
            // settings part is replaced.
            var appSettingsFile = await _store.ReadAsync(cancellationToken);
            appSettingsFile.AppSettings = settings;
            await _store.WriteAsync(appSettingsFile, cancellationToken);
        }
        finally
        {
            _semaphoreSlim.Release();
        }
    }
}
