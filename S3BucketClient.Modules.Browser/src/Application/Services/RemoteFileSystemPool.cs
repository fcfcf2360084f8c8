using System.Collections.Concurrent;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.FileSystem.Contracts;

namespace S3BucketClient.Modules.Browser.Application.Services;

/// <summary>
/// One open file system per connection, shared by every tab and queued operation that leases it.
/// The file system is opened on the first lease and disposed when the last lease is released.
/// </summary>
public sealed class RemoteFileSystemPool(IBucketFileSystemFactory factory, IServerTrustPrompt? trustPrompt = null)
{
    private readonly ConcurrentDictionary<BucketConnectionId, SharedFileSystem> _shared = new();

    public Task<RemoteFileSystemLease> AcquireAsync(BucketConnectionId connectionId, CancellationToken cancellationToken)
    {
        var shared = _shared.GetOrAdd(connectionId, id =>
            new SharedFileSystem(token => factory.OpenAsync(id, readOnly: false, trustPrompt, token)));
        return shared.AcquireAsync(cancellationToken);
    }
}

/// <summary>A file system opened lazily once and shared among its leases; the last release disposes it.</summary>
public sealed class SharedFileSystem(Func<CancellationToken, Task<IBucketFileSystem>> open)
{
    private readonly Lock _gate = new();
    private Task<IBucketFileSystem>? _opening;
    private int _leases;

    public async Task<RemoteFileSystemLease> AcquireAsync(CancellationToken cancellationToken)
    {
        Task<IBucketFileSystem> opening;
        lock (_gate)
        {
            // The open itself is not tied to one caller's token, since other leases share it.
            _opening ??= open(CancellationToken.None);
            opening = _opening;
            _leases++;
        }

        try
        {
            var fileSystem = await opening.WaitAsync(cancellationToken);
            return new RemoteFileSystemLease(fileSystem, () => ReleaseAsync(opening));
        }
        catch
        {
            // A failed open is forgotten, so the next lease (a reconnect) tries again.
            await ReleaseAsync(opening, failed: opening.IsFaulted || opening.IsCanceled);
            throw;
        }
    }

    private async ValueTask ReleaseAsync(Task<IBucketFileSystem> opening, bool failed = false)
    {
        lock (_gate)
        {
            _leases--;
            if (failed && ReferenceEquals(_opening, opening))
            {
                _opening = null;
            }

            if (_leases > 0 || !ReferenceEquals(_opening, opening))
            {
                return;
            }

            _opening = null;
        }

        if (opening.IsCompletedSuccessfully)
        {
            await opening.Result.DisposeAsync();
        }
    }
}

/// <summary>One holder's share of an open file system; disposing it releases that share.</summary>
public sealed class RemoteFileSystemLease(IBucketFileSystem fileSystem, Func<ValueTask> release) : IAsyncDisposable
{
    private int _released;

    public IBucketFileSystem FileSystem { get; } = fileSystem;

    public ValueTask DisposeAsync() =>
        Interlocked.Exchange(ref _released, 1) == 0 ? release() : ValueTask.CompletedTask;
}
