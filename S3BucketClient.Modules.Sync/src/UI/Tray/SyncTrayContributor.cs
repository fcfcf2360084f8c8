/*
 * Supplies the tray with a sync status line and menu items, built from a cached list of job
 * summaries. Changes to runs, jobs and the scheduler's pause state each request a delayed
 * background refresh, which reloads the summaries, swaps them in under a lock and raises Changed.
 * Status and BuildMenuItems read only that cached snapshot. Clicking a job starts a manual run,
 * and the last item toggles pausing for every job.
 */
using System.Threading;
using Avalonia.Controls;
using Microsoft.Extensions.Logging;
using S3BucketClient.Modules.Sync.Application.DTO;
using S3BucketClient.Modules.Sync.Application.Services;
using S3BucketClient.Modules.Sync.Domain.Entities;
using S3BucketClient.Modules.Sync.Resources;
using S3BucketClient.Shared.UI;

namespace S3BucketClient.Modules.Sync.UI.Tray;

/// <summary>
/// The sync section of the tray menu: run a job, pause everything. Statuses are summarised in the
/// tooltip so the tray does not need a child menu per job.
/// </summary>
public sealed class SyncTrayContributor : ITrayContributor
{
    private readonly SyncStatusService _status;
    private readonly SyncJobRunner _runner;
    private readonly SyncScheduler _scheduler;
    private readonly ILogger<SyncTrayContributor> _logger;
    private readonly Lock _lock = new();
    /// <summary>
    /// Set to 1 while a refresh is pending, so further notifications are ignored until it starts.
    /// </summary>
    private int _refreshQueued;
    /// <summary>
    /// The list is replaced as a whole, never edited, so readers copy the reference under the lock
    /// and use it outside.
    /// </summary>
    private IReadOnlyList<SyncJobSummary> _summaries = [];

    public SyncTrayContributor(
        SyncStatusService status,
        SyncJobService jobs,
        SyncRunRegistry registry,
        SyncJobRunner runner,
        SyncScheduler scheduler,
        ILogger<SyncTrayContributor> logger)
    {
        _status = status;
        _runner = runner;
        _scheduler = scheduler;
        _logger = logger;
        registry.Changed += OnChanged;
        jobs.Changed += OnChanged;
        scheduler.PauseChanged += OnChanged;

        // Loads the first snapshot; until it arrives the list is empty, so Status is null and no
        // menu items are built.
        OnChanged(this, EventArgs.Empty);
    }

    public int Order => 10;

    public event EventHandler? Changed;

    public string? Status
    {
        get
        {
            IReadOnlyList<SyncJobSummary> summaries;
            lock (_lock) summaries = _summaries;

            if (summaries.Count == 0) return null;

            var running = summaries.Count(summary => summary.Status == SyncJobStatus.Running);
            var attention = summaries.Count(summary => summary.Status
                is SyncJobStatus.Failed or SyncJobStatus.AwaitingApproval or SyncJobStatus.Conflicts);
            // With five jobs, one running and two failed, the format receives 5, 1 and 2.
            var text = string.Format(Strings.TrayStatus, summaries.Count, running, attention);

            return _scheduler.AreAllPaused ? text + " · " + Strings.TrayPaused : text;
        }
    }

    public IReadOnlyList<NativeMenuItemBase> BuildMenuItems()
    {
        IReadOnlyList<SyncJobSummary> summaries;
        lock (_lock) summaries = _summaries;

        var items = new List<NativeMenuItemBase>();
        if (summaries.Count == 0) return items;

        items.Add(new NativeMenuItem(Strings.TrayHeader) { IsEnabled = false });

        foreach (var summary in summaries)
        {
            var id = summary.Job.Id;
            var item = new NativeMenuItem(string.Format(Strings.TrayJob, summary.Job.Name, StatusText(summary.Status)))
            {
                // A running job cannot be started again, a paused one not until it is resumed.
                IsEnabled = summary.Status is not (SyncJobStatus.Running or SyncJobStatus.Paused),
            };

            item.Click += (_, _) => Run(() => RunJobAsync(id));

            items.Add(item);
        }

        var pauseAll = new NativeMenuItem(_scheduler.AreAllPaused ? Strings.ResumeAll : Strings.PauseAll);
        // Reads AreAllPaused at click time, so the toggle inverts the current state even if the
        // menu is stale.
        pauseAll.Click += (_, _) => _scheduler.SetAllPaused(!_scheduler.AreAllPaused);
        items.Add(pauseAll);

        return items;
    }

    private async Task RunJobAsync(Guid id)
    {
        try
        {
            await _runner.RunAsync(id, SyncTrigger.Manual);
        }
        catch (SyncException ex)
        {
            // Refusals are logged as information; any other exception reaches Run and is logged as
            // an error.
            _logger.LogInformation(ex, "A sync job started from the tray was refused.");
        }
    }

    /// <summary>
    /// Any status not listed, including new enum values, shows the never-run text.
    /// </summary>
    private static string StatusText(SyncJobStatus status) => status switch
    {
        SyncJobStatus.Synced => Strings.StatusSynced,
        SyncJobStatus.Running => Strings.StatusRunning,
        SyncJobStatus.Paused => Strings.StatusPaused,
        SyncJobStatus.Failed => Strings.StatusFailed,
        SyncJobStatus.AwaitingApproval => Strings.StatusAwaitingApproval,
        SyncJobStatus.Conflicts => Strings.StatusConflicts,
        _ => Strings.StatusNeverRun,
    };

    // Collapses bursts of change notifications into a single refresh.
    private void OnChanged(object? sender, EventArgs e)
    {
        // Exchange returns the previous value, so only the first caller in a burst starts a
        // refresh; later ones are covered because it reads the status after the delay.
        if (Interlocked.Exchange(ref _refreshQueued, 1) == 1) return;

        _ = Task.Run(async () =>
        {
            await Task.Delay(300);
            // Cleared before fetching, so a change arriving during GetAsync queues another refresh
            // instead of being lost.
            Interlocked.Exchange(ref _refreshQueued, 0);

            try
            {
                IReadOnlyList<SyncJobSummary> summaries = await _status.GetAsync(CancellationToken.None);
                lock (_lock) _summaries = summaries;
                // Raised on a thread-pool thread, not the UI thread.
                Changed?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // On failure the previous snapshot stays in place.
                _logger.LogDebug(ex, "Refreshing the tray sync status failed.");
            }
        });
    }

    /// <summary>
    /// Async void so it can run from a click handler; catching everything keeps exceptions from
    /// escaping to the caller's context.
    /// </summary>
    private async void Run(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "A tray action on sync jobs failed.");
        }
    }
}
