/*
 * Drives the sync jobs page. LoadAsync reads licence entitlements, job status summaries and
 * connection names, then rebuilds Jobs on the UI thread with one item per summary. Each item is
 * handed this class's handlers for run, preview, pause, edit, delete, history, conflicts, approval
 * and cancel. While the page is active, change events from the run registry, the job service and
 * the scheduler go through OnChanged, which collapses bursts into one delayed reload; the
 * subscriptions are removed on deactivation. Run and approve go through GuardAsync, which turns
 * start failures into ErrorText. Most of the other handlers reload the page after their window or
 * change completes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Evnolix.Licensing;
using Microsoft.Extensions.Logging;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.Licensing.Contracts;
using S3BucketClient.Modules.Sync.Application.DTO;
using S3BucketClient.Modules.Sync.Application.Services;
using S3BucketClient.Modules.Sync.Domain.Entities;
using S3BucketClient.Modules.Sync.Resources;
using ReactiveUI;
using ReactiveUI.Primitives;
using S3BucketClient.Shared.UI;
using S3BucketClient.Shared.UI.Dialogs;

namespace S3BucketClient.Modules.Sync.UI.ViewModels;

/// <summary>The synchronisation page; UI work is marshalled without blocking tasks.</summary>
public sealed class SyncViewModel : ViewModelBase, IRoutableViewModel, IActivatableViewModel
{
    private readonly SyncStatusService _status;
    private readonly SyncJobService _jobs;
    private readonly SyncJobRunner _runner;
    private readonly SyncRunRegistry _registry;
    private readonly SyncScheduler _scheduler;
    private readonly IBucketConnectionCatalog _connections;
    private readonly ISyncWindows _windows;
    private readonly DialogService _dialogService;
    private readonly ILicenseEntitlements<LicenseFeatures> _license;
    private readonly ILogger<SyncViewModel> _logger;
    /// <summary>
    /// A 0/1 flag changed only with Interlocked; it is 1 while a refresh is scheduled but has not
    /// yet begun.
    /// </summary>
    private int _refreshQueued;

    public ViewModelActivator Activator { get; } = new();

    public SyncViewModel(
        IScreen hostScreen,
        SyncStatusService status,
        SyncJobService jobs,
        SyncJobRunner runner,
        SyncRunRegistry registry,
        SyncScheduler scheduler,
        IBucketConnectionCatalog connections,
        ISyncWindows windows,
        DialogService dialogService,
        ILicenseEntitlements<LicenseFeatures> license,
        ILogger<SyncViewModel> logger)
    {
        HostScreen = hostScreen;
        _status = status;
        _jobs = jobs;
        _runner = runner;
        _registry = registry;
        _scheduler = scheduler;
        _connections = connections;
        _windows = windows;
        _dialogService = dialogService;
        _license = license;
        _logger = logger;

        LoadCommand = ReactiveCommand.CreateFromTask(LoadAsync);
        // Failures of the activation load are logged and shown here; without this subscription
        // ReactiveUI would send them to its default exception handler.
        LoadCommand.ThrownExceptions.Subscribe(ex =>
        {
            _logger.LogWarning(ex, "Loading the sync page failed.");
            ErrorText = ex.Message;
        });
        AddCommand = ReactiveCommand.CreateFromTask(AddAsync);
        TogglePauseAllCommand = ReactiveCommand.Create(TogglePauseAll);

        this.WhenActivated(disposables =>
        {
            // The empty error handler stops the Execute observable from faulting the subscription,
            // while the failure still reaches ThrownExceptions above.
            LoadCommand.Execute().Subscribe(_ => { }, _ => { }).DisposeWith(disposables);
            _registry.Changed += OnChanged;
            _jobs.Changed += OnChanged;
            _scheduler.PauseChanged += OnChanged;
            // The services' events hold delegates to this instance, so handlers are detached on
            // deactivation to stop reloads for a page that is gone.
            Disposable.Create(() =>
            {
                _registry.Changed -= OnChanged;
                _jobs.Changed -= OnChanged;
                _scheduler.PauseChanged -= OnChanged;
            }).DisposeWith(disposables);
        });
    }

    public string UrlPathSegment => "sync";

    public IScreen HostScreen { get; }

    public ObservableCollection<SyncJobItemViewModel> Jobs { get; } = new();

    public ReactiveCommand<RxVoid, RxVoid> LoadCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> AddCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> TogglePauseAllCommand { get; }

    private bool _hasJobs;
    public bool HasJobs
    {
        get => _hasJobs;
        private set => this.RaiseAndSetIfChanged(ref _hasJobs, value);
    }

    private string? _errorText;
    public string? ErrorText
    {
        get => _errorText;
        private set => this.RaiseAndSetIfChanged(ref _errorText, value);
    }

    /// <summary>
    /// Starts true so the licence notice stays hidden until the first load reports the real
    /// entitlement.
    /// </summary>
    private bool _isAdvancedLicensed = true;
    public bool IsAdvancedLicensed
    {
        get => _isAdvancedLicensed;
        private set
        {
            this.RaiseAndSetIfChanged(ref _isAdvancedLicensed, value);
            this.RaisePropertyChanged(nameof(LicenseNotice));
        }
    }

    public string LicenseNotice => IsAdvancedLicensed
        ? ""
        : string.Format(Strings.LicenseNotice, LicenseFeatures.ActivationHint);

    private bool _allPaused;
    public bool AllPaused
    {
        get => _allPaused;
        private set
        {
            this.RaiseAndSetIfChanged(ref _allPaused, value);
            this.RaisePropertyChanged(nameof(PauseAllText));
        }
    }

    public string PauseAllText => AllPaused ? Strings.ResumeAll : Strings.PauseAll;

    public static string BackgroundNotice => Strings.BackgroundNotice;

    public async Task LoadAsync()
    {
        var license = await _license.GetAsync(CancellationToken.None);
        var summaries = await _status.GetAsync(CancellationToken.None);
        var connectionSummaries = await _connections.GetSummariesAsync(CancellationToken.None);
        // Keys are stringified because each job stores its ConnectionId as text. ToDictionary
        // throws if two connections share an id.
        var names = connectionSummaries.ToDictionary(connection => connection.Id.ToString(), connection => connection.Name);
        // All three reads finish before any bound state changes, so the page switches to the new
        // data in a single UI-thread callback.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            IsAdvancedLicensed = license.CanUseAdvancedSync;
            AllPaused = _scheduler.AreAllPaused;
            Jobs.Clear();
            foreach (var summary in summaries)
            {
                Jobs.Add(new SyncJobItemViewModel(
                    summary,
                    names.GetValueOrDefault(summary.Job.ConnectionId) ?? Strings.DeletedConnection,
                    RunAsync,
                    PreviewAsync,
                    TogglePauseAsync,
                    EditAsync,
                    DeleteAsync,
                    HistoryAsync,
                    ConflictsAsync,
                    ApproveAsync,
                    Cancel));
            }
            HasJobs = Jobs.Count > 0;
        });
    }

    private void OnChanged(object? sender, EventArgs e)
    {
        // For example, three events within 250 ms: the first sees 0, sets 1 and schedules a
        // reload, and the other two see 1 and return. The flag is cleared before the reload
        // starts, so an event during the reload schedules another one.
        if (Interlocked.Exchange(ref _refreshQueued, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromMilliseconds(250));
            Interlocked.Exchange(ref _refreshQueued, 0);
            try
            {
                await LoadAsync();
            }
            catch (Exception ex)
            {
                // Background refresh failures are only logged at debug level; ErrorText is not
                // touched.
                _logger.LogDebug(ex, "Refreshing the sync page failed.");
            }
        });
    }

    private async Task AddAsync()
    {
        ErrorText = null;
        var saved = await _windows.ShowEditorAsync(null, null, null);
        if (saved) await LoadAsync();
    }

    private void TogglePauseAll()
    {
        // The new state is read back from the scheduler rather than assumed from the flip.
        _scheduler.SetAllPaused(!_scheduler.AreAllPaused);
        AllPaused = _scheduler.AreAllPaused;
    }

    private async Task RunAsync(SyncJobItemViewModel item)
    {
        ErrorText = null;
        await GuardAsync(async () =>
        {
            // A manual run the licence blocks returns null; the page shows the reason.
            if (await _runner.RunAsync(item.Id, SyncTrigger.Manual, null, CancellationToken.None) is null)
            {
                // The licence and job list are fetched only after the run was refused, so the
                // reason reflects the current state of every job.
                ErrorText = SyncLicenseRules.PauseReason(
                    item.Job,
                    await _license.GetAsync(CancellationToken.None),
                    await _jobs.GetAllAsync(CancellationToken.None));
            }
        });
    }

    private async Task ApproveAsync(SyncJobItemViewModel item)
    {
        ErrorText = null;
        // Runs with no request, unlike the preview window, which passes its plan and exclusions.
        await GuardAsync(() => _runner.RunAsync(item.Id, SyncTrigger.Approval, null, CancellationToken.None));
    }

    private async Task PreviewAsync(SyncJobItemViewModel item)
    {
        ErrorText = null;
        // The page reloads after the preview window closes, whether or not a run was started from
        // it.
        await _windows.ShowPreviewAsync(item.Job);
        await LoadAsync();
    }

    private async Task TogglePauseAsync(SyncJobItemViewModel item)
    {
        // Flips the pause flag relative to the job snapshot held by the item, then reloads to show
        // the stored value.
        await _jobs.SetPausedAsync(item.Id, !item.Job.IsPaused, CancellationToken.None);
        await LoadAsync();
    }

    private async Task EditAsync(SyncJobItemViewModel item)
    {
        ErrorText = null;
        var saved = await _windows.ShowEditorAsync(item.Job, null, null);
        if (saved) await LoadAsync();
    }

    private async Task DeleteAsync(SyncJobItemViewModel item)
    {
        var confirm = await _dialogService.Confirm.Handle(new ConfirmationRequest(
            Strings.DeleteTitle,
            string.Format(Strings.DeleteMessage, item.Name),
            true)).ToTask();
        // Deletion and the reload happen only when the user confirms.
        if (!confirm) return;
        await _jobs.DeleteAsync(item.Id, CancellationToken.None);
        await LoadAsync();
    }

    private Task HistoryAsync(SyncJobItemViewModel item) => _windows.ShowHistoryAsync(item.Job);

    private async Task ConflictsAsync(SyncJobItemViewModel item)
    {
        await _windows.ShowConflictsAsync(item.Job);
        await LoadAsync();
    }

    private void Cancel(SyncJobItemViewModel item) => _runner.Cancel(item.Id);

    /// <summary>
    /// A SyncException only shows its message, while other failures are logged and then shown.
    /// OperationCanceledException is not caught and propagates to the caller.
    /// </summary>
    private async Task GuardAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (SyncException ex)
        {
            ErrorText = ex.Message;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "A sync job failed to start.");
            ErrorText = ex.Message;
        }
    }
}
