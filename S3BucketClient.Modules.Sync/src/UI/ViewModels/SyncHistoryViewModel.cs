/*
 * A read-only history dialog for one job. SyncHistoryViewModel fetches the job's run records from
 * the history store and wraps each record in a HistoryItemViewModel, which turns it into display
 * strings and flags. LoadAsync replaces the list on the UI thread in the store's order and selects
 * the first run. Closing emits false through CloseRequested.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using ReactiveUI;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.Sync.Application.Services;
using S3BucketClient.Modules.Sync.Application.Abstractions;
using S3BucketClient.Modules.Sync.Domain.Entities;
using S3BucketClient.Modules.Sync.Resources;
using S3BucketClient.Shared.UI;

namespace S3BucketClient.Modules.Sync.UI.ViewModels;

/// <summary>
/// One run shaped for display.
/// </summary>
public sealed class HistoryItemViewModel
{
    /// <summary>
    /// Not a ViewModelBase and raises no notifications; every property is computed again from the
    /// record each time it is read.
    /// </summary>
    public HistoryItemViewModel(SyncRunRecord record) => Record = record;

    public SyncRunRecord Record { get; }

    public string TimeDisplay => Record.StartedUtc.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Under a minute, 42.26 s shows as "42.3 s". Otherwise 754 s shows as "12:34" and 3725 s as
    /// "1:02:05", and exactly 60 s falls into the minute form as "1:00".
    /// </summary>
    public string DurationDisplay => Record.Duration.TotalSeconds < 60
        ? System.String.Format(System.Globalization.CultureInfo.CurrentCulture, "{0:0.#} s", Record.Duration.TotalSeconds)
        : Record.Duration.ToString(Record.Duration.TotalHours >= 1 ? "h\\:mm\\:ss" : "m\\:ss", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Any outcome not listed, Failed included, shows the failed text.
    /// </summary>
    public string OutcomeDisplay => Record.Outcome switch
    {
        SyncRunOutcome.Success => Strings.OutcomeSuccess,
        SyncRunOutcome.SuccessWithWarnings => Strings.OutcomeWarnings,
        SyncRunOutcome.CompletedWithErrors => Strings.OutcomeErrors,
        SyncRunOutcome.Cancelled => Strings.OutcomeCancelled,
        SyncRunOutcome.AwaitingApproval => Strings.OutcomeAwaitingApproval,
        _ => Strings.OutcomeFailed,
    };

    /// <summary>
    /// Cancelled and AwaitingApproval are neither good nor bad, so they get neither highlight.
    /// </summary>
    public bool IsGood => Record.Outcome is SyncRunOutcome.Success or SyncRunOutcome.SuccessWithWarnings;
    public bool IsBad => Record.Outcome is SyncRunOutcome.CompletedWithErrors or SyncRunOutcome.Failed;

    /// <summary>
    /// Any trigger not listed shows the manual text.
    /// </summary>
    public string TriggerDisplay => Record.Trigger switch
    {
        SyncTrigger.Schedule => Strings.TriggerSchedule,
        SyncTrigger.Startup => Strings.TriggerStartup,
        SyncTrigger.Watcher => Strings.TriggerWatcher,
        SyncTrigger.Approval => Strings.TriggerApproval,
        _ => Strings.TriggerManual,
    };

    public string UploadedDisplay => string.Format(Strings.HistoryUploaded, Record.FilesUploaded, SyncFormat.Size(Record.BytesUploaded));

    public string DownloadedDisplay => string.Format(Strings.HistoryDownloaded, Record.FilesDownloaded, SyncFormat.Size(Record.BytesDownloaded));

    public string DeletedDisplay => string.Format(Strings.HistoryDeleted, Record.DeletedLocal, Record.DeletedRemote);

    public string ConflictsDisplay => string.Format(Strings.HistoryConflicts, Record.Conflicts);

    public string? Message => Record.Message;
    public bool HasMessage => !System.String.IsNullOrWhiteSpace(Record.Message);

    /// <summary>Errors and warnings, one line each.</summary>
    public IReadOnlyList<string> Problems
    {
        get
        {
            // Errors come before warnings, each line prefixed with its label, and a new list is
            // built on every read.
            var lines = new List<string>();
            lines.AddRange(Record.Errors.Select(error => $"{Strings.ProblemError}  {error.Path}: {error.Message}"));
            lines.AddRange(Record.Warnings.Select(warning => $"{Strings.ProblemWarning}  {warning.Path}: {warning.Message}"));
            return lines.AsReadOnly();
        }
    }

    /// <summary>
    /// Counts the same two collections as Problems, so it is true exactly when Problems is
    /// non-empty.
    /// </summary>
    public bool HasProblems => Record.Errors.Count + Record.Warnings.Count > 0;
}

/// <summary>
/// Every recorded run of one job — when it ran, how long it took and what came of it.
/// </summary>
public sealed class SyncHistoryViewModel : ViewModelBase
{
    private readonly SyncJob _job;
    private readonly ISyncHistoryStore _history;
    private readonly Subject<bool> _closeRequested = new();

    public SyncHistoryViewModel(SyncJob job, ISyncHistoryStore history)
    {
        _job = job;
        _history = history;
        LoadCommand = ReactiveCommand.CreateFromTask(LoadAsync);
        CloseCommand = ReactiveCommand.Create(() => _closeRequested.OnNext(false));
    }

    public IObservable<bool> CloseRequested => _closeRequested;
    public string Title => string.Format(Strings.HistoryTitle, _job.Name);
    public ObservableCollection<HistoryItemViewModel> Runs { get; } = new();

    private bool _isEmpty = true;
    public bool IsEmpty
    {
        get => _isEmpty;
        private set => this.RaiseAndSetIfChanged(ref _isEmpty, value);
    }

    private HistoryItemViewModel? _selected;
    public HistoryItemViewModel? Selected
    {
        get => _selected;
        set => this.RaiseAndSetIfChanged(ref _selected, value);
    }

    public ReactiveCommand<RxVoid, RxVoid> LoadCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> CloseCommand { get; }

    public async Task LoadAsync()
    {
        // The store is read first, and only the collection update is moved onto the Avalonia UI
        // thread.
        var records = await _history.GetAsync(_job.Id, CancellationToken.None);
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            Runs.Clear();
            foreach (var record in records)
            {
                Runs.Add(new HistoryItemViewModel(record));
            }

            IsEmpty = Runs.Count == 0;
            // Every load resets the selection to the first run, or to null when there are none.
            Selected = Runs.FirstOrDefault();
        });
    }
}
