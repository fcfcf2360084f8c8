/*
 * Gathers what one sync execution did. Workers call the recording methods concurrently, and each
 * method takes the same lock before it touches a counter or a problem list. The getters and the
 * Errors and Warnings lists are read without that lock.
 */
using S3BucketClient.Modules.Sync.Application.Abstractions;

namespace S3BucketClient.Modules.Sync.Application.DTO;

/// <summary>
/// What one execution actually did; the counters are filled
/// concurrently by the workers, hence the lock.
/// </summary>
public sealed class SyncExecutionResult
{
    public int FilesUploaded { get; private set; }
    public int FilesDownloaded { get; private set; }
    public long BytesUploaded { get; private set; }
    public long BytesDownloaded { get; private set; }
    public int DeletedLocal { get; private set; }
    public int DeletedRemote { get; private set; }
    public int Conflicts { get; private set; }
    public int NewConflictsQueued { get; private set; }
    public List<SyncRunProblem> Errors { get; } = [];
    public List<SyncRunProblem> Warnings { get; } = [];
    public bool HasTransientErrors { get; private set; }

    private readonly Lock _lock = new();

    /// <summary>
    /// Each call counts one file and adds its size. For example, uploads of 100 and 50 bytes give
    /// FilesUploaded 2 and BytesUploaded 150.
    /// </summary>
    public void Uploaded(long bytes) { using (_lock.EnterScope()) { FilesUploaded++; BytesUploaded += bytes; } }
    public void Downloaded(long bytes) { using (_lock.EnterScope()) { FilesDownloaded++; BytesDownloaded += bytes; } }

    public void Deleted(bool local)
    {
        using (_lock.EnterScope())
        {
            if (local) DeletedLocal++;
            else DeletedRemote++;
        }
    }

    /// <summary>
    /// Every conflict raises Conflicts, but only a queued one also raises NewConflictsQueued, so
    /// NewConflictsQueued never exceeds Conflicts.
    /// </summary>
    public void ConflictSeen(bool queued)
    {
        using (_lock.EnterScope())
        {
            Conflicts++;
            if (queued) NewConflictsQueued++;
        }
    }

    public void Error(string path, string message, bool transient)
    {
        using (_lock.EnterScope())
        {
            Errors.Add(new SyncRunProblem(path, message));
            // The OR makes the flag sticky: after any transient error it stays true, even if every
            // later error is not transient.
            HasTransientErrors |= transient;
        }
    }

    public void Warning(string path, string message)
    {
        using (_lock.EnterScope())
        {
            Warnings.Add(new SyncRunProblem(path, message));
        }
    }
}
