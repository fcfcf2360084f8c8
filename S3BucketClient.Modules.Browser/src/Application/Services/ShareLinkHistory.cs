using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Shared.Persistence;

namespace S3BucketClient.Modules.Browser.Application.Services;

/// <summary>A share link handed out, as the history keeps it.</summary>
public sealed record ShareLinkRecord(
    Guid Id,
    string ConnectionName,
    string Path,
    ShareLinkKind Kind,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt,
    string Url);

/// <summary>
/// The share links created so far, kept in a JSON file. I/O failures reach the caller, which
/// reports that the link was made but not saved.
/// </summary>
public sealed class ShareLinkHistory(string filePath, TimeProvider timeProvider)
{
    private readonly AtomicJsonFileStore<List<ShareLinkRecord>> _store = new(filePath, () => []);
    private readonly SemaphoreSlim _gate = new(1, 1);

    public TimeProvider TimeProvider { get; } = timeProvider;

    public Task AddAsync(IReadOnlyList<ShareLinkRecord> records, CancellationToken cancellationToken) =>
        UpdateAsync(all => all.AddRange(records), cancellationToken);

    /// <summary>Every recorded link, newest first.</summary>
    public async Task<IReadOnlyList<ShareLinkRecord>> GetAllAsync(CancellationToken cancellationToken)
    {
        var all = await _store.ReadAsync(cancellationToken);
        return all.OrderByDescending(record => record.CreatedAt).ToList();
    }

    /// <summary>Drops the links whose expiry has passed.</summary>
    public Task RemoveExpiredAsync(CancellationToken cancellationToken)
    {
        var now = TimeProvider.GetUtcNow();
        return UpdateAsync(all => all.RemoveAll(record => record.ExpiresAt <= now), cancellationToken);
    }

    private async Task UpdateAsync(Action<List<ShareLinkRecord>> change, CancellationToken cancellationToken)
    {
        // Read, change and write as one step, so two additions never lose each other.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var all = await _store.ReadAsync(cancellationToken);
            change(all);
            await _store.WriteAsync(all, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }
}
