using S3BucketClient.Modules.Mounting.Domain.Entities;
using S3BucketClient.Modules.Mounting.Domain.Repositories;
using S3BucketClient.Shared.Persistence;

namespace S3BucketClient.Modules.Mounting.Infrastructure.Persistence;

/// <summary>
/// Persists automatic mounts to an atomically rewritten JSON file. The whole file is read and rewritten wholesale.
/// </summary>
public sealed class JsonAutoMountRepository : IAutoMountRepository
{
    private readonly AtomicJsonFileStore<AutoMountsFile> _store;

    /// <summary>
    /// Initializes a new instance of the <see cref="JsonAutoMountRepository"/> class.
    /// </summary>
    public JsonAutoMountRepository(string filePath)
    {
        _store = new AtomicJsonFileStore<AutoMountsFile>(filePath, () => new AutoMountsFile());
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<AutoMount>> GetAllAsync(CancellationToken cancellationToken)
    {
        var file = await _store.ReadAsync(cancellationToken);
        return file.AutoMounts;
    }

    /// <inheritdoc/>
    public Task SaveAllAsync(IReadOnlyList<AutoMount> autoMounts, CancellationToken cancellationToken)
    {
        // ToList copies the caller's list before the write starts, so later changes to it don't
        // reach the file. SchemaVersion is always written as its default of 1.
        return _store.WriteAsync(new AutoMountsFile { AutoMounts = autoMounts.ToList() }, cancellationToken);
    }
}
