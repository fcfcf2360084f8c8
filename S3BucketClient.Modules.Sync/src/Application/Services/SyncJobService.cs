/*
 * Keeps the saved sync job list in memory behind a single-slot semaphore. It loads the list lazily
 * from the repository once and writes the whole list back on every change. Callers always receive
 * clones, so edits to a returned job reach the cache only when passed back through SaveAsync. A
 * save checks the job's own field rules and the SyncLicenseRules checks before anything is
 * written. A delete also clears the job's state, history and conflicts once the gate is released.
 */
using S3BucketClient.Modules.Licensing.Contracts;
using S3BucketClient.Modules.Sync.Application.Abstractions;
using S3BucketClient.Modules.Sync.Domain.Entities;
using S3BucketClient.Modules.Sync.Resources;
using Evnolix.Licensing;

namespace S3BucketClient.Modules.Sync.Application.Services;

/// <summary>
/// Owns the saved sync job list. The list is cached after the first load; every
/// mutation keeps the cache and the store in step. <see cref="Changed"/> reports job
/// saves, deletes and updates.
/// </summary>
public sealed class SyncJobService
{
    private readonly ISyncJobRepository _repository;
    private readonly ISyncStateStore _state;
    private readonly ISyncHistoryStore _history;
    private readonly IConflictStore _conflicts;
    private readonly ILicenseEntitlements<LicenseFeatures> _license;
    private readonly TimeProvider _clock;
    /// <summary>
    /// The gate serialises every read and write of _jobs and the repository. SemaphoreSlim is not
    /// reentrant, so no method may take it while already holding it; FindAsync and
    /// FindOverlapsAsync therefore call GetAllAsync rather than LoadAsync.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Null until the first LoadAsync. After that it is treated as the current list and is replaced
    /// as a whole only after a repository write succeeds.
    /// </summary>
    private List<SyncJob>? _jobs;

    public SyncJobService(
        ISyncJobRepository repository,
        ISyncStateStore state,
        ISyncHistoryStore history,
        IConflictStore conflicts,
        ILicenseEntitlements<LicenseFeatures> license,
        TimeProvider time)
    {
        _repository = repository;
        _state = state;
        _history = history;
        _conflicts = conflicts;
        _license = license;
        _clock = time;
    }

    public event EventHandler? Changed;

    public async Task<IReadOnlyList<SyncJob>> GetAllAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Cloning each element stops callers from mutating cached instances.
            return (await LoadAsync(cancellationToken)).Select(job => job.Clone()).ToList();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Goes through the gated GetAllAsync, so a match is a clone; returns null when no job has the
    /// id.
    /// </summary>
    public async Task<SyncJob?> FindAsync(Guid id, CancellationToken cancellationToken) =>
        (await GetAllAsync(cancellationToken)).FirstOrDefault(job => job.Id == id);

    /// <summary>
    /// Saves a job (insert when its id is unknown). Returns the saved copy. Throws
    /// <see cref="SyncValidationException"/> carrying readable messages when the job
    /// breaks its rules or needs Pro while the license is free.
    /// </summary>
    public async Task<SyncJob> SaveAsync(SyncJob job, CancellationToken cancellationToken = default)
    {
        // Fetched before the gate is taken, so the entitlement lookup does not run while other job
        // operations wait.
        LicenseFeatures features = await _license.GetAsync(cancellationToken);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Works on a copy of the cached list, so a validation failure or a failed write leaves
            // _jobs as it was.
            List<SyncJob> jobs = new(await LoadAsync(cancellationToken));
            int existing = jobs.FindIndex(candidate => candidate.Id == job.Id);

            var problems = Validate(job).ToList();
            problems.AddRange(SyncLicenseRules.Violations(job, features));
            // The job limit applies only to inserts. Without Pro, a second new job fails because a
            // count of 1 is not below FreeJobLimit 1, while edits to the existing job still pass.
            if (existing < 0 && !SyncLicenseRules.CanAddJob(jobs.Count, features))
            {
                problems.Add(SyncLicenseRules.JobLimitMessage);
            }
            if (problems.Count > 0)
            {
                // Every field and license problem is reported together in one exception.
                throw new SyncValidationException(problems);
            }

            // The stored copy is normalised: name and path are trimmed, and parallelism is
            // clamped, so 0 becomes 1 and 40 becomes 16.
            SyncJob saved = job.Clone();
            saved.Name = saved.Name.Trim();
            saved.LocalPath = saved.LocalPath.Trim();
            saved.Parallelism = Math.Clamp(saved.Parallelism, 1, 16);
            if (existing < 0)
            {
                // The creation time comes from the injected clock; PauseReason orders free jobs by
                // this value.
                saved.CreatedUtc = _clock.GetUtcNow();
                jobs.Add(saved);
            }
            else
            {
                // On update, the creation time and run bookkeeping are taken from the stored job,
                // so a caller's stale copy cannot overwrite results written by RecordAttemptAsync.
                SyncJob previous = jobs[existing];
                saved.CreatedUtc = previous.CreatedUtc;
                saved.LastAttemptUtc = previous.LastAttemptUtc;
                saved.LastSuccessUtc = previous.LastSuccessUtc;
                saved.LastOutcome = previous.LastOutcome;
                saved.LastError = previous.LastError;
                saved.PendingApprovalDeletes = previous.PendingApprovalDeletes;
                jobs[existing] = saved;
            }

            // The repository receives its own clones, and the cache is swapped only after the
            // write returns.
            await _repository.SaveAllAsync(jobs.Select(item => item.Clone()).ToList(), cancellationToken);
            _jobs = jobs;
            // Unlike DeleteAsync and UpdateAsync, this raises the event while the gate is still
            // held.
            Changed?.Invoke(this, EventArgs.Empty);
            return saved.Clone();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Removes a job, its saved state, run history and conflicts.</summary>
    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            List<SyncJob> jobs = new(await LoadAsync(cancellationToken));
            // An unknown id is a no-op: nothing is written, no stores are cleared and no event is
            // raised.
            if (jobs.RemoveAll(job => job.Id == id) == 0)
            {
                return;
            }

            await _repository.SaveAllAsync(jobs.Select(item => item.Clone()).ToList(), cancellationToken);
            _jobs = jobs;
        }
        finally
        {
            _gate.Release();
        }

        // These clears run after the list write, outside the gate, one after another before the
        // event.
        await _state.ClearAsync(id, cancellationToken);
        await _history.ClearAsync(id, cancellationToken);
        await _conflicts.ClearAsync(id, cancellationToken);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public Task SetPausedAsync(Guid id, bool paused, CancellationToken cancellationToken) =>
        UpdateAsync(id, job => job.IsPaused = paused, cancellationToken);

    /// <summary>
    /// Records the outcome of an attempt on the job.
    /// A failed attempt never clears the last successful point in time.
    /// </summary>
    public Task RecordAttemptAsync(
        Guid id,
        DateTimeOffset attemptUtc,
        SyncRunOutcome outcome,
        string? error,
        int? pendingApprovalDeletes,
        CancellationToken cancellationToken) =>
        UpdateAsync(id, job =>
        {
            job.LastAttemptUtc = attemptUtc;
            job.LastOutcome = outcome;
            job.LastError = error;
            job.PendingApprovalDeletes = pendingApprovalDeletes;
            // Both success outcomes advance LastSuccessUtc; any other outcome keeps its previous
            // value.
            if (outcome == SyncRunOutcome.Success || outcome == SyncRunOutcome.SuccessWithWarnings)
            {
                job.LastSuccessUtc = attemptUtc;
            }
        }, cancellationToken);

    /// <summary>
    /// Lists warnings about other saved jobs that share the given job's local folder
    /// or remote path.
    /// </summary>
    public async Task<IReadOnlyList<string>> FindOverlapsAsync(SyncJob job, CancellationToken cancellationToken = default)
    {
        var overlaps = new List<string>();
        foreach (SyncJob other in await GetAllAsync(cancellationToken))
        {
            // Skipping the same id keeps an already saved job from reporting itself.
            if (other.Id == job.Id)
            {
                continue;
            }

            // Local paths are compared without case except on Linux. Remote paths are compared
            // case-sensitively and only within the same connection.
            if (SamePath(other.LocalPath, job.LocalPath, ignoreCase: !OperatingSystem.IsLinux()))
            {
                overlaps.Add(string.Format(Strings.OverlapLocal, other.Name));
            }

            if (other.ConnectionId == job.ConnectionId && SamePath(other.RemotePath, job.RemotePath, ignoreCase: false))
            {
                overlaps.Add(string.Format(Strings.OverlapRemote, other.Name));
            }
        }

        return overlaps;
    }

    private async Task UpdateAsync(Guid id, Action<SyncJob> change, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Every element is cloned before the change, so a failed write leaves the cached
            // instances unmodified.
            List<SyncJob> jobs = (await LoadAsync(cancellationToken)).Select(job => job.Clone()).ToList();
            SyncJob? target = jobs.FirstOrDefault(job => job.Id == id);
            if (target is null)
            {
                // A missing id returns without a write or a Changed event.
                return;
            }

            change(target);
            await _repository.SaveAllAsync(jobs.Select(item => item.Clone()).ToList(), cancellationToken);
            _jobs = jobs;
        }
        finally
        {
            _gate.Release();
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    private async Task<List<SyncJob>> LoadAsync(CancellationToken cancellationToken)
    {
        // The ??= operator loads only once; an empty repository result is cached as an empty list
        // and is not reloaded.
        return _jobs ??= (await _repository.GetAllAsync(cancellationToken)).ToList();
    }

    private static IEnumerable<string> Validate(SyncJob job)
    {
        if (string.IsNullOrWhiteSpace(job.Name))
        {
            yield return Strings.NameRequired;
        }
        if (string.IsNullOrWhiteSpace(job.LocalPath))
        {
            yield return Strings.LocalFolderRequired;
        }
        // The connection id must parse as a Guid that is not Guid.Empty.
        if (!Guid.TryParse(job.ConnectionId, out Guid connection) || connection == Guid.Empty)
        {
            yield return Strings.ConnectionRequired;
        }
        if (job.Schedule.Kind == ScheduleKind.Interval && job.Schedule.IntervalMinutes < 1)
        {
            yield return Strings.IntervalInvalid;
        }
        if (job.Schedule.Kind == ScheduleKind.AtTime && job.Schedule.Days.Count == 0)
        {
            yield return Strings.DaysRequired;
        }
        // The percentage must lie in 0..100 and the count must not be negative.
        if (job.DeleteThresholdPercent is < 0 or > 100 || job.DeleteThresholdCount < 0)
        {
            yield return Strings.ThresholdInvalid;
        }
    }

    private static bool SamePath(string first, string second, bool ignoreCase)
    {
        // Backslashes become slashes and trailing slashes are dropped, so "C:\Data\" and "C:/Data"
        // match.
        string Normalize(string path) => path.Replace('\\', '/').TrimEnd('/');
        return string.Equals(Normalize(first), Normalize(second), ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }
}
