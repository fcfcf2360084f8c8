/*
 * Keeps the set of sync runs currently executing, at most one per job id, and tells watchers
 * whenever that set or any run's progress changes. SyncRunRegistry guards its list with a lock and
 * raises its events only after releasing it. Each SyncRunHandle carries a cancellation source
 * linked to a parent token, plus a replaceable progress record. Every Changed raised by a handle
 * or its progress is passed up to the registry's Changed. The expected order is TryStart, then
 * NewProgress/SetMessage/Finish while running, then Complete.
 */
using S3BucketClient.Modules.Sync.Application.DTO;
using S3BucketClient.Modules.Sync.Contracts;

namespace S3BucketClient.Modules.Sync.Application.Services;

/// <summary>Shared list of executions in progress. The engine writes it; the Jobs view reads it
/// to show live progress, so both sides watch the same object.</summary>
public sealed class SyncRunRegistry : ISyncRunMonitor
{
    /// <summary>
    /// The lock protects only _active; handle state is read without it.
    /// </summary>
    private readonly Lock _lock = new();
    private readonly List<SyncRunHandle> _active = [];

    public event EventHandler<SyncRunStartedEventArgs>? RunStarted;
    public event EventHandler? Changed;

    public IReadOnlyList<ISyncRunHandle> ActiveRuns
    {
        get
        {
            lock (_lock)
            {
                // A copy is returned so callers can enumerate it while runs start or end.
                return [.. _active];
            }
        }
    }

    public IReadOnlyList<SyncRunHandle> Handles
    {
        get
        {
            lock (_lock)
            {
                return [.. _active];
            }
        }
    }

    public SyncRunHandle? Find(Guid jobId)
    {
        lock (_lock)
        {
            return _active.FirstOrDefault(handle => handle.JobId == jobId);
        }
    }

    /// <summary>Registers a new execution; refuses a second one for a job already running.</summary>
    public bool TryStart(SyncRunHandle handle)
    {
        lock (_lock)
        {
            // A duplicate is refused without subscribing to it, so the caller keeps ownership of
            // the rejected handle.
            if (_active.Any(existing => existing.JobId == handle.JobId))
            {
                return false;
            }

            _active.Add(handle);
        }

        // The subscription and events happen outside the lock, so handlers run on the caller's
        // thread without holding it.
        handle.Changed += OnHandleChanged;
        RunStarted?.Invoke(this, new SyncRunStartedEventArgs(handle));
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public void Complete(SyncRunHandle handle)
    {
        lock (_lock)
        {
            // Removing a handle that is not in the list does nothing, but Changed is still raised.
            _active.Remove(handle);
        }

        handle.Changed -= OnHandleChanged;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void OnHandleChanged(object? sender, EventArgs e) => Changed?.Invoke(this, EventArgs.Empty);
}

/// <summary>One execution in progress. Implements the cancel that cancels the executor.</summary>
public sealed class SyncRunHandle(Guid jobId, string jobName, string source, string destination, CancellationToken parent)
    : ISyncRunHandle, IDisposable
{
    /// <summary>
    /// Cancelling the parent cancels this source, while Cancel here leaves the parent untouched.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = CancellationTokenSource.CreateLinkedTokenSource(parent);
    private SyncProgress _progress = new();
    /// <summary>
    /// The flags and message are volatile because one thread writes them and other threads read
    /// them.
    /// </summary>
    private volatile bool _isFinished;
    private volatile bool _isFailed;
    private volatile bool _isCancelled;
    private volatile string? _message;

    public Guid JobId { get; } = jobId;
    public string JobName { get; } = jobName;
    public string Source { get; } = source;
    public string Destination { get; } = destination;
    public CancellationToken Token => _cancellation.Token;

    /// <summary>
    /// These read whichever record is current, so after NewProgress the numbers start again from
    /// the fresh record.
    /// </summary>
    public long TotalBytes => _progress.TotalBytes;
    public long DoneBytes => _progress.DoneBytes;
    public int TotalFiles => _progress.TotalFiles;
    public int DoneFiles => _progress.DoneFiles;
    public string? CurrentFile => _progress.CurrentFile;
    public bool IsFinished => _isFinished;
    public bool IsFailed => _isFailed;
    public bool IsCancelled => _isCancelled;
    public string? Message => _message;

    public event EventHandler? Changed;

    public void Cancel() => _cancellation.Cancel();

    /// <summary>Swaps in a fresh progress record when a cycle begins.</summary>
    public SyncProgress NewProgress()
    {
        // The old record is unsubscribed first so it can no longer raise Changed on this handle.
        _progress.Changed -= OnProgressChanged;
        _progress = new SyncProgress();
        _progress.Changed += OnProgressChanged;
        Changed?.Invoke(this, EventArgs.Empty);
        return _progress;
    }

    /// <summary>Replaces the single-line summary without touching the machine-readable progress.</summary>
    public void SetMessage(string message)
    {
        _message = message;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Finish(bool failed, bool cancelled, string? message)
    {
        _isFailed = failed;
        _isCancelled = cancelled;
        // A null message keeps the previous summary.
        _message = message ?? _message;
        // The finished flag is written after the other fields.
        _isFinished = true;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Only the linked cancellation source is released; the parent token is not affected.
    /// </summary>
    public void Dispose() => _cancellation.Dispose();

    private void OnProgressChanged(object? sender, EventArgs e) => Changed?.Invoke(this, EventArgs.Empty);
}
