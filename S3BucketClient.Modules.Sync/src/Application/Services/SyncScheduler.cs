using System.Collections.Concurrent;
using Evnolix.Licensing;
using Microsoft.Extensions.Logging;
using S3BucketClient.Modules.Licensing.Contracts;
using S3BucketClient.Modules.Sync.Application.DTO;
using S3BucketClient.Modules.Sync.Domain.Entities;
using S3BucketClient.Modules.Sync.Domain.Services;
using S3BucketClient.Shared.UI;

namespace S3BucketClient.Modules.Sync.Application.Services;

/// <summary>
/// Decides when jobs run and keeps local watchers attached. It turns startup, a schedule or a
/// watcher event into a <see cref="SyncJobRunner.RunAsync"/> call. One evaluation pass is exposed
/// as <see cref="TickAsync"/> so behavior is observable after each step instead of being woven
/// through the timer loop.
/// </summary>
public sealed class SyncScheduler : IStartupParticipant, IShutdownParticipant, IDisposable
{
    private readonly SyncJobService _jobs;
    private readonly SyncJobRunner _runner;
    private readonly ILicenseEntitlements<LicenseFeatures> _license;
    private readonly ILocalChangeWatcherFactory _watchers;
    private readonly TimeProvider _time;
    private readonly SyncOptions _options;
    private readonly ILogger<SyncScheduler> _logger;
    private readonly ConcurrentDictionary<Guid, DateTimeOffset> _pendingChanges = new();
    private readonly ConcurrentDictionary<Guid, (string Path, IDisposable Watcher)> _active = new();
    private readonly ConcurrentDictionary<Guid, Task> _runs = new();
    private readonly CancellationTokenSource _lifetime = new();
    private Task? _loop;

    public SyncScheduler(
        SyncJobService jobs,
        SyncJobRunner runner,
        ILicenseEntitlements<LicenseFeatures> license,
        ILocalChangeWatcherFactory watchers,
        TimeProvider time,
        SyncOptions options,
        ILogger<SyncScheduler> logger)
    {
        _jobs = jobs;
        _runner = runner;
        _license = license;
        _watchers = watchers;
        _time = time;
        _options = options;
        _logger = logger;
    }

    /// <summary>True while every job is paused.</summary>
    public bool AreAllPaused { get; private set; }

    /// <summary>The pause state changed.</summary>
    public event EventHandler? PauseChanged;

    /// <summary>
    /// Startup runs, schedule evaluation and watcher reconciliation.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        var jobs = await _jobs.GetAllAsync(cancellationToken);
        // Startup jobs are launched before the first evaluation, so that tick's Launch guard skips
        // them instead of starting a second run.
        foreach (var job in jobs.Where(job => job.Schedule.Kind == ScheduleKind.OnStartup && !job.IsPaused))
            Launch(job.Id, SyncTrigger.Startup);

        await TickAsync(cancellationToken);
        // The loop is tied to the scheduler's lifetime, not the caller's token, so it keeps
        // running after startup returns.
        _loop = Task.Run(() => LoopAsync(_lifetime.Token), CancellationToken.None);
    }

    /// <summary>Stops evaluation and cancels the runs that are still going.</summary>
    public Task ShutdownAsync()
    {
        _lifetime.Cancel();
        _runner.CancelAll();
        return Task.CompletedTask;
    }

    /// <summary>Globally pauses or resumes all jobs for the current session only.</summary>
    public void SetAllPaused(bool paused)
    {
        AreAllPaused = paused;
        PauseChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Records a local change. Events arriving while the job's own run is in progress are
    /// ignored — or a sync would cause the next sync.
    /// </summary>
    public void NotifyChange(Guid jobId)
    {
        // A change reported during the job's own run is dropped, so the run's own writes don't
        // trigger a follow-up sync.
        if (_runner.IsRunning(jobId))
            return;
        _pendingChanges[jobId] = _time.GetUtcNow();
    }

    /// <param name="cancellationToken">Ends the walk, e.g. when the host stops.</param>
    /// <param name="waitForRuns">
    /// Wait until the runs started by this pass have finished. The loop never waits (a long sync
    /// must not block further schedule evaluation); tests wait to observe the outcome.
    /// </param>
    public async Task TickAsync(CancellationToken cancellationToken, bool waitForRuns = false)
    {
        var features = await _license.GetAsync(cancellationToken);
        var jobs = await _jobs.GetAllAsync(cancellationToken);
        // Watchers are reconciled even while everything is paused. Changes keep being recorded and
        // can trigger a run after resume.
        UpdateWatchers(jobs, features);

        if (!AreAllPaused)
        {
            var now = _time.GetUtcNow();
            foreach (var job in jobs)
            {
                // A skipped job keeps any recorded change, so it can still run once the block
                // clears.
                if (job.IsPaused || job.IsAwaitingApproval || _runner.IsRunning(job.Id)
                    || SyncLicenseRules.PauseReason(job, features, jobs) != null)
                    continue;

                if (ScheduleCalculator.IsDue(job, now, _options.TimeZone))
                {
                    // A scheduled run covers any pending local change, so that change is discarded
                    // instead of causing a second run.
                    _pendingChanges.TryRemove(job.Id, out _);
                    Launch(job.Id, SyncTrigger.Schedule);
                    continue;
                }

                // Each event overwrites the timestamp, so steady changes postpone the run. With 5
                // quiet seconds and a last change at 10:00:00, the first tick at or after 10:00:05
                // launches it. Values below 1 act as 1.
                if (job.WatchLocalChanges && _pendingChanges.TryGetValue(job.Id, out var changedAt)
                    && now - changedAt >= TimeSpan.FromSeconds(Math.Max(1, job.WatchQuietSeconds)))
                {
                    _pendingChanges.TryRemove(job.Id, out _);
                    Launch(job.Id, SyncTrigger.Watcher);
                }
            }
        }

        if (waitForRuns)
            await Task.WhenAll(_runs.Values);
    }

    public void Dispose()
    {
        _lifetime.Cancel();
        foreach (var (_, watcher) in _active.Values)
            watcher.Dispose();
        _active.Clear();
        _lifetime.Dispose();
    }

    private void Launch(Guid jobId, SyncTrigger trigger)
    {
        // Checking _runs as well covers the gap between launching a task and the runner marking
        // the job as running.
        if (_runner.IsRunning(jobId) || _runs.ContainsKey(jobId))
            return;

        // Every exception is handled inside the task, so tracked runs never fault. That also means
        // Task.WhenAll in TickAsync only ever waits.
        var run = Task.Run(async () =>
        {
            try
            {
                await _runner.RunAsync(jobId, trigger, cancellationToken: _lifetime.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (SyncException exception) when (exception.Failure == SyncFailure.AlreadyRunning)
            {
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "A scheduled sync run failed to start.");
            }
        });

        // The cleanup continuation is attached after the run is stored, so removal always follows
        // insertion, even for a run that has already finished.
        _runs[jobId] = run;
        _ = run.ContinueWith(
            _ => _runs.TryRemove(jobId, out _),
            TaskScheduler.Default);
    }

    private void UpdateWatchers(IReadOnlyList<SyncJob> jobs, LicenseFeatures features)
    {
        var wanted = jobs
            .Where(job => job.WatchLocalChanges && !job.IsPaused
                          && SyncLicenseRules.PauseReason(job, features, jobs) == null)
            .ToDictionary(job => job.Id, job => job.LocalPath);

        // A snapshot is iterated so entries can be removed during the walk.
        foreach (var (jobId, watcher) in _active.ToList())
        {
            // A watcher is replaced when the job's folder changes and dropped when the job no
            // longer qualifies.
            if (!wanted.TryGetValue(jobId, out var path) || path != watcher.Path)
            {
                if (_active.TryRemove(jobId, out var removed))
                    removed.Watcher.Dispose();
            }
        }

        foreach (var (jobId, path) in wanted)
        {
            if (_active.ContainsKey(jobId))
                continue;

            var watcher = _watchers.Watch(path, () => NotifyChange(jobId));
            // When no watcher is returned, nothing is recorded, so the next tick tries again.
            if (watcher != null)
                _active[jobId] = (path, watcher);
        }
    }

    private async Task LoopAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(_options.SchedulerTick, _time);
        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                try
                {
                    await TickAsync(cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation leaves the loop. Any other failure is logged and the next tick
                    // proceeds.
                    throw;
                }
                catch (Exception exception)
                {
                    _logger.LogWarning(exception, "The sync scheduler tick failed.");
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
