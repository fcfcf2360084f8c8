/*
 * Builds one status summary per sync job, ordered by creation time. It loads the job list and the
 * license features once. For each job it then counts stored conflicts, looks up a live run handle
 * in the registry and asks the license rules for a pause reason. A fixed order of checks picks a
 * single status and its detail text. A next run time is computed except for paused jobs and jobs
 * awaiting approval.
 */
using S3BucketClient.Modules.Licensing.Contracts;
using Evnolix.Licensing;
using S3BucketClient.Modules.Sync.Application.Abstractions;
using S3BucketClient.Modules.Sync.Application.DTO;
using S3BucketClient.Modules.Sync.Domain.Entities;
using S3BucketClient.Modules.Sync.Domain.Services;
using S3BucketClient.Modules.Sync.Resources;

namespace S3BucketClient.Modules.Sync.Application.Services;

public sealed class SyncStatusService
{
    private readonly SyncJobService _jobs;
    private readonly SyncRunRegistry _registry;
    private readonly IConflictStore _conflicts;
    private readonly ILicenseEntitlements<LicenseFeatures> _license;
    private readonly TimeProvider _time;
    private readonly SyncOptions _options;

    public SyncStatusService(SyncJobService jobs, SyncRunRegistry registry,
        IConflictStore conflicts, ILicenseEntitlements<LicenseFeatures> license, TimeProvider time, SyncOptions options)
    {
        _jobs = jobs; _registry = registry; _conflicts = conflicts; _license = license; _time = time; _options = options;
    }

    public async Task<IReadOnlyList<SyncJobSummary>> GetAsync(CancellationToken cancellationToken)
    {
        // The full list is loaded once and passed to every PauseReason call together with the job
        // being judged.
        var all = await _jobs.GetAllAsync(cancellationToken);
        var features = await _license.GetAsync(cancellationToken);
        // All jobs share this one instant, so every next run is computed from the same time.
        var now = _time.GetUtcNow();

        var result = new List<SyncJobSummary>(all.Count);
        foreach (var job in all.OrderBy(job => job.CreatedUtc))
        {
            var conflicts = (await _conflicts.GetAsync(job.Id, cancellationToken)).Count;
            var handle = _registry.Find(job.Id);
            var pauseReason = SyncLicenseRules.PauseReason(job, features, all);

            SyncJobStatus status;
            // The detail starts as the last error. Only the license pause, user pause and approval
            // branches replace it, so Running, Failed, Conflicts, NeverRun and Synced keep
            // LastError.
            string? detail = job.LastError;

            // The order of checks sets the priority. Running beats every pause, approval, failure
            // and conflict. A license pause beats a user pause.
            if (handle is not null)
            {
                status = SyncJobStatus.Running;
            }
            else if (pauseReason is not null)
            {
                status = SyncJobStatus.Paused;
                detail = pauseReason;
            }
            else if (job.IsPaused)
            {
                status = SyncJobStatus.Paused;
                detail = Strings.PausedByUser;
            }
            else if (job.IsAwaitingApproval)
            {
                status = SyncJobStatus.AwaitingApproval;
                // For example, 12 pending deletes are formatted into the threshold message.
                detail = string.Format(Strings.DeleteThresholdExceeded, job.PendingApprovalDeletes);
            }
            else if (job.LastOutcome is SyncRunOutcome.Failed or SyncRunOutcome.CompletedWithErrors)
            {
                // A run that completed with errors is shown as Failed, the same as a run that
                // failed outright.
                status = SyncJobStatus.Failed;
            }
            else if (conflicts > 0)
            {
                status = SyncJobStatus.Conflicts;
            }
            else
            {
                // NeverRun only until the first success is recorded.
                status = job.LastSuccessUtc is null ? SyncJobStatus.NeverRun : SyncJobStatus.Synced;
            }

            // Running, failed and conflicted jobs still get a next run time.
            var next = status is SyncJobStatus.AwaitingApproval or SyncJobStatus.Paused
                ? null
                : ScheduleCalculator.NextRun(job, now, _options.TimeZone);

            // The handle is null unless the job is running.
            result.Add(new SyncJobSummary(job, status, detail, next, conflicts, handle));
        }
        return result;
    }
}
