/*
 * Keeps each job's unresolved conflicts in a separate JSON file, with at most one record per path.
 * AddAsync and RemoveAsync read the whole file, change the list and write it back while holding
 * one gate that all jobs share, so two concurrent edits do not drop each other's changes. GetAsync
 * and ClearAsync do not wait on the gate.
 */
using S3BucketClient.Modules.Sync.Application.Abstractions;
using S3BucketClient.Shared.Persistence;

namespace S3BucketClient.Modules.Sync.Infrastructure.Persistence;

/// <summary>
/// Per-job conflicts kept in their own small file, one record per path,
/// until they are removed.
/// </summary>
public sealed class JsonConflictStore : IConflictStore
{
    private readonly string _directory;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public JsonConflictStore(string directory)
    {
        _directory = directory;
    }

    public async Task<IReadOnlyList<ConflictRecord>> GetAsync(Guid jobId, CancellationToken cancellationToken)
    {
        var file = await StoreFor(jobId).ReadAsync(cancellationToken);
        // Sorted by path with ordinal comparison, so the order depends on neither insertion order
        // nor culture.
        return file.Conflicts.OrderBy(conflict => conflict.Path, StringComparer.Ordinal).ToList();
    }

    public async Task<bool> AddAsync(Guid jobId, ConflictRecord record, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var store = StoreFor(jobId);
            var file = await store.ReadAsync(cancellationToken);
            // Paths match with case-sensitive ordinal equality, so "a.txt" and "A.txt" are
            // separate conflicts.
            var index = file.Conflicts.FindIndex(existing => existing.Path == record.Path);
            var isNew = index < 0;
            if (isNew)
            {
                file.Conflicts.Add(record);
            }
            else
            {
                // A replacement keeps the first detection time, which overwrites that value on the
                // caller's record object.
                record.DetectedUtc = file.Conflicts[index].DetectedUtc;
                file.Conflicts[index] = record;
            }

            await store.WriteAsync(file, cancellationToken);
            // True only when the path had no earlier conflict.
            return isNew;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task RemoveAsync(Guid jobId, string path, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var store = StoreFor(jobId);
            var file = await store.ReadAsync(cancellationToken);
            // The file is rewritten only when a record was actually removed.
            if (file.Conflicts.RemoveAll(conflict => conflict.Path == path) > 0)
            {
                await store.WriteAsync(file, cancellationToken);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public Task ClearAsync(Guid jobId, CancellationToken cancellationToken)
    {
        var path = PathFor(jobId);
        if (File.Exists(path))
        {
            File.Delete(path);
        }

        return Task.CompletedTask;
    }

    private AtomicJsonFileStore<SyncConflictsFile> StoreFor(Guid jobId) =>
        new(PathFor(jobId), () => new SyncConflictsFile());

    private string PathFor(Guid jobId) => Path.Combine(_directory, jobId.ToString("N") + ".conflicts.json");
}
