/*
 * Runs one sync job from start to finish. It checks the license, registers a run handle so only
 * one run per job is active, and drives the engine through a bounded retry loop. It then copies
 * the engine result into a run record, stores that record in history and on the job, and sends
 * notifications. A failed license check throws for scheduled and approval runs but returns null
 * for manual ones. Cancellation goes through the handle's token, and the final bookkeeping uses
 * CancellationToken.None so a cancelled run is still recorded.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evnolix.Licensing;
using Microsoft.Extensions.Logging;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.Licensing.Contracts;
using S3BucketClient.Modules.Sync.Application.Abstractions;
using S3BucketClient.Modules.Sync.Application.DTO;
using S3BucketClient.Modules.Sync.Domain.Entities;
using S3BucketClient.Modules.Sync.Domain.ValueObjects;
using S3BucketClient.Modules.Sync.Resources;

namespace S3BucketClient.Modules.Sync.Application.Services;

/// <summary>
/// Orchestrates a job run: license gate, engine, error split, activity record and notification.
/// Used by the scheduler, the manual "run now" and the post-approval run alike.
/// </summary>
public sealed class SyncJobRunner
{
    private SyncJobService Jobs { get; }
    private SyncEngine Engine { get; }
    /// <summary>
    /// Holds the active run handles. IsRunning, Cancel and CancelAll only see runs between TryStart
    /// and Complete in RunAsync.
    /// </summary>
    private SyncRunRegistry Registry { get; }
    private ISyncHistoryStore History { get; }
    private IConflictStore Conflicts { get; }
    private ILicenseEntitlements<LicenseFeatures> License { get; }
    private IBucketConnectionCatalog Connections { get; }
    private ISyncNotifier Notifier { get; }
    /// <summary>
    /// Used both for timestamps and for the retry delays, so substituting the TimeProvider also
    /// controls how long retries wait.
    /// </summary>
    private TimeProvider Time { get; }
    /// <summary>
    /// RetryDelays sets both how many retries happen and how long each waits. For example, three
    /// entries allow up to four engine runs.
    /// </summary>
    private SyncOptions Options { get; }
    private ILogger<SyncJobRunner> Logger { get; }

    public SyncJobRunner(SyncJobService jobs, SyncEngine engine, SyncRunRegistry registry, ISyncHistoryStore history,
        IConflictStore conflicts, ILicenseEntitlements<LicenseFeatures> license,
        IBucketConnectionCatalog connections, ISyncNotifier notifier, TimeProvider time, SyncOptions options,
        ILogger<SyncJobRunner> logger)
    {
        Jobs = jobs;
        Engine = engine;
        Registry = registry;
        History = history;
        Conflicts = conflicts;
        License = license;
        Connections = connections;
        Notifier = notifier;
        Time = time;
        Options = options;
        Logger = logger;
    }

    public bool IsRunning(Guid jobId) => Registry.Find(jobId) is not null;

    /// <summary>
    /// Does nothing when the job has no registered run.
    /// </summary>
    public void Cancel(Guid jobId) => Registry.Find(jobId)?.Cancel();

    /// <summary>Cancels every run at once.</summary>
    public void CancelAll()
    {
        foreach (var handle in Registry.Handles) handle.Cancel();
    }

    /// <summary>
    /// Runs one job. <paramref name="request"/> is <c>null</c> for a plain run.
    /// </summary>
    public async Task<SyncRunRecord?> RunAsync(Guid jobId, SyncTrigger trigger, SyncRunRequest? request = null,
        CancellationToken cancellationToken = default)
    {
        // A missing job throws before any handle is created, so nothing is registered or recorded.
        var job = await Jobs.FindAsync(jobId, cancellationToken)
                  ?? throw new SyncException(SyncFailure.Other, Strings.JobNotFound);
        var features = await License.GetAsync(cancellationToken);

        // The pause rule receives the whole job list as well as this job and the licensed
        // features. A non-null result is the reason text.
        var block = SyncLicenseRules.PauseReason(job, features, await Jobs.GetAllAsync(cancellationToken));
        if (block is not null)
        {
            // For a manual trigger the null return means no record, history entry or notification
            // was produced.
            if (trigger is SyncTrigger.Schedule or SyncTrigger.Approval)
                throw new SyncException(SyncFailure.LicenseRequired, block);

            // When you run now, the app explains itself rather than failing silently.
            return null;
        }

        var connectionName = await ConnectionNameAsync(job, cancellationToken);
        // Copy and mirror from remote treat the bucket as the source. Every other mode goes from local
        // to remote. These labels only feed the run handle.
        var (source, destination) = job.Mode is SyncMode.CopyRemoteToLocal or SyncMode.MirrorRemoteToLocal
            ? ($"{connectionName}:{job.RemotePath}", job.LocalPath)
            : (job.LocalPath, $"{connectionName}:{job.RemotePath}");

        // The handle links the caller's token to its own Token, which ExecuteWithRetriesAsync
        // observes and Cancel fires.
        var handle = new SyncRunHandle(job.Id, job.Name, source, destination, cancellationToken);

        try
        {
            // TryStart returns false when the registry refuses this handle. The exception still
            // passes through the outer finally, so the handle is disposed, but Complete is never
            // called for it.
            if (!Registry.TryStart(handle))
                throw new SyncException(SyncFailure.AlreadyRunning, string.Format(Strings.AlreadyRunning, job.Name));

            var started = Time.GetUtcNow();
            var record = new SyncRunRecord { StartedUtc = started, Trigger = trigger };

            try
            {
                // Without an explicit request, deletions count as approved only when the trigger
                // is Approval.
                await ExecuteWithRetriesAsync(job, request ?? new SyncRunRequest(trigger == SyncTrigger.Approval), handle, record, cancellationToken);
            }
            finally
            {
                record.FinishedUtc = Time.GetUtcNow();
                // Finish gets two flags: error (for CompletedWithErrors or Failed) and cancelled
                // (for Cancelled). A clean or awaiting-approval run passes false for both.
                handle.Finish(record.Outcome is SyncRunOutcome.CompletedWithErrors or SyncRunOutcome.Failed,
                    record.Outcome == SyncRunOutcome.Cancelled, record.Message);
                // Unregistering happens in the finally block, so a thrown exception from the retry
                // loop still frees the job for a later run.
                Registry.Complete(handle);
            }

            // The history must land even when the run was cancelled, and independently of the
            // cancellation token, which is already fired at that point.
            await History.AddAsync(job.Id, record, CancellationToken.None);

            var outcome = record.Outcome is SyncRunOutcome.CompletedWithErrors or SyncRunOutcome.Failed
                ? record.Message : null;
            // The pending count only applies to runs awaiting approval. For example, 3 local and 2
            // remote deletions give 5; any other outcome passes null.
            var pending = record.Outcome == SyncRunOutcome.AwaitingApproval
                ? record.DeletedLocal + record.DeletedRemote : (int?)null;

            // Like history, the job's last-attempt data is written with CancellationToken.None so
            // a cancelled run still updates it.
            await Jobs.RecordAttemptAsync(job.Id, started, record.Outcome, outcome, pending, CancellationToken.None);

            Announce(job, record);
            return record;
        }
        finally
        {
            handle.Dispose();
        }
    }

    private async Task ExecuteWithRetriesAsync(SyncJob job, SyncRunRequest request, SyncRunHandle handle,
        SyncRunRecord record, CancellationToken cancellationToken)
    {
        var token = handle.Token;
        var delays = Options.RetryDelays;

        // A skipped preview action marks a whole subtree: after a transient error the engine is
        // asked again, and without this it would try to copy everything below the directory.
        var current = request;
        // Counts retries already taken and indexes into delays. A retry is only allowed while
        // attempt is below delays.Count.
        var attempt = 0;

        while (true)
        {
            try
            {
                // A fresh tally for every run: after a retry the counts would otherwise add up.
                var progress = handle.NewProgress();
                var result = await Engine.RunAsync(job, current, progress, token);
                // Each attempt overwrites the record, so only the last engine result survives.
                Fill(record, result);

                // With two delays, a result that still has transient errors retries after
                // delays[0], then after delays[1]. A third such result ends the loop with that
                // result's outcome.
                if (result.Execution is { HasTransientErrors: true } && attempt < delays.Count)
                {
                    handle.SetMessage(string.Format(Strings.RetryingIn, delays[attempt].TotalSeconds, attempt + 1, delays.Count));
                    // If cancellation fires during this wait, the exception is caught by the
                    // cancellation handler below and the run is marked Cancelled.
                    await Task.Delay(delays[attempt], Time, token);
                    current = Replan(current);
                }
                else
                {
                    break;
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                record.Outcome = SyncRunOutcome.Cancelled;
                record.Message = Strings.RunCancelled;
                break;
            }
            catch (Exception ex) when (SyncExecutor.IsTransient(ex) && attempt < delays.Count)
            {
                Logger.LogWarning(ex, "Sync job {Job} failed with a transient error; retrying.", job.Name);
                handle.SetMessage(string.Format(Strings.RetryingIn, delays[attempt].TotalSeconds, attempt + 1, delays.Count));
                // This delay is inside a catch block, so its cancellation is handled right here
                // rather than by the handlers above.
                try { await Task.Delay(delays[attempt], Time, token); }
                catch (OperationCanceledException) { record.Outcome = SyncRunOutcome.Cancelled; record.Message = Strings.RunCancelled; break; }
                current = Replan(current);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Sync job {Job} failed.", job.Name);
                // Covers non-transient errors and transient errors that arrive after the retries
                // are used up. The exception message becomes the record message.
                record.Outcome = SyncRunOutcome.Failed;
                record.Message = ex.Message;
                break;
            }

            attempt++;
        }
    }

    /// <summary>
    /// Turns preview action ids into stable action keys, because the ids belong to a plan that is
    /// about to be thrown away. Without ids or a plan, the existing SkippedKeys carry over
    /// unchanged.
    /// </summary>
    private static SyncRunRequest Replan(SyncRunRequest request)
    {
        var skippedKeys = request.SkippedKeys;

        if (request.SkippedIds is { Count: > 0 } ids && request.Plan is { } plan)
        {
            skippedKeys = plan.Actions
                .Where(action => ids.Contains(action.Id))
                .Select(action => action.Key)
                .ToHashSet();
        }

        // The plan is dropped deliberately: a retry happens some time later, and the files may
        // have changed in the meantime, so the engine takes a fresh one while the skips stay.
        return new SyncRunRequest(request.ApproveDeletions, null, null, skippedKeys);
    }

    /// <summary>
    /// Copies one engine result into the record. Counts come from the execution when the executor
    /// ran, and from the plan otherwise.
    /// </summary>
    private static void Fill(SyncRunRecord record, EngineResult result)
    {
        record.Outcome = result.Outcome;
        record.Message = result.Message;

        if (result.Execution is { } execution)
        {
            record.FilesUploaded = execution.FilesUploaded;
            record.FilesDownloaded = execution.FilesDownloaded;
            record.BytesUploaded = execution.BytesUploaded;
            record.BytesDownloaded = execution.BytesDownloaded;
            record.DeletedLocal = execution.DeletedLocal;
            record.DeletedRemote = execution.DeletedRemote;
            record.Conflicts = execution.Conflicts;
            record.Errors = [.. execution.Errors];
            record.Warnings = [.. execution.Warnings];

            // File errors replace the engine message with a count. For example, 2 errors produce
            // the FilesFailed text formatted with 2.
            if (execution.Errors.Count > 0)
                record.Message = string.Format(Strings.FilesFailed, execution.Errors.Count);
        }
        else if (result.Plan is { } plan)
        {
            // A preview or an awaiting-approval run ran no executor, so the deletions sit in
            // the plan itself.
            record.DeletedLocal = plan.Actions.Count(action => action.Kind == SyncActionKind.DeleteLocal && !action.IsDirectory);
            record.DeletedRemote = plan.Actions.Count(action => action.Kind == SyncActionKind.DeleteRemote && !action.IsDirectory);
        }
    }

    /// <summary>
    /// Failed and CompletedWithErrors share one error notification. AwaitingApproval asks for
    /// approval, and other outcomes send nothing here.
    /// </summary>
    private void Announce(SyncJob job, SyncRunRecord record)
    {
        switch (record.Outcome)
        {
            case SyncRunOutcome.Failed:
            case SyncRunOutcome.CompletedWithErrors:
                Notifier.Notify(SyncNotificationKind.Error, job.Name, record.Message ?? Strings.RunFailed);
                break;

            case SyncRunOutcome.AwaitingApproval:
                Notifier.Notify(SyncNotificationKind.ApprovalNeeded, job.Name, record.Message ?? "");
                break;
        }

        // Runs without awaiting, so the caller of RunAsync does not wait for the conflict lookup.
        // Failed runs skip it.
        if (record.Conflicts > 0 && record.Outcome != SyncRunOutcome.Failed)
            _ = NotifyConflictsAsync(job);
    }

    /// <summary>
    /// Reports how many conflicts are stored for the job, which can be more than this run found.
    /// Failures are only logged at debug level.
    /// </summary>
    private async Task NotifyConflictsAsync(SyncJob job)
    {
        try
        {
            var all = await Conflicts.GetAsync(job.Id, CancellationToken.None);
            if (all.Count > 0)
                Notifier.Notify(SyncNotificationKind.Conflicts, job.Name, string.Format(Strings.ConflictsWaiting, all.Count));
        }
        catch (Exception ex)
        {
            Logger.LogDebug(ex, "Counting conflicts failed.");
        }
    }

    /// <summary>
    /// Returns a display label only. A missing connection gives the DeletedConnection text, a
    /// lookup error falls back to the raw connection id, and cancellation still propagates.
    /// </summary>
    private async Task<string> ConnectionNameAsync(SyncJob job, CancellationToken cancellationToken)
    {
        try
        {
            var connection = await Connections.FindAsync(job.ConnectionId, cancellationToken);
            return connection?.Name ?? Strings.DeletedConnection;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return job.ConnectionId;
        }
    }
}
