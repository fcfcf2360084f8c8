/*
 * Stores each job's run history in a separate JSON file, newest first and capped at _limit runs.
 * AddAsync appends and trims under a gate that all jobs share, while reads and clearing do not
 * wait on it.
 */
using S3BucketClient.Modules.Sync.Application.Abstractions;
using S3BucketClient.Shared.Persistence;

namespace S3BucketClient.Modules.Sync.Infrastructure.Persistence;

/// <summary>
/// Per-job run history kept in its own small file, bounded to the most recent runs
/// and written atomically by the underlying store.
/// </summary>
public sealed class JsonSyncHistoryStore : ISyncHistoryStore
{
    private readonly string _directory;
    private readonly int _limit;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public JsonSyncHistoryStore(string directory, int limit = 100)
    {
        _directory = directory;
        _limit = limit;
    }

    public async Task<IReadOnlyList<SyncRunRecord>> GetAsync(Guid jobId, CancellationToken cancellationToken)
    {
        var file = await StoreFor(jobId).ReadAsync(cancellationToken);
        // Newest run first, by start time.
        return file.Runs.OrderByDescending(run => run.StartedUtc).ToList();
    }

    public async Task AddAsync(Guid jobId, SyncRunRecord record, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var store = StoreFor(jobId);
            var file = await store.ReadAsync(cancellationToken);
            file.Runs.Add(record);
            // Trims by start time, not by arrival order. With a limit of 100, adding a 101st run
            // drops the oldest. A new record that started before all 100 kept runs is itself
            // dropped.
            file.Runs = file.Runs.OrderByDescending(run => run.StartedUtc).Take(_limit).ToList();
            await store.WriteAsync(file, cancellationToken);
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

    private AtomicJsonFileStore<SyncHistoryFile> StoreFor(Guid jobId) =>
        new(PathFor(jobId), () => new SyncHistoryFile());

    /// <summary>
    /// Each job's file name is its Guid as 32 digits with no hyphens, followed by .history.json.
    /// </summary>
    private string PathFor(Guid jobId) => Path.Combine(_directory, jobId.ToString("N") + ".history.json");
}
