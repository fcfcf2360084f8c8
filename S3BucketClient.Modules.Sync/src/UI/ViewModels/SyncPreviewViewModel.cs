/*
 * Builds a reviewable preview of one sync job. LoadAsync asks the engine for a plan, and Show
 * groups its actions by kind into group view models. The user can filter and tick items, and
 * ExecuteAsync then hands the whole plan to the runner together with the ids of the unticked
 * actions. Each group receives UpdateSummary as a callback, and UpdateSummary recomputes the
 * selection text and re-raises CanExecute. A load must succeed before execution does anything,
 * because ExecuteAsync returns at once while no plan is stored.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Reactive;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Avalonia.Threading;
using ReactiveUI;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.Sync.Application.Services;
using S3BucketClient.Modules.Sync.Domain.Entities;
using S3BucketClient.Modules.Sync.Domain.ValueObjects;
using S3BucketClient.Modules.Sync.Resources;
using S3BucketClient.Shared.UI;

namespace S3BucketClient.Modules.Sync.UI.ViewModels;

/// <summary>
/// Top-down preview of a job's impending actions. The plan can be scoped with
/// checkboxes before the user approves execution.
/// </summary>
public sealed class SyncPreviewViewModel : ViewModelBase
{
    private readonly SyncJob _job;
    private readonly SyncEngine _engine;
    private readonly SyncJobRunner _runner;
    /// <summary>
    /// Backs CloseRequested: CloseCommand pushes false, and ExecuteAsync pushes true once the run
    /// has not failed within its short wait.
    /// </summary>
    private readonly Subject<bool> _closeRequested = new();
    /// <summary>
    /// The plan currently shown; it stays null until a load succeeds, and each successful load
    /// replaces it.
    /// </summary>
    private SyncPlan? _plan;

    public SyncPreviewViewModel(SyncJob job, SyncEngine engine, SyncJobRunner runner)
    {
        _job = job;
        _engine = engine;
        _runner = runner;

        LoadCommand = ReactiveCommand.CreateFromTask(LoadAsync);
        ExecuteCommand = ReactiveCommand.CreateFromTask(ExecuteAsync);
        CloseCommand = ReactiveCommand.Create(() => _closeRequested.OnNext(false));
        SelectAllCommand = ReactiveCommand.Create(() => SetAll(true));
        SelectNoneCommand = ReactiveCommand.Create(() => SetAll(false));
    }

    /// <summary>Raised with <c>true</c> after execution succeeds; <c>false</c> simply closes.</summary>
    public IObservable<bool> CloseRequested => _closeRequested;

    public ObservableCollection<PreviewGroupViewModel> Groups { get; } = new();

    public string Title => string.Format(Strings.PreviewTitle, _job.Name);

    public string ModeDisplay => SyncModeTexts.Title(_job.Mode) + " · " + SyncModeTexts.Arrow(_job.Mode);

    public ReactiveCommand<RxVoid, RxVoid> LoadCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> ExecuteCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> CloseCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> SelectAllCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> SelectNoneCommand { get; }

    private string _filterText = "";
    public string FilterText
    {
        get => _filterText;
        set
        {
            this.RaiseAndSetIfChanged(ref _filterText, value);
            // The property keeps the raw text, but each existing group filters with the trimmed
            // text.
            foreach (var group in Groups) group.ApplyFilter(value.Trim());
        }
    }

    private bool _isLoading;
    public bool IsLoading
    {
        get => _isLoading;
        private set => this.RaiseAndSetIfChanged(ref _isLoading, value);
    }

    private bool _isLoaded;
    public bool IsLoaded
    {
        get => _isLoaded;
        private set => this.RaiseAndSetIfChanged(ref _isLoaded, value);
    }

    private bool _isEmpty;
    public bool IsEmpty
    {
        get => _isEmpty;
        private set => this.RaiseAndSetIfChanged(ref _isEmpty, value);
    }

    private string? _errorText;
    public string? ErrorText
    {
        get => _errorText;
        private set
        {
            this.RaiseAndSetIfChanged(ref _errorText, value);
            // HasError is computed rather than stored, so its change has to be raised here
            // whenever ErrorText changes.
            this.RaisePropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrEmpty(ErrorText);

    private string _selectionSummary = "";
    public string SelectionSummary
    {
        get => _selectionSummary;
        private set => this.RaiseAndSetIfChanged(ref _selectionSummary, value);
    }

    private string _scanSummary = "";
    public string ScanSummary
    {
        get => _scanSummary;
        private set => this.RaiseAndSetIfChanged(ref _scanSummary, value);
    }

    /// <summary>
    /// True only with a loaded, non-empty plan and at least one ticked item; bindings see a new
    /// value only when UpdateSummary raises it.
    /// </summary>
    public bool CanExecute => IsLoaded
        && !IsEmpty
        && Groups.SelectMany(group => group.All).Any(item => item.IsSelected);

    public async Task LoadAsync()
    {
        IsLoading = true;
        ErrorText = null;
        try
        {
            var plan = await _engine.PreviewAsync(_job, CancellationToken.None);
            // Show changes Groups and bound properties, and the code after the await may resume
            // off the UI thread, so Show is marshalled onto it.
            await Dispatcher.UIThread.InvokeAsync(() => Show(plan));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation propagates, and any other failure becomes the error text; IsLoaded and
            // the previous groups are left as they were.
            ErrorText = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void Show(SyncPlan plan)
    {
        _plan = plan;
        // Clearing first makes a reload replace the groups rather than append to them.
        Groups.Clear();

        // Reviewable order: conflicts first, then folder creation, transfers and
        // finally deletions.
        var kinds = new[]
        {
            SyncActionKind.Conflict,
            SyncActionKind.CreateLocalDirectory,
            SyncActionKind.CreateRemoteDirectory,
            SyncActionKind.Upload,
            SyncActionKind.Download,
            SyncActionKind.DeleteLocal,
            SyncActionKind.DeleteRemote
        };

        foreach (var kind in kinds)
        {
            var items = plan.Actions.Where(action => action.Kind == kind)
                .Select(action => new PreviewItemViewModel(action)).ToList();
            // Only kinds that have actions get a group, so no group is ever empty.
            if (items.Count > 0) Groups.Add(new PreviewGroupViewModel(kind, items, UpdateSummary));
        }

        // Emptiness comes from the plan itself, not from how many groups were built.
        IsEmpty = plan.IsEmpty;
        IsLoaded = true;
        ScanSummary = string.Format(Strings.ScanSummary, plan.LocalFiles, plan.RemoteFiles, plan.ExcludedEntries);
        UpdateSummary();
    }

    private void SetAll(bool selected)
    {
        foreach (var item in Groups.SelectMany(group => group.All)) item.IsSelected = selected;
    }

    private void UpdateSummary()
    {
        var selected = Groups.SelectMany(group => group.All).Where(item => item.IsSelected).ToList();
        var total = Groups.Sum(group => group.All.Count);
        // Only transfers add bytes. For example, ticking uploads of 10 and 20 bytes plus one
        // deletion gives 3 selected and 30 bytes.
        var bytes = selected.Where(item => item.Action.IsTransfer).Sum(item => item.Action.Size);
        SelectionSummary = string.Format(Strings.SelectionSummary, selected.Count, total, SyncFormat.Size(bytes));
        this.RaisePropertyChanged(nameof(CanExecute));
    }

    private async Task ExecuteAsync()
    {
        if (_plan is null) return;

        // The exclusions are the ids of unticked items; the runner receives the full plan plus
        // this set, not a trimmed plan.
        var excluded = Groups.SelectMany(group => group.All)
            .Where(item => !item.IsSelected)
            .Select(item => item.Id)
            .ToHashSet();

        var scope = new SyncRunRequest(true, _plan, excluded, null);

        var run = _runner.RunAsync(_job.Id, SyncTrigger.Approval, scope, CancellationToken.None);
        // Reading Exception in a fault-only continuation observes a failure that happens after the
        // wait below, so it does not go unobserved.
        _ = run.ContinueWith(static task => task.Exception, TaskContinuationOptions.OnlyOnFaulted);
        // Waits at most 400 ms. If the run faults within that time, the error is shown and the
        // window stays open. If it is still running or has finished cleanly, the window closes
        // with true while the run carries on.
        var completed = await Task.WhenAny(run, Task.Delay(400));
        if (completed == run && run.IsFaulted)
        {
            ErrorText = run.Exception?.GetBaseException().Message;
            return;
        }
        _closeRequested.OnNext(true);
    }
}
