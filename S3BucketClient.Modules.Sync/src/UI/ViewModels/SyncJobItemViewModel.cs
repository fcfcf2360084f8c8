using System;
using System.Globalization;
using System.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.Sync.Application.Services;
using S3BucketClient.Modules.Sync.Domain.Entities;
using S3BucketClient.Modules.Sync.Resources;
using S3BucketClient.Shared.Modularity;
using S3BucketClient.Shared.UI;

namespace S3BucketClient.Modules.Sync.UI.ViewModels;

/// <summary>
/// One row of the sync page: a snapshot of one job's summary, rebuilt on every load. Each command
/// hands the row back to the page's callback.
/// </summary>
public sealed class SyncJobItemViewModel : ViewModelBase
{
    private readonly SyncJobSummary _summary;
    private readonly string _connectionName;

    public SyncJobItemViewModel(
        SyncJobSummary summary,
        string connectionName,
        Func<SyncJobItemViewModel, Task> run,
        Func<SyncJobItemViewModel, Task> preview,
        Func<SyncJobItemViewModel, Task> togglePause,
        Func<SyncJobItemViewModel, Task> edit,
        Func<SyncJobItemViewModel, Task> delete,
        Func<SyncJobItemViewModel, Task> history,
        Func<SyncJobItemViewModel, Task> conflicts,
        Func<SyncJobItemViewModel, Task> approve,
        Action<SyncJobItemViewModel> cancel)
    {
        _summary = summary;
        _connectionName = connectionName;
        RunNowCommand = ReactiveCommand.CreateFromTask(() => run(this));
        PreviewCommand = ReactiveCommand.CreateFromTask(() => preview(this));
        TogglePauseCommand = ReactiveCommand.CreateFromTask(() => togglePause(this));
        EditCommand = ReactiveCommand.CreateFromTask(() => edit(this));
        DeleteCommand = ReactiveCommand.CreateFromTask(() => delete(this));
        HistoryCommand = ReactiveCommand.CreateFromTask(() => history(this));
        ResolveConflictsCommand = ReactiveCommand.CreateFromTask(() => conflicts(this));
        ApproveAndRunCommand = ReactiveCommand.CreateFromTask(() => approve(this));
        CancelCommand = ReactiveCommand.Create(() => cancel(this));
    }

    public SyncJob Job => _summary.Job;
    public Guid Id => Job.Id;
    public string Name => Job.Name;
    public SyncJobStatus Status => _summary.Status;

    public bool IsRunning => Status == SyncJobStatus.Running;
    public bool IsActive => Status is SyncJobStatus.Running or SyncJobStatus.Synced;
    public bool IsFailed => Status == SyncJobStatus.Failed;
    public bool IsAwaitingApproval => Status == SyncJobStatus.AwaitingApproval;
    public bool IsIdle => !IsRunning;
    public bool CanRun => Status is not (SyncJobStatus.Running or SyncJobStatus.Paused);
    public bool CanTogglePause => !IsRunning;

    public string StatusLabel => Status switch
    {
        SyncJobStatus.Running => Strings.StatusRunning,
        SyncJobStatus.Paused => Strings.StatusPaused,
        SyncJobStatus.AwaitingApproval => Strings.StatusAwaitingApproval,
        SyncJobStatus.Failed => Strings.StatusFailed,
        SyncJobStatus.Conflicts => Strings.StatusConflicts,
        SyncJobStatus.Synced => Strings.StatusSynced,
        _ => Strings.StatusNeverRun
    };

    public string DirectionLabel => SyncModeTexts.Title(Job.Mode);
    public string DirectionArrow => SyncModeTexts.Arrow(Job.Mode);
    public string LocalPath => Job.LocalPath;
    public string RemotePath => _connectionName + ":" + Job.RemotePath;

    public bool HasConflicts => _summary.ConflictCount > 0;
    public string ConflictsLabel =>
        Plural.Format(_summary.ConflictCount, Strings.Conflicts_One, Strings.Conflicts_Few, Strings.Conflicts_Many);

    public string ScheduleText =>
        _summary.NextRunUtc is { } next
            ? string.Format(Strings.NextRun, next.ToLocalTime().ToString("g", CultureInfo.CurrentCulture))
            : Job.Schedule.Kind == ScheduleKind.OnStartup
                ? Strings.NextRunAtStartup
                : Job.Schedule.Kind == ScheduleKind.Manual ? Strings.NextRunManual : "";

    public string LastRunText => Job.LastAttemptUtc is { } last
        ? string.Format(Strings.LastRun, last.ToLocalTime().ToString("g", CultureInfo.CurrentCulture))
        : Strings.NeverRun;

    public string? ErrorMessage => _summary.Detail;
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    public string TogglePauseToolTip => Job.IsPaused ? Strings.Resume : Strings.Pause;

    public double ProgressPercent => _summary.Run is { TotalBytes: > 0 } run
        ? run.DoneBytes * 100d / run.TotalBytes
        : 0;

    public bool IsProgressIndeterminate => _summary.Run is not { TotalBytes: > 0 };

    public string ProgressText
    {
        get
        {
            if (_summary.Run is not { } run) return "";
            if (run.Message is { } message) return message;
            var files = string.Format(Strings.ProgressFiles, run.DoneFiles, run.TotalFiles);
            return run.CurrentFile is { } current ? files + " · " + current : files;
        }
    }

    public ReactiveCommand<RxVoid, RxVoid> RunNowCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> PreviewCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> TogglePauseCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> EditCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> DeleteCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> HistoryCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> ResolveConflictsCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> ApproveAndRunCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> CancelCommand { get; }
}
