/*
 * A dialog view model for walking a bucket's folder tree and picking a remote folder. Every
 * navigation command ends in LoadAsync, which opens one file system for the connection when it
 * first needs one, lists a path, and on success sets CurrentPath and refills Folders. Open and Up
 * build a child or parent path from CurrentPath and reload. New folder prompts for a name, creates
 * that folder under CurrentPath and reloads. Choose and Cancel end the dialog by pushing a value
 * through CloseRequested, and Folders stays empty until LoadCommand or LoadAsync runs.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.Sync.Application.Services;
using S3BucketClient.Modules.Sync.Resources;
using S3BucketClient.Shared.UI;
using S3BucketClient.Shared.UI.Dialogs;
namespace S3BucketClient.Modules.Sync.UI.ViewModels;

/// <summary>
/// Browse a bucket's folder tree to pick (or create) a remote folder.
/// </summary>
public sealed class RemoteFolderPickerViewModel : ViewModelBase
{
    private readonly IBucketFileSystemFactory _factory;
    private readonly BucketConnectionId _connectionId;
    private readonly S3BucketClient.Shared.UI.Dialogs.DialogService _dialogService;
    /// <summary>
    /// Null until the first LoadAsync or NewFolderAsync, then shared by every later listing and
    /// create; Dispose clears it.
    /// </summary>
    private IBucketFileSystem? _fileSystem;
    private readonly Subject<string?> _closeRequested = new();

    public RemoteFolderPickerViewModel(
        IBucketFileSystemFactory factory,
        BucketConnectionId connectionId,
        string connectionName,
        string startPath,
        S3BucketClient.Shared.UI.Dialogs.DialogService dialogService)
    {
        _factory = factory;
        _connectionId = connectionId;
        _dialogService = dialogService;
        ConnectionName = connectionName;
        // Later paths are built from CurrentPath by plain string concatenation and compared with
        // "/", and they are not normalised again.
        CurrentPath = RemoteSide.Normalize(startPath);
        OpenCommand = ReactiveCommand.CreateFromTask(OpenSelectedAsync);
        UpCommand = ReactiveCommand.CreateFromTask(UpAsync);
        NewFolderCommand = ReactiveCommand.CreateFromTask(NewFolderAsync);
        // Choose sends the folder currently listed, not SelectedFolder, so a folder that is only
        // selected and not opened is not the one picked.
        ChooseCommand = ReactiveCommand.Create(() => _closeRequested.OnNext(CurrentPath));
        CancelCommand = ReactiveCommand.Create(() => _closeRequested.OnNext(string.Empty));
        LoadCommand = ReactiveCommand.CreateFromTask(() => LoadAsync(CurrentPath));
    }

    /// <summary>Emits the chosen remote path, or an empty string when cancelled.</summary>
    public IObservable<string?> CloseRequested => _closeRequested;

    public string ConnectionName { get; }
    public ObservableCollection<string> Folders { get; } = new();

    private string? _selectedFolder;
    public string? SelectedFolder
    {
        get => _selectedFolder;
        set => this.RaiseAndSetIfChanged(ref _selectedFolder, value);
    }

    private string _currentPath = "/";
    public string CurrentPath
    {
        get => _currentPath;
        private set => this.RaiseAndSetIfChanged(ref _currentPath, value);
    }

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        private set => this.RaiseAndSetIfChanged(ref _isBusy, value);
    }

    private string? _errorText;
    public string? ErrorText
    {
        get => _errorText;
        private set => this.RaiseAndSetIfChanged(ref _errorText, value);
    }

    public ReactiveCommand<RxVoid, RxVoid> LoadCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> OpenCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> UpCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> NewFolderCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> ChooseCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> CancelCommand { get; }

    public override void Dispose()
    {
        // The field is copied and cleared before disposal starts, so a second Dispose finds null
        // and does not dispose it again; DisposeAsync is started but not awaited because Dispose
        // is synchronous.
        var system = _fileSystem;
        if (system is not null)
        {
            _fileSystem = null;
            _ = system.DisposeAsync().AsTask();
        }

        _closeRequested.Dispose();
        base.Dispose();
    }

    public async Task LoadAsync(string path)
    {
        IsBusy = true;
        ErrorText = null;
        try
        {
            // The file system is opened writable on first use (so "New folder" can create) and kept for
            // every later listing.
            _fileSystem ??= await _factory.OpenAsync(_connectionId, readOnly: false, CancellationToken.None);
            // The listing runs before CurrentPath changes, so a failed listing keeps the previous
            // path and folder list and only sets ErrorText.
            var entries = await _fileSystem.ListDirectoryAsync(path, CancellationToken.None);
            CurrentPath = path;
            Folders.Clear();
            // Keeps only readable directories and hides any name starting with ".s3bc-"; files
            // never appear in the list.
            foreach (var entry in entries.Where(e => e.IsDirectory && !e.IsUnreadable && !e.Name.StartsWith(".s3bc-", System.StringComparison.Ordinal)))
            {
                Folders.Add(entry.Name);
            }
        }
        catch (System.Exception ex) when (ex is not System.OperationCanceledException)
        {
            // Cancellation is not caught here and reaches the command; IsBusy is still reset by
            // the finally block.
            ErrorText = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task OpenSelectedAsync()
    {
        var folder = SelectedFolder;
        if (folder is null)
        {
            return;
        }

        // At the root, "img" becomes "/img"; under "/docs" it becomes "/docs/img", so the root
        // never produces a double slash.
        await LoadAsync(CurrentPath == "/" ? "/" + folder : CurrentPath + "/" + folder);
    }

    private async Task UpAsync()
    {
        if (CurrentPath == "/")
        {
            return;
        }

        // For "/docs/img", cut is 5 and the parent is "/docs"; for "/docs", cut is 0 and the
        // parent is "/". A path with no slash gives -1 and also goes to "/".
        var cut = CurrentPath.LastIndexOf('/');
        await LoadAsync(cut <= 0 ? "/" : CurrentPath[..cut]);
    }

    private async Task NewFolderAsync()
    {
        var name = await _dialogService.Prompt.Handle(new PromptRequest(Strings.NewFolderTitle, Strings.NewFolderMessage, IsSecret: false)).ToTask();
        // A blank answer, including a null from a dismissed prompt, or a name containing '/' does
        // nothing, so the new folder is always one level directly under CurrentPath.
        if (string.IsNullOrWhiteSpace(name) || name.Contains('/'))
        {
            return;
        }

        try
        {
            // The file system is opened here as well because New folder can run before any listing
            // has opened it.
            _fileSystem ??= await _factory.OpenAsync(_connectionId, readOnly: false, CancellationToken.None);
            await _fileSystem.CreateDirectoryAsync(CurrentPath == "/" ? "/" + name.Trim() : CurrentPath + "/" + name.Trim(), CancellationToken.None);
        }
        catch (System.Exception ex) when (ex is not System.OperationCanceledException)
        {
            // Returns without reloading, so the current list stays as it was and only the error
            // shows.
            ErrorText = ex.Message;
            return;
        }

        // Reloads the current folder so the new folder appears in Folders.
        await LoadAsync(CurrentPath);
    }
}
