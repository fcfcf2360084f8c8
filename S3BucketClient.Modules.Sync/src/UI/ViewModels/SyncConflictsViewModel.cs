/*
 * View models for the conflicts dialog. SyncConflictsViewModel loads a job's recorded conflicts
 * from the store and wraps each one in a ConflictItemViewModel, which holds the display text and
 * the row commands. Row commands call back into the parent through delegates passed to the item.
 * ResolveAsync asks the engine to settle the path with the chosen resolution and then reloads the
 * whole list. OpenBothAsync downloads the remote copy into a fresh temporary folder and opens it
 * next to the local file. Errors from either action go to the parent's ErrorText, and closing
 * emits false through CloseRequested.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive;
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
using S3BucketClient.Modules.Sync.Domain.ValueObjects;
using S3BucketClient.Modules.Sync.Resources;
using S3BucketClient.Shared.UI;
using S3BucketClient.Shared.UI.Dialogs;
namespace S3BucketClient.Modules.Sync.UI.ViewModels;

/// <summary>
/// One recorded conflict for the Conflicts dialog.
/// </summary>
public sealed class ConflictItemViewModel : ViewModelBase
{
    /// <summary>
    /// The item holds no store or engine; resolve and openBoth are the parent's methods, and each
    /// command passes this item so the parent knows which row acted.
    /// </summary>
    public ConflictItemViewModel(ConflictRecord record, System.Func<ConflictItemViewModel, ConflictResolution, Task> resolve, System.Func<ConflictItemViewModel, Task> openBoth)
    {
        Record = record;

        KeepLocalCommand = ReactiveCommand.CreateFromTask(
            () => resolve(this, ConflictResolution.LocalWins));
        KeepRemoteCommand = ReactiveCommand.CreateFromTask(
            () => resolve(this, ConflictResolution.RemoteWins));
        KeepBothCommand = ReactiveCommand.CreateFromTask(
            () => resolve(this, ConflictResolution.KeepBoth));
        OpenBothCommand = ReactiveCommand.CreateFromTask(
            () => openBoth(this));
    }

    public ConflictRecord Record { get; }

    public string Path => Record.Path;

    /// <summary>
    /// Sizes go through SyncFormat.Size, and times are converted to local time and shown in the
    /// current culture's short date-and-time form ("g").
    /// </summary>
    public string LocalDisplay => string.Format(Strings.ConflictLocal, SyncFormat.Size(Record.LocalSize), Record.LocalModified.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture));

    public string RemoteDisplay => string.Format(Strings.ConflictRemote, SyncFormat.Size(Record.RemoteSize), Record.RemoteModified.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture));

    private bool _isBusy;
    /// <summary>
    /// Set by the parent around a resolve call, which is why the setter is public.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        set => this.RaiseAndSetIfChanged(ref _isBusy, value);
    }

    public ReactiveCommand<RxVoid, RxVoid> KeepLocalCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> KeepRemoteCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> KeepBothCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> OpenBothCommand { get; }
}

/// <summary>
/// Lists the paths a job could not reconcile and lets them be settled.
/// </summary>
public sealed class SyncConflictsViewModel : ViewModelBase
{
    private readonly SyncJob _job;
    private readonly IConflictStore _conflicts;
    private readonly SyncEngine _engine;
    private readonly S3BucketClient.Shared.UI.Dialogs.DialogService _dialogService;
    private readonly Subject<bool> _closeRequested = new();

    public SyncConflictsViewModel(SyncJob job, IConflictStore conflicts, SyncEngine engine, S3BucketClient.Shared.UI.Dialogs.DialogService dialogService)
    {
        _job = job;
        _conflicts = conflicts;
        _engine = engine;
        _dialogService = dialogService;

        LoadCommand = ReactiveCommand.CreateFromTask(LoadAsync);
        CloseCommand = ReactiveCommand.Create(() => _closeRequested.OnNext(false));
    }

    public IObservable<bool> CloseRequested => _closeRequested;
    public string Title => string.Format(Strings.ConflictsTitle, _job.Name);
    public ObservableCollection<ConflictItemViewModel> Items { get; } = new();

    /// <summary>
    /// Starts true, so the dialog reads as empty before the first load completes.
    /// </summary>
    private bool _isEmpty = true;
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
            // HasError is computed from ErrorText, so its change notice is raised here by hand
            // each time ErrorText is assigned.
            this.RaisePropertyChanged(nameof(HasError));
        }
    }
    public bool HasError => !string.IsNullOrEmpty(ErrorText);

    public ReactiveCommand<RxVoid, RxVoid> LoadCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> CloseCommand { get; }

    public async Task LoadAsync()
    {
        // The store is read on the caller's thread, and the bound collection is changed only on
        // the Avalonia UI thread.
        var records = await _conflicts.GetAsync(_job.Id, CancellationToken.None);
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // The list is rebuilt from scratch, so a resolved conflict drops out as soon as the
            // store stops returning it.
            Items.Clear();
            foreach (var record in records)
            {
                Items.Add(new ConflictItemViewModel(record, ResolveAsync, OpenBothAsync));
            }

            IsEmpty = Items.Count == 0;
        });
    }

    private async Task ResolveAsync(ConflictItemViewModel item, ConflictResolution choice)
    {
        ErrorText = null;
        // Only this row is marked busy. The reload replaces the row objects, so the finally block
        // then clears the flag on the old item.
        item.IsBusy = true;
        try
        {
            await _engine.ResolveConflictAsync(_job, item.Path, choice, CancellationToken.None);
            await LoadAsync();
        }
        catch (System.Exception ex) when (ex is not System.OperationCanceledException)
        {
            // A failure in the engine or in the reload keeps the current list and shows the
            // message; cancellation is not caught.
            ErrorText = ex.Message;
        }
        finally
        {
            item.IsBusy = false;
        }
    }

    private async Task OpenBothAsync(ConflictItemViewModel item)
    {
        ErrorText = null;
        try
        {
            // Joins the job's local root with the conflict path after turning '/' into the
            // platform separator, for example "a/b.txt" becomes "a\b.txt" on Windows.
            var localPath = System.IO.Path.Combine(_job.LocalPath, item.Path.Replace('/', System.IO.Path.DirectorySeparatorChar));
            // Each call gets a new 32-hex-digit folder under the temp path, so repeated opens do
            // not overwrite earlier downloaded copies.
            var staging = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "S3BucketClient", "conflicts", System.Guid.NewGuid().ToString("N"));
            var remotePath = await _engine.DownloadRemoteCopyAsync(_job, item.Path, staging, CancellationToken.None);

            // The Uri is built from an absolute file path. If opening the local file fails, the
            // remote copy is not opened and the error shows instead.
            await _dialogService.OpenUrl.Handle(new System.Uri(localPath)).ToTask();
            await _dialogService.OpenUrl.Handle(new System.Uri(remotePath)).ToTask();
        }
        catch (System.Exception ex) when (ex is not System.OperationCanceledException)
        {
            ErrorText = ex.Message;
        }
    }
}
