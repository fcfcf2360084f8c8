using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace S3BucketClient.Modules.FileSystem.Infrastructure.Remote;

/// <summary>
/// A small, thread-safe pool of live connections to one remote server.
///
/// <para>Connecting is the expensive part of every remote call: the SSH handshake behind
/// an SFTP channel costs far more than the authentication it carries, and each
/// <c>RemoteFileProtocol</c> instance holds a single connection. The pool lets a caller
/// lease an already-open connection, run its operation, and hand the connection back,
/// instead of tearing the session down after every call.</para>
///
/// <para>The pool is deliberately protocol-agnostic. Connecting, liveness and disposal all
/// live in the delegates a caller supplies, so one component serves every protocol
/// without inheriting from any of them. It is thread safe and keeps no reference to the
/// calling thread, which is what allows it to belong to a long lived client.</para>
/// </summary>
public sealed class RemoteConnectionPool<T> : IAsyncDisposable where T : class
{
    /// <summary>
    /// Connections that are connected and not currently leased.
    /// </summary>
    private readonly ConcurrentBag<T> _idle = new();

    /// <summary>Every connection the pool currently owns, leased or idle.</summary>
    private readonly ConcurrentDictionary<T, byte> _all = new();

    private readonly string _description;
    private readonly Func<CancellationToken, Task<T>> _create;
    private readonly Func<T, bool> _isAlive;
    private readonly Func<T, ValueTask> _dispose;
    private readonly Func<Exception, bool> _isConnectionFailure;
    private readonly ILogger _logger;
    private readonly int _maxAttempts;
    private readonly TimeSpan _retryDelay;
    private readonly SemaphoreSlim _slots;
    private volatile bool _connectedOnce;
    private volatile bool _disposed;

    /// <summary>
    /// Initializes the pool.
    /// </summary>
    /// <param name="description">What connections are to, for example a host name. Names logs and progress.</param>
    /// <param name="maxSize">
    /// The most connections that exist at once, including ones currently leased. A caller
    /// waits for a free connection rather than opening another one once this is reached.
    /// </param>
    /// <param name="create">Opens a fresh, ready-to-use connection. Throws when the server cannot be reached.</param>
    /// <param name="isAlive">
    /// Answers whether an idle connection can safely be reused. A lease whose operation
    /// failed with a connection failure is disposed regardless, so this only has to catch
    /// connections that went stale while they sat idle.
    /// </param>
    /// <param name="dispose">Releases a connection and its socket.</param>
    /// <param name="isConnectionFailure">
    /// Identifies an exception as the connection itself failing, rather than the operation
    /// being rejected. Only those warrant a fresh connection and a retry.
    /// </param>
    /// <param name="logger">Receives pool diagnostics. Never throws.</param>
    /// <param name="maxAttempts">How many times a connection failure is retried before it propagates.</param>
    /// <param name="retryDelay">How long to wait before the first retry. Grows linearly with each one.</param>
    public RemoteConnectionPool(
        string description,
        int maxSize,
        Func<CancellationToken, Task<T>> create,
        Func<T, bool> isAlive,
        Func<T, ValueTask> dispose,
        Func<Exception, bool> isConnectionFailure,
        ILogger logger,
        int maxAttempts = 3,
        TimeSpan? retryDelay = null)
    {
        _description = description;
        _create = create;
        _isAlive = isAlive;
        _dispose = dispose;
        _isConnectionFailure = isConnectionFailure;
        _logger = logger;
        // Zero or negative values still give one attempt; a failure on that attempt propagates
        // without retry.
        _maxAttempts = Math.Max(1, maxAttempts);
        _retryDelay = retryDelay ?? TimeSpan.FromMilliseconds(500);
        _slots = new SemaphoreSlim(maxSize, maxSize);
    }

    /// <summary>Gets how many connections, leased or idle, the pool currently holds open.</summary>
    public int OpenConnections => _all.Count;

    /// <summary>
    /// Adopts an already-open connection, typically the one made to confirm the server's
    /// trust, so the first lease does not have to open another.
    /// </summary>
    public void Seed(T connection)
    {
        // The dictionary is used as a set of owned connections; the byte value is never read.
        _all[connection] = 0;
        _idle.Add(connection);
        _connectedOnce = true;
    }

    /// <summary>
    /// Leases a connection, runs <paramref name="operation"/> against it and returns the
    /// connection afterwards, transparently reconnecting and retrying when the connection
    /// itself was found to be dead and the operation has no side effects to lose.
    /// </summary>
    public Task<TResult> RunAsync<TResult>(Func<T, CancellationToken, Task<TResult>> operation, CancellationToken cancellationToken) =>
        RunLeasedAsync((lease, token) => operation(lease.Connection, token), cancellationToken);

    /// <summary>
    /// Leases a connection and hands the operation the lease itself rather than the
    /// connection. Use this when a long operation needs to be able to feed the connection
    /// while it runs, which keeps a stalled transfer from dropping idle.
    /// </summary>
    public async Task<TResult> RunLeasedAsync<TResult>(Func<PooledConnection<T>, CancellationToken, Task<TResult>> operation, CancellationToken cancellationToken)
    {
        // The loop ends only by returning a result or by an exception escaping the filter below.
        // With the defaults of 3 attempts and 500 ms, a connection failure waits 500 ms after
        // attempt 1 and 1000 ms after attempt 2. The third failure propagates.
        for (var attempt = 1; ; attempt++)
        {
            // Renting sits outside the try, so a failure to open a connection propagates at once
            // and is never retried.
            var connection = await RentAsync(cancellationToken);
            // Each attempt gets a fresh lease, so a broken flag from the previous attempt does not
            // carry over to the new connection.
            var lease = new PooledConnection<T>(connection);
            try
            {
                return await operation(lease, cancellationToken);
            }
            catch (Exception ex) when (attempt < _maxAttempts && _isConnectionFailure(ex))
            {
                // The connection itself failed, not the operation against it: the server
                // restarted, the idle session expired behind our back, the network
                // dropped. None of these are reflected in what was asked and answered, so
                // the attempt is safe to replay with a fresh connection.
                //
                // The dead connection must never go back to the pool, or the next lease
                // would find it again.
                lease.Invalidate();
                Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger, ex, "Connection to {Server} failed; reconnecting. Attempt {Attempt} of {Max}.", _description, attempt, _maxAttempts);
                await DelayAsync(attempt, cancellationToken);
            }
            finally
            {
                // This runs on success, on retry and on a propagating failure. After an error that
                // is not a connection failure, the connection goes back to idle if it still
                // answers. After MarkBroken, it is disposed instead.
                await ReturnAsync(lease);
            }
        }
    }

    /// <summary>Disposes every connection the pool owns. Safe to call more than once.</summary>
    public async ValueTask DisposeAsync()
    {
        _disposed = true;

        // This iterates a copy of the keys, because each disposal removes its own key from _all.
        // Leased connections are disposed here as well. Their later ReturnAsync finds _disposed
        // set and the key gone, so it does nothing more.
        foreach (var connection in _all.Keys.ToList())
        {
            await DisposeConnectionAsync(connection);
        }

        // The bag only holds references to connections that were just disposed. Draining it drops
        // those references.
        while (_idle.TryTake(out _))
        {
        }
    }

    /// <summary>
    /// Hands back an idle connection if there is one that still answers, otherwise opens
    /// a new one.
    /// </summary>
    private async Task<T> RentAsync(CancellationToken cancellationToken)
    {
        // A lease takes one of the maxSize slots and gives it back in ReturnAsync, so once every
        // slot is leased a caller waits here instead of opening another connection.
        await _slots.WaitAsync(cancellationToken);
        try
        {
            // Stale idle connections are disposed one by one until a live one turns up. A new
            // connection is opened only when the bag runs empty.
            while (_idle.TryTake(out var idle))
            {
                if (_isAlive(idle))
                {
                    return idle;
                }

                // The server or the network dropped it while it sat idle. Dispose it and look
                // further rather than waiting for a fresh dial if one is already open.
                await DisposeConnectionAsync(idle);
            }

            var connection = await _create(cancellationToken);
            // The connection is registered before it is handed out, so DisposeAsync and ReturnAsync
            // can find it.
            _all[connection] = 0;

            _connectedOnce = true;
            return connection;
        }
        catch
        {
            // A rent that fails holds no connection, so its slot is free again at once.
            _slots.Release();
            throw;
        }
    }

    /// <summary>
    /// Returns a lease to the pool, or disposes its connection when that connection is
    /// dead or the pool has been shut down.
    /// </summary>
    private async Task ReturnAsync(PooledConnection<T> lease)
    {
        try
        {
            // _disposed is tested first so that nothing re-enters the idle bag after shutdown. A
            // broken lease short-circuits, so isAlive is never asked about a known-dead connection.
            if (_disposed || lease.IsBroken || !_isAlive(lease.Connection))
            {
                await DisposeConnectionAsync(lease.Connection);
                return;
            }

            _idle.Add(lease.Connection);
        }
        finally
        {
            // The slot is freed only once the connection is idle or gone.
            _slots.Release();
        }
    }

    /// <summary>Releases a connection and forgets about it.</summary>
    private async Task DisposeConnectionAsync(T connection)
    {
        // TryRemove lets only one caller dispose a given connection. Repeated or racing disposals
        // find the key gone and return.
        if (!_all.TryRemove(connection, out _))
        {
            return;
        }

        try
        {
            await _dispose(connection);
        }
        catch (Exception ex)
        {
            // A connection that is already gone cannot be disposed, and that is exactly
            // the case being handled here. It is diagnostics, never an error.
            Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger, ex, "Closing a connection to {Server} failed.", _description);
        }
    }

    /// <summary>
    /// Waits between two attempts. Grows with the attempt so a server that is genuinely
    /// restarting is not reconnected to in a tight loop.
    /// </summary>
    private Task DelayAsync(int attempt, CancellationToken cancellationToken) =>
        attempt < _maxAttempts ? Task.Delay(_retryDelay * attempt, cancellationToken) : Task.CompletedTask;
}
