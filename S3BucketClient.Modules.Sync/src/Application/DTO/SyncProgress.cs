namespace S3BucketClient.Modules.Sync.Application.DTO;

/// <summary>
/// The running totals of one execution, safe to read from other threads.
/// The totals are set once the plan is known (<see cref="SetTotals"/>);
/// <see cref="Changed"/> is raised on every update.
/// </summary>
public sealed class SyncProgress
{
    private long _totalBytes;
    private long _doneBytes;
    private int _totalFiles;
    private int _doneFiles;
    private string? _currentFile;

    /// <summary>
    /// 64-bit counters are read through Interlocked so that even a 32-bit process never sees half
    /// of a write.
    /// </summary>
    public long TotalBytes => Interlocked.Read(ref _totalBytes);
    public long DoneBytes => Interlocked.Read(ref _doneBytes);
    public int TotalFiles => Volatile.Read(ref _totalFiles);
    public int DoneFiles => Volatile.Read(ref _doneFiles);
    public string? CurrentFile => Volatile.Read(ref _currentFile);

    /// <summary>
    /// Files and bytes are written one after the other, so a reader can briefly see the new file
    /// total with the old byte total.
    /// </summary>
    public void SetTotals(int files, long bytes)
    {
        Volatile.Write(ref _totalFiles, files);
        Interlocked.Exchange(ref _totalBytes, bytes);
        // Changed runs on the thread that made the update, so handlers that touch the UI must
        // switch threads themselves.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void AddBytes(long delta)
    {
        Interlocked.Add(ref _doneBytes, delta);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void FileDone()
    {
        Interlocked.Increment(ref _doneFiles);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void SetCurrent(string? path)
    {
        Volatile.Write(ref _currentFile, path);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Adapter for progress reports of one transfer given as cumulative byte counts:
    /// each report adds only the difference to the previous one.
    /// </summary>
    public IProgress<long> ForFile() => new FileProgress(this);

    private sealed class FileProgress(SyncProgress owner) : IProgress<long>
    {
        /// <summary>
        /// Starts at 0, so the first report counts in full; use one adapter per transfer.
        /// </summary>
        private long _last;

        public void Report(long value)
        {
            // Swaps in the new cumulative value and gets the previous one back: reports of 100
            // then 250 add 100 and 150. A lower report gives a negative delta and takes bytes back
            // off.
            var delta = value - Interlocked.Exchange(ref _last, value);
            if (delta != 0)
            {
                owner.AddBytes(delta);
            }
        }
    }

#pragma warning disable S3264 // EventArgs.Empty is the idiomatic payload here, no custom args type.
    public event EventHandler? Changed;
#pragma warning restore S3264
}
