/*
 * Stores bucket connection profiles as one JSON document through AtomicJsonFileStore, rewriting
 * the whole file on every change. Reads go straight to the store without locking, while Add,
 * Update and Delete each read, modify and write the full document inside one semaphore, so two
 * writers on this instance cannot overwrite each other's changes. The semaphore belongs to the
 * instance and does not coordinate other instances or processes using the same file.
 */
using S3BucketClient.Modules.Connections.Domain.Entities;
using S3BucketClient.Modules.Connections.Domain.Repositories;
using S3BucketClient.Shared.Persistence;

namespace S3BucketClient.Modules.Connections.Infrastructure.Persistence.Repositories;

/// <summary>
///     JSON-file-based bucket connection profile repository with atomic write protection and thread-safety.
/// </summary>
/// <param name="filePath">The absolute path to the JSON file storing profiles.</param>
public class JsonBucketConnectionRepository(string filePath) : IBucketConnectionRepository
{
    /// <summary>
    /// The factory builds an empty document (schema version 1, no connections) for the store to use
    /// when it needs a fresh one.
    /// </summary>
    private readonly AtomicJsonFileStore<BucketConnectionsFile> _store =
        new(filePath, static () => new BucketConnectionsFile());

    /// <summary>
    /// A count of one with a maximum of one makes this a mutual-exclusion lock for the
    /// read-modify-write sequences below.
    /// </summary>
    private readonly SemaphoreSlim _semaphoreSlim = new(1, 1);

    /// <inheritdoc />
    public async Task<IReadOnlyList<BucketConnection>> GetAllAsync(CancellationToken cancellationToken)
    {
        var data = await _store.ReadAsync(cancellationToken);
        return data.Connections;
    }

    /// <inheritdoc />
    public async Task<BucketConnection?> GetByIdAsync(Contracts.BucketConnectionId id,
        CancellationToken cancellationToken)
    {
        var data = await _store.ReadAsync(cancellationToken);
        return data.Connections.FirstOrDefault(c => c.Id == id);
    }

    /// <inheritdoc />
    public async Task AddAsync(BucketConnection connection, CancellationToken cancellationToken)
    {
        await _semaphoreSlim.WaitAsync(cancellationToken);
        try
        {
            var data = await _store.ReadAsync(cancellationToken);
            // No check is made for an existing id, so adding the same id twice stores two entries;
            // GetByIdAsync and UpdateAsync then act on the first one.
            data.Connections.Add(connection);
            await _store.WriteAsync(data, cancellationToken);
        }
        finally
        {
            // Released in finally so that a cancelled or failed read or write does not leave later
            // writers waiting forever.
            _semaphoreSlim.Release();
        }
    }

    /// <inheritdoc />
    public async Task UpdateAsync(BucketConnection connection, CancellationToken cancellationToken)
    {
        await _semaphoreSlim.WaitAsync(cancellationToken);
        try
        {
            var data = await _store.ReadAsync(cancellationToken);
            var index = data.Connections.FindIndex(c => c.Id == connection.Id);
            if (index < 0)
            {
                // Throws before writing, so an unknown id leaves the file untouched.
                throw new InvalidOperationException($"Connection {connection.Id} not found.");
            }

            data.Connections[index] = connection;
            await _store.WriteAsync(data, cancellationToken);
        }
        finally
        {
            _semaphoreSlim.Release();
        }
    }

    /// <inheritdoc />
    public async Task DeleteAsync(Contracts.BucketConnectionId id, CancellationToken cancellationToken)
    {
        await _semaphoreSlim.WaitAsync(cancellationToken);
        try
        {
            var data = await _store.ReadAsync(cancellationToken);
            // Removes every entry with the id; an unknown id removes nothing, but the file is
            // still rewritten.
            data.Connections.RemoveAll(c => c.Id == id);
            await _store.WriteAsync(data, cancellationToken);
        }
        finally
        {
            _semaphoreSlim.Release();
        }
    }
}
