using System.Collections.ObjectModel;
using Avalonia.Controls.Selection;
using ReactiveUI;
using ReactiveUI.Binding;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.Browser.Application.Services;
using S3BucketClient.Modules.Browser.Resources;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Shared.Modularity;
using S3BucketClient.Shared.UI;
using S3BucketClient.Shared.UI.Dialogs;

namespace S3BucketClient.Modules.Browser.UI.ViewModels;

/// <summary>
/// The behaviour shared by the files tabs: navigate a list of entries with
/// folders first, jump up, refresh, create folders, rename, delete, and
/// show or hide deleted objects. What differs is the filesystem underneath, so
/// listing, searching, breadcrumbs, creating, renaming, deleting and opening
/// are the things a pane supplies. Everything asynchronous is cancellable from
/// one place, and any failure is left as readable text.
/// </summary>
public abstract class FilePaneViewModel : ViewModelBase
{
    protected FilePaneViewModel(DialogService dialogService, OperationsViewModel operations)
    {
        DialogService = dialogService;
        Operations = operations;
        // Bound to Entries, which ApplyFilter clears and refills, so a source reset must refresh
        // the selection too.
        Selection = new SelectionModel<BrowserEntryViewModel> { SingleSelect = false, Source = Entries };
        Selection.SelectionChanged += (_, _) => UpdateSelection();
        Selection.SourceReset += (_, _) => UpdateSelection();

        // Every command built from these stays disabled until the pane is ready and while any
        // RunAsync operation is running.
        var isIdle = this.WhenAnyValue(pane => pane.IsReady, pane => pane.IsBusy, (isReady, isBusy) => isReady && !isBusy);
        var hasSelection = this.WhenAnyValue(
            pane => pane.IsReady,
            pane => pane.IsBusy,
            pane => pane.SelectedEntry,
            (isReady, isBusy, selected) => isReady && !isBusy && selected is not null);
        var hasModifiableSelection = this.WhenAnyValue(
            pane => pane.IsReady,
            pane => pane.IsBusy,
            pane => pane.SelectedEntry,
            pane => pane.CurrentPath,
            (isReady, isBusy, selected, path) => isReady && !isBusy && selected is not null && !selected.IsDeleted && CanModify(path));
        var canModify = this.WhenAnyValue(
            pane => pane.IsReady,
            pane => pane.IsBusy,
            pane => pane.CurrentPath,
            (isReady, isBusy, path) => isReady && !isBusy && CanModify(path));
        var canGoUp = this.WhenAnyValue(
            pane => pane.IsReady,
            pane => pane.IsBusy,
            pane => pane.CurrentPath,
            (isReady, isBusy, path) => isReady && !isBusy && CanGoUp(path));

        RefreshCommand = ReactiveCommand.CreateFromTask(async () => { await RunAsync(null, ReloadAsync); }, isIdle);
        UpCommand = ReactiveCommand.CreateFromTask(() => NavigateAsync(ParentOf(CurrentPath)), canGoUp);
        OpenSelectedCommand = ReactiveCommand.CreateFromTask(OpenSelectedAsync, hasSelection);
        // Preview ignores IsBusy, so a file can be previewed while another operation runs; folders
        // and deleted entries cannot.
        PreviewCommand = ReactiveCommand.CreateFromTask(
            PreviewSelectedAsync,
            this.WhenAnyValue(
                pane => pane.IsReady,
                pane => pane.SelectedEntry,
                (isReady, selected) => isReady && selected is { IsDirectory: false, IsDeleted: false }));
        NewFolderCommand = ReactiveCommand.CreateFromTask(CreateFolderAsync, canModify);
        RenameCommand = ReactiveCommand.CreateFromTask(RenameSelectedAsync, hasModifiableSelection);
        DeleteCommand = ReactiveCommand.CreateFromTask(DeleteSelectedAsync, hasModifiableSelection);
        // Enabled at all times; with nothing running there is no token source to cancel.
        CancelCommand = ReactiveCommand.Create(() => _operationCancellation?.Cancel());
        CloseCommand = ReactiveCommand.Create(() => CloseRequested?.Invoke(this));

        ClearFilterCommand = ReactiveCommand.CreateFromTask(ClearFiltersAsync);
        ToggleFilterPanelCommand = ReactiveCommand.Create(() => { IsFilterPanelOpen = !IsFilterPanelOpen; });
        SearchCommand = ReactiveCommand.CreateFromTask(
            SearchAsync,
            this.WhenAnyValue(
                pane => pane.IsReady,
                pane => pane.IsBusy,
                pane => pane.CurrentPath,
                (isReady, isBusy, path) => isReady && !isBusy && CanSearch(path)));
        // A search never changes CurrentPath, so this relists the folder the search started from.
        ExitSearchCommand = ReactiveCommand.CreateFromTask(() => NavigateAsync(CurrentPath), isIdle);
        ModifiedWithinCommand = ReactiveCommand.Create<string>(days =>
        {
            // "7" sets the start to seven days before today; any text that is not a whole number
            // clears the start instead.
            ModifiedFrom = int.TryParse(days, out var within)
                ? DateTime.Today.AddDays(-within)
                : null;
            // The end is cleared, so the range runs open up to now.
            ModifiedTo = null;
        });
    }

    /// <summary>Raised when the pane asks for its tab to be closed.</summary>
    public event Action<FilePaneViewModel>? CloseRequested;

    public abstract string Title { get; }

    /// <summary>The key of the icon shown on the tab.</summary>
    public abstract string TabIcon { get; }

    /// <summary>True for bucket panes, so the shell knows it can connect them on demand.</summary>
    public abstract bool IsRemote { get; }

    /// <summary>What uploading into this pane is called, and the icon it is drawn with.</summary>
    public abstract string TransferLabel { get; }

    public abstract string TransferIcon { get; }

    public SelectionModel<BrowserEntryViewModel> Selection { get; }

    public ReactiveCommand<RxVoid, RxVoid> RefreshCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> UpCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> OpenSelectedCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> PreviewCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> NewFolderCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> RenameCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> DeleteCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> CancelCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> CloseCommand { get; }

    public virtual ReactiveCommand<RxVoid, RxVoid>? PermissionsCommand => null;

    public virtual ReactiveCommand<RxVoid, RxVoid>? MetadataCommand => null;

    /// <summary>Copies the address of the selected remote object.</summary>
    public virtual ReactiveCommand<RxVoid, RxVoid>? CopyUriCommand => null;

    /// <summary>Names what the copy-address command copies.</summary>
    public virtual string CopyUriLabel => Strings.MenuCopyS3Uri;

    public virtual ReactiveCommand<RxVoid, RxVoid>? ReconnectCommand => null;

    /// <summary>Copies an address anyone can open to pick up the selected object, which expires.</summary>
    public virtual ReactiveCommand<RxVoid, RxVoid>? CopyShareLinkCommand => null;

    /// <summary>Shows the same link as text, to send by e-mail or paste into a ticket.</summary>
    public virtual ReactiveCommand<RxVoid, RxVoid>? ShareLinkCommand => null;

    public virtual ReactiveCommand<RxVoid, RxVoid>? UploadLinkCommand => null;

    /// <summary>The selected bucket objects' earlier versions, and whatever was deleted.</summary>
    public virtual ReactiveCommand<RxVoid, RxVoid>? VersionHistoryCommand => null;
    public virtual ReactiveCommand<RxVoid, RxVoid>? RestoreDeletedCommand => null;

    /// <summary>The bucket's settings, where the pane has them.</summary>
    public virtual ReactiveCommand<RxVoid, RxVoid>? BucketSettingsCommand => null;

    /// <summary>Browses the bucket as it was at a chosen moment in the past.</summary>
    public virtual ReactiveCommand<RxVoid, RxVoid>? PointInTimeCommand => null;

    /// <summary>Hands the pane's folder to the connection to keep in step with the server.</summary>
    public virtual ReactiveCommand<RxVoid, RxVoid>? SyncFolderCommand => null;

    /// <summary>True when this pane can keep a folder synchronized.</summary>
    public virtual bool SupportsSync => false;

    /// <summary>True when this pane has earlier versions of objects to show.</summary>
    public virtual bool SupportsVersions => false;

    /// <summary>True when the properties dialog has something to show; remote entries do, files on disk do not.</summary>
    public virtual bool SupportsObjectProperties => IsRemote;

    /// <summary>True when the properties dialog has something to show about the file itself; remote entries always do.</summary>
    public virtual bool SupportsMetadata => IsRemote;

    /// <summary>True for panes backed by a file server, whose delete prompts name the server.</summary>
    protected virtual bool IsFileServer => false;

    /// <summary>A message shown above the pane, or null for none.</summary>
    public virtual string? Banner => null;

    /// <summary>True when the tab shows a Write Pro badge.</summary>
    public virtual bool ShowWriteProBadge => false;

    public virtual string WriteProBadgeTooltip => "";

    public bool ShowDeleted
    {
        get => _showDeleted;
        set
        {
            // Returns early so an unchanged value does not trigger a reload.
            if (_showDeleted == value)
            {
                return;
            }

            this.RaiseAndSetIfChanged(ref _showDeleted, value);
            // Only panes with versions relist here, and only while idle; otherwise the new value
            // first shows at the next load. The relist lists the folder, so search results are
            // left behind.
            if (SupportsVersions && IsReady && !IsBusy)
            {
                // Not awaited; RunAsync reports failures as text.
                _ = NavigateAsync(CurrentPath);
            }
        }
    }
    private bool _showDeleted;

    /// <summary>Set when an operation found the signing credentials expired. The sidebar's connection carries the message the operator sees.</summary>
    public bool NeedsReconnect
    {
        get => _needsReconnect;
        protected set => this.RaiseAndSetIfChanged(ref _needsReconnect, value);
    }
    private bool _needsReconnect;

    /// <summary>Lists <paramref name="path"/> in this pane's own form.</summary>
    protected abstract Task<IReadOnlyList<BrowserEntryViewModel>> ListAsync(string path, CancellationToken cancellationToken);

    /// <summary>The crumbs from the root down to <paramref name="path"/>, each keeping the path it opens.</summary>
    protected abstract IReadOnlyList<(string Label, string Path)> BuildBreadcrumbs(string path);

    protected abstract string ParentOf(string path);

    protected abstract bool CanGoUp(string path);

    protected abstract bool PathsEqual(string left, string right);

    protected abstract bool IsBelow(string path, string root);

    /// <summary>Every file below <paramref name="root"/> whose relative path starts with <paramref name="prefix"/>.</summary>
    protected abstract Task<IReadOnlyList<BrowserEntryViewModel>> SearchFilesAsync(string root, string prefix, int limit, IProgress<int>? progress, CancellationToken cancellationToken);

    protected abstract Task CreateFolderAsync(string directory, string name, CancellationToken cancellationToken);

    protected abstract Task RenameAsync(BrowserEntryViewModel entry, string newName, CancellationToken cancellationToken);

    /// <summary>Hands a file to the operating system and whatever handles that kind of file.</summary>
    protected abstract Task OpenFileAsync(BrowserEntryViewModel entry);

    protected abstract IPreviewSource CreatePreviewSource(FileSystemEntry entry);

    protected abstract void EnqueueDelete(IReadOnlyList<BrowserEntryViewModel> entries);

    protected DialogService DialogService { get; }

    protected OperationsViewModel Operations { get; }

    public ObservableCollection<BreadcrumbViewModel> Breadcrumbs { get; } = [];

    public ObservableCollection<BrowserEntryViewModel> Entries { get; } = [];

    /// <summary>
    /// Asked to show the preview of a selected file. The view lays the page
    /// over the window and completes once it is closed.
    /// </summary>
    public Interaction<FilePreviewViewModel, RxVoid> ShowPreview { get; } = new();

    public IReadOnlyList<BrowserEntryViewModel> SelectedEntries { get; private set; } = [];

    /// <summary>Takes the dragged or pasted entries; null refuses the drop.</summary>
    public IPaneDropHandler? DropHandler { get; set; }

    /// <summary>What uploads into this pane: the local pane's usual upload, or a bucket's own changes, which connect on demand.</summary>
    public ReactiveCommand<RxVoid, RxVoid>? TransferCommand
    {
        get => _transferCommand;
        set => this.RaiseAndSetIfChanged(ref _transferCommand, value);
    }

    private ReactiveCommand<RxVoid, RxVoid>? _transferCommand;

    public BrowserEntryViewModel? SelectedEntry
    {
        get => _selectedEntry;
        private set => this.RaiseAndSetIfChanged(ref _selectedEntry, value);
    }

    private BrowserEntryViewModel? _selectedEntry;

    public string CurrentPath
    {
        get;
        protected set => this.RaiseAndSetIfChanged(ref field, value);
    } = "";

    public bool IsReady
    {
        get;
        protected set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public bool IsBusy
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public string? StatusText
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public string? ErrorText
    {
        get;
        protected set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public string? NoticeText
    {
        get;
        protected set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public string SummaryText
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    } = "";

    /// <summary>Every entry in the current listing, filtered or not.</summary>
    public IReadOnlyList<BrowserEntryViewModel> AllEntries => _allEntries;

    /// <summary>Name filter; text with <c>*</c> wildcards is a pattern, anything else is a substring.</summary>
    public string FilterText
    {
        get => _filter;
        set
        {
            // Null is kept as "" so the length and matching checks never see null.
            this.RaiseAndSetIfChanged(ref _filter, value ?? "");
            this.RaisePropertyChanged(nameof(IsFiltering));
            this.RaisePropertyChanged(nameof(ShowFilterBar));
            OnFilterChanged();
        }
    }

    /// <summary>Path prefix the search covers, relative to the folder being searched.</summary>
    public string PrefixText
    {
        get => _prefix;
        set
        {
            this.RaiseAndSetIfChanged(ref _prefix, value ?? "");
            OnFilterChanged();
        }
    }

    public string MinSizeText
    {
        get => _minSizeText;
        set
        {
            this.RaiseAndSetIfChanged(ref _minSizeText, value ?? "");
            OnFilterChanged();
        }
    }

    public string MaxSizeText
    {
        get => _maxSizeText;
        set
        {
            this.RaiseAndSetIfChanged(ref _maxSizeText, value ?? "");
            OnFilterChanged();
        }
    }

    public DateTime? ModifiedFrom
    {
        get => _modifiedFrom;
        set
        {
            // The time of day is dropped, so the dates filter by whole days.
            this.RaiseAndSetIfChanged(ref _modifiedFrom, value?.Date);
            OnFilterChanged();
        }
    }

    public DateTime? ModifiedTo
    {
        get => _modifiedTo;
        set
        {
            this.RaiseAndSetIfChanged(ref _modifiedTo, value?.Date);
            OnFilterChanged();
        }
    }

    public bool IsFilterPanelOpen
    {
        get => _isFilterPanelOpen;
        set
        {
            this.RaiseAndSetIfChanged(ref _isFilterPanelOpen, value);
            this.RaisePropertyChanged(nameof(ShowFilterBar));
        }
    }

    /// <summary>True while the listing is a search rather than a folder.</summary>
    public bool IsSearchResults
    {
        get => _isSearchResults;
        private set
        {
            this.RaiseAndSetIfChanged(ref _isSearchResults, value);
            this.RaisePropertyChanged(nameof(ShowFilterBar));
        }
    }

    public string? FilterError
    {
        get => _filterError;
        private set => this.RaiseAndSetIfChanged(ref _filterError, value);
    }

    /// <summary>Shown once the filter no longer matches what was searched.</summary>
    public string? SearchHint
    {
        get => _searchHint;
        private set => this.RaiseAndSetIfChanged(ref _searchHint, value);
    }

    public string SearchCaption
    {
        get => _searchCaption;
        private set => this.RaiseAndSetIfChanged(ref _searchCaption, value);
    }

    public EntryFilter CurrentFilter
    {
        get => _currentFilter;
        private set => this.RaiseAndSetIfChanged(ref _currentFilter, value);
    }

    public bool IsFiltering => FilterText.Length > 0;

    public bool HasActiveFilters => !CurrentFilter.IsEmpty;

    /// <summary>The filter bar stays up while results are showing, so searching again is always one click away.</summary>
    public bool ShowFilterBar => IsFiltering || IsFilterPanelOpen || IsSearchResults;

    /// <summary>
    /// The order of the cases matters: search results come first, and the named-text message
    /// applies only when the name filter is the only thing set.
    /// </summary>
    public string EmptyText => (IsSearchResults, CurrentFilter) switch
    {
        (true, { IsEmpty: true }) => Strings.EmptySearch,
        (true, _) => Strings.EmptySearchFiltered,
        (false, { HasFileCriteria: false, Prefix: "" }) when IsFiltering => string.Format(Strings.NothingMatchesText, FilterText),
        (false, { IsEmpty: false }) => Strings.NothingMatchesFilters,
        _ => Strings.FolderEmpty,
    };

    public ReactiveCommand<RxVoid, RxVoid> ClearFilterCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> ToggleFilterPanelCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> SearchCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> ExitSearchCommand { get; }
    public ReactiveCommand<string, RxVoid> ModifiedWithinCommand { get; }

    /// <summary>Cancels any work still running. The default has nothing to release.</summary>
    public virtual Task CloseAsync()
    {
        _operationCancellation?.Cancel();
        return Task.CompletedTask;
    }

    /// <summary>Reloads the view if it is showing <paramref name="directory"/>, where a copy or move just changed it.</summary>
    public Task ReloadIfShowingAsync(string directory)
    {
        // Skipped while busy, so a change made during another operation shows only after the next
        // refresh.
        if (!IsReady || IsBusy)
        {
            return Task.CompletedTask;
        }

        if (IsSearchResults)
        {
            // Keep the search in step if it was searching this folder or within it.
            return PathsEqual(CurrentPath, directory) || IsBelow(directory, CurrentPath)
                ? RunAsync(null, ReloadAsync)
                : Task.CompletedTask;
        }

        // A folder view reloads only for its own folder. Navigating to the same path keeps the
        // current filters.
        return PathsEqual(CurrentPath, directory) ? NavigateAsync(CurrentPath) : Task.CompletedTask;
    }

    public Task NavigateAsync(string path)
    {
        return RunAsync(null, token => LoadDirectoryAsync(path, token));
    }

    /// <summary>Whether entries may be written into <paramref name="directory"/>.</summary>
    public bool CanWriteTo(string directory) => CanModify(directory);

    /// <summary>True when <paramref name="path"/> may be changed; always true unless a pane narrows it.</summary>
    protected virtual bool CanModify(string path) => true;

    /// <summary>By default a search is allowed wherever changes are.</summary>
    protected virtual bool CanSearch(string path) => CanModify(path);

    /// <summary>How search prefixes are compared.</summary>
    protected virtual StringComparison PrefixComparison => StringComparison.Ordinal;

    /// <summary>The pane's name for <paramref name="path"/>, as shown where a search says what it looked under.</summary>
    protected virtual string DescribeFolder(string path) => path;

    /// <summary>Opens a soft-deleted version; the default does nothing.</summary>
    protected virtual Task OpenDeletedAsync(BrowserEntryViewModel entry) => Task.CompletedTask;

    /// <summary>Where this pane keeps an entry, named the way its own users say it.</summary>
    protected virtual string DescribeLocation(FileSystemEntry entry) => entry.Path;

    /// <summary>
    /// Loads <paramref name="path"/> into the view. Only the latest request
    /// wins, so fast repeated navigation never shows a folder the user has
    /// already left.
    /// </summary>
    protected async Task LoadDirectoryAsync(string path, CancellationToken cancellationToken)
    {
        // The counter is shared with RunSearchAsync, so a folder load and a search cancel each
        // other out: whichever started last is the one whose result is kept.
        var version = Interlocked.Increment(ref _loadVersion);
        var entries = await ListAsync(path, cancellationToken);

        // A newer load or search began while this one was listing, so its result is dropped and
        // nothing the view shows is touched.
        if (version != _loadVersion)
        {
            return;
        }

        // The name filter and prefix are cleared only when moving to a different folder, so a
        // refresh keeps them; size and date filters carry over either way.
        if (!PathsEqual(CurrentPath, path))
        {
            ClearFilterSilently();
        }

        CurrentPath = path;
        // Cleared before ApplyFilter so the summary and empty text take their folder form.
        IsSearchResults = false;
        // Folders sort before files because true orders above false, then names sort
        // case-insensitively.
        _allEntries = entries
            .OrderByDescending(child => child.IsDirectory)
            .ThenBy(child => child.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        ApplyFilter();

        Breadcrumbs.Clear();
        var crumbs = BuildBreadcrumbs(path);
        for (var index = 0; index < crumbs.Count; index++)
        {
            // Only the last crumb is marked as the current one.
            Breadcrumbs.Add(new BreadcrumbViewModel(crumbs[index].Label, crumbs[index].Path, index == crumbs.Count - 1, NavigateAsync));
        }

        // Title has no change notification of its own, so it is raised here for panes whose title
        // follows the path.
        this.RaisePropertyChanged(nameof(Title));
    }

    /// <summary>
    /// Runs an operation with the shared busy/error/status handling and
    /// cancellation. Returns whether it completed.
    /// </summary>
    protected async Task<bool> RunAsync(string? status, Func<CancellationToken, Task> work)
    {
        // Each run owns its token source; the field points at the newest run, and that run is the
        // one CancelCommand and CloseAsync cancel.
        using var cancellation = new CancellationTokenSource();
        _operationCancellation = cancellation;
        IsBusy = true;
        StatusText = status;
        ErrorText = null;
        NoticeText = null;
        try
        {
            await work(cancellation.Token);
            return true;
        }
        catch (OperationCanceledException)
        {
            ErrorText = Strings.Cancelled;
        }
        catch (Exception exception) when (exception is FileSystemException or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            ErrorText = exception.Message;
        }
        finally
        {
            // A run that started later has replaced the field, so only the run that still owns it
            // clears it.
            if (ReferenceEquals(_operationCancellation, cancellation))
            {
                _operationCancellation = null;
            }

            IsBusy = false;
            StatusText = null;
        }

        // Reached only after a cancellation or a reported failure.
        return false;
    }

    private int _loadVersion;

    /// <summary>Relists whatever the pane is showing: the folder, or its search.</summary>
    protected Task ReloadAsync(CancellationToken cancellationToken)
    {
        // The search is repeated with the prefix it actually ran with, not with whatever has been
        // typed since.
        return IsSearchResults
            ? RunSearchAsync(CurrentPath, _searchedPrefix, cancellationToken)
            : LoadDirectoryAsync(CurrentPath, cancellationToken);
    }

    /// <summary>Drops any filter before arriving somewhere new, without reapplying it to nothing.</summary>
    private void ClearFilterSilently()
    {
        if (IsFiltering)
        {
            FilterText = "";
        }

        if (PrefixText.Length > 0)
        {
            PrefixText = "";
        }
    }

    private async Task ClearFiltersAsync()
    {
        // Each setter refilters the listing, so the table is rebuilt once per cleared field.
        FilterText = "";
        PrefixText = "";
        MinSizeText = "";
        MaxSizeText = "";
        ModifiedFrom = null;
        ModifiedTo = null;
        IsFilterPanelOpen = false;

        // Running the unfiltered search again could mean thousands of remote
        // requests, so the folder returns instead.
        if (IsSearchResults && IsReady && !IsBusy)
        {
            await NavigateAsync(CurrentPath);
        }
    }

    private Task SearchAsync()
    {
        // Captured now, before the search replaces what the pane shows.
        var root = CurrentPath;
        // Normalized the same way BuildFilter does, so OnFilterChanged compares like with like
        // when it decides on SearchHint.
        var prefix = SearchPrefix.Normalize(PrefixText);
        return RunAsync(string.Format(Strings.Searching, DescribeFolder(root)), token => RunSearchAsync(root, prefix, token));
    }

    private async Task RunSearchAsync(string root, string prefix, CancellationToken cancellationToken)
    {
        var version = Interlocked.Increment(ref _loadVersion);
        // Progress posts its reports to the context it was created on. Reports from a superseded
        // search, or ones that arrive after the run ended, are ignored.
        var progress = new Progress<int>(found =>
        {
            if (IsBusy && version == _loadVersion)
            {
                StatusText = string.Format(Strings.SearchingFound, DescribeFolder(root), found);
            }
        });

        // One more result than the limit is asked for, so 10,001 results mean the search was cut
        // short, and only 10,000 are shown.
        var results = await SearchFilesAsync(root, prefix, MaxSearchResults + 1, progress, cancellationToken);

        if (version != _loadVersion)
        {
            return;
        }

        var truncated = results.Count > MaxSearchResults;
        // Set before OnFilterChanged so SearchHint is measured against this search.
        _searchedPrefix = prefix;
        IsSearchResults = true;
        SearchCaption = prefix.Length == 0
            ? string.Format(Strings.SearchCaptionAll, DescribeFolder(root))
            : string.Format(Strings.SearchCaptionPrefix, DescribeFolder(root), prefix);
        // The results are cut to the limit before sorting, so which ones are kept follows the
        // order SearchFilesAsync returned them in, not their names.
        _allEntries = results
            .Take(MaxSearchResults)
            .OrderBy(entry => entry.RelativePath, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // OnFilterChanged rather than ApplyFilter, so the filter and hint are rebuilt for the new
        // search as well.
        OnFilterChanged();

        if (truncated)
        {
            // Set after the work, since RunAsync cleared the notice when it started.
            NoticeText = string.Format(Strings.SearchTruncated, MaxSearchResults);
        }
    }

    private void OnFilterChanged()
    {
        CurrentFilter = BuildFilter(out var error);
        FilterError = error;
        // The listing holds only paths under the searched prefix. A typed prefix that extends it
        // can still be filtered here: "logs/" searched and "logs/a" typed gives no hint. One that
        // leaves it, such as "data/", asks for a new search.
        SearchHint = IsSearchResults && !CurrentFilter.Prefix.StartsWith(_searchedPrefix, PrefixComparison)
            ? string.Format(Strings.SearchPrefixChanged, _searchedPrefix)
            : null;
        this.RaisePropertyChanged(nameof(HasActiveFilters));
        ApplyFilter();
    }

    /// <summary>
    /// The filter as typed. An unreadable size is left out, an inverted range
    /// is dropped, and both are reported in <paramref name="error"/>.
    /// </summary>
    private EntryFilter BuildFilter(out string? error)
    {
        var errors = new List<string>();
        if (!EntryFilter.TryParseSize(MinSizeText, out var minSize))
        {
            errors.Add(string.Format(Strings.NotASize, MinSizeText.Trim()));
        }

        if (!EntryFilter.TryParseSize(MaxSizeText, out var maxSize))
        {
            errors.Add(string.Format(Strings.NotASize, MaxSizeText.Trim()));
        }

        // An inverted size range drops both bounds, not just one.
        if (minSize is { } low && maxSize is { } high && low > high)
        {
            errors.Add(Strings.MinLargerThanMax);
            minSize = maxSize = null;
        }

        var modifiedFrom = ModifiedFrom is { } start ? DateOnly.FromDateTime(start) : (DateOnly?)null;
        var modifiedTo = ModifiedTo is { } end ? DateOnly.FromDateTime(end) : (DateOnly?)null;
        // Dates compare by day and the test is strict, so a start and end on the same day is a
        // valid one-day range.
        if (modifiedFrom is { } first && modifiedTo is { } last && first > last)
        {
            errors.Add(Strings.StartAfterEnd);
            modifiedFrom = modifiedTo = null;
        }

        var message = string.Join("; ", errors);
        // Errors "x" and "y" join to "x; y" and come out as "X; y.".
        error = message.Length == 0 ? null : char.ToUpperInvariant(message[0]) + message[1..] + ".";

        // The filter is built even when there are errors; the parts that failed simply do not
        // narrow it.
        return new EntryFilter(FilterText, SearchPrefix.Normalize(PrefixText), minSize, maxSize, modifiedFrom, modifiedTo);
    }

    /// <summary>Repopulates the table from what was listed and what the filter allows through.</summary>
    private void ApplyFilter()
    {
        // Rebuilding the list drops the selection, which would silently make
        // Delete and Rename act on nothing.
        var selected = Selection.SelectedItems.OfType<BrowserEntryViewModel>().ToHashSet();

        var filter = CurrentFilter;
        var comparison = PrefixComparison;
        var matches = filter.CreatePredicate(comparison);
        var nameMatcher = EntryFilter.CreateNameMatcher(filter.Name);
        // Clearing resets the selection's source, which runs UpdateSelection and empties
        // SelectedEntries until the rows are selected again below.
        Entries.Clear();
        foreach (var entry in _allEntries)
        {
            var facts = new EntryFacts(entry.Name, entry.RelativePath, entry.IsDirectory, entry.Entry.Size, entry.Entry.LastModified);
            // A folder on the way to a later match stays, so the results show where they come from.
            var leadsToMatch = entry.IsDirectory && !filter.HasFileCriteria && filter.Prefix.Length > 0
                && SearchPrefix.MayContainMatches(entry.RelativePath, filter.Prefix, comparison) && nameMatcher(entry.Name);
            if (matches(facts) || leadsToMatch)
            {
                Entries.Add(entry);
            }
        }

        // The rebuild emptied the selection; select the same rows again.
        for (var index = 0; index < Entries.Count; index++)
        {
            if (selected.Contains(Entries[index]))
            {
                Selection.Select(index);
            }
        }

        // Soft-deleted entries are counted apart from the rest.
        var live = _allEntries.Where(entry => !entry.IsDeleted).ToList();
        var folders = live.Count(entry => entry.IsDirectory);
        var files = live.Count - folders;
        // The listing's byte total counts every live file in it, shown or not; the shown total
        // counts only visible live files. Folder sizes add nothing to either.
        var fileBytes = live.Where(entry => !entry.IsDirectory).Sum(entry => entry.Entry.Size);
        var shownBytes = Entries.Where(entry => !entry.IsDirectory && !entry.IsDeleted).Sum(entry => entry.Entry.Size);
        if (IsSearchResults)
        {
            var found = string.Format(Strings.FoundSummary, Plural.Format(files, Strings.FilesFound_One, Strings.FilesFound_Few, Strings.FilesFound_Many), BrowserEntryViewModel.FormatSize(fileBytes));
            SummaryText = filter.IsEmpty ? found : string.Format(Strings.ShownFound, Entries.Count, BrowserEntryViewModel.FormatSize(shownBytes), found);
        }
        else
        {
            var folderText = string.Format(Strings.FolderSummary, Plural.Format(files, Strings.Files_One, Strings.Files_Few, Strings.Files_Many), Plural.Format(folders, Strings.Folders_One, Strings.Folders_Few, Strings.Folders_Many), BrowserEntryViewModel.FormatSize(fileBytes));
            SummaryText = filter.IsEmpty
                ? folderText
                : string.Format(Strings.ShownOf, Entries.Count, _allEntries.Count, BrowserEntryViewModel.FormatSize(shownBytes), folderText);
            // Deleted entries are reported only for a folder, never for search results.
            var deleted = _allEntries.Count - live.Count;
            if (deleted > 0)
            {
                SummaryText += string.Format(Strings.DeletedSummary, Plural.Format(deleted, Strings.DeletedItems_One, Strings.DeletedItems_Few, Strings.DeletedItems_Many));
            }
        }

        // EmptyText depends on the search state, the filter and the name text, all of which may
        // have changed by now.
        this.RaisePropertyChanged(nameof(EmptyText));
    }

    /// <summary>
    /// How the name part of a filter is matched: a pattern with <c>*</c>
    /// wildcards anchors at the start and the end, anything else is a plain
    /// case-insensitive substring.
    /// </summary>
    internal static Func<string, bool> CreateMatcher(string filter) => EntryFilter.CreateNameMatcher(filter);

    private void UpdateSelection()
    {
        SelectedEntries = Selection.SelectedItems.OfType<BrowserEntryViewModel>().ToList();
        this.RaisePropertyChanged(nameof(SelectedEntries));
        SelectedEntry = Selection.SelectedItem;
    }

    private async Task OpenSelectedAsync()
    {
        if (SelectedEntry is not { } entry)
        {
            return;
        }

        // Deleted entries are checked first, so a deleted folder goes to OpenDeletedAsync, not
        // NavigateAsync.
        if (entry.IsDeleted)
        {
            await OpenDeletedAsync(entry);
        }
        else if (entry.IsDirectory)
        {
            await NavigateAsync(entry.Entry.Path);
        }
        else
        {
            await OpenFileAsync(entry);
        }
    }

    /// <summary>
    /// Previews the selected file, and opens it once the preview is closed if
    /// the preview asked for that.
    /// </summary>
    private async Task PreviewSelectedAsync()
    {
        if (SelectedEntry is not { } selected || selected.IsDirectory)
        {
            return;
        }

        ErrorText = null;
        IPreviewSource source;
        try
        {
            // Only InvalidOperationException is shown as text; any other exception reaches the
            // caller.
            source = CreatePreviewSource(selected.Entry);
        }
        catch (InvalidOperationException exception)
        {
            ErrorText = exception.Message;
            return;
        }

        bool openRequested;
        using (var preview = new FilePreviewViewModel(source, DescribeLocation(selected.Entry), true))
        {
            await ShowPreview.Handle(preview).ToTask();
            // Read before the preview is disposed. The file is opened only after the preview has
            // closed.
            openRequested = preview.OpenRequested;
        }

        if (openRequested)
        {
            await OpenFileAsync(selected);
        }
    }

    private async Task CreateFolderAsync()
    {
        var name = await DialogService.Prompt.Handle(new PromptRequest(Strings.NewFolderTitle, Strings.NewFolderPrompt, false)).ToTask();
        // An empty or blank answer cancels. Otherwise the name is trimmed before use.
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        await RunAsync(string.Format(Strings.Creating, name), async token =>
        {
            // The reload runs inside the same operation, so the pane stays busy until the new
            // listing shows.
            await CreateFolderAsync(CurrentPath, name.Trim(), token);
            await ReloadAsync(token);
        });
    }

    private async Task RenameSelectedAsync()
    {
        if (SelectedEntry is not { } selected)
        {
            return;
        }

        var newName = await DialogService.Prompt.Handle(new PromptRequest(Strings.RenameTitle, string.Format(Strings.RenamePrompt, selected.Name), false)).ToTask();
        // The comparison is exact, so a rename that changes only letter case still goes ahead.
        if (string.IsNullOrWhiteSpace(newName) || newName.Trim() == selected.Name)
        {
            return;
        }

        await RunAsync(string.Format(Strings.Renaming, selected.Name), async token =>
        {
            await RenameAsync(selected, newName.Trim(), token);
            await ReloadAsync(token);
        });
    }

    private async Task DeleteSelectedAsync()
    {
        // Entries already deleted are left out; if only those are selected, nothing is asked.
        var selected = SelectedEntries.Where(entry => !entry.IsDeleted).ToList();
        if (selected.Count == 0)
        {
            return;
        }

        // A file server wins over remote, and remote over disk, when choosing the wording.
        var message = selected.Count == 1
            ? string.Format(
                selected[0].IsDirectory
                    ? IsFileServer ? Strings.DeleteFolderFromServer : IsRemote ? Strings.DeleteFolderFromBucket : Strings.DeleteFolderFromDisk
                    : IsFileServer ? Strings.DeleteFileFromServer : IsRemote ? Strings.DeleteFileFromBucket : Strings.DeleteFileFromDisk,
                selected[0].Name)
            : IsFileServer ? Plural.Format(selected.Count, Strings.DeleteManyFromServer_One, Strings.DeleteManyFromServer_Few, Strings.DeleteManyFromServer_Many) : IsRemote ? Plural.Format(selected.Count, Strings.DeleteManyFromBucket_One, Strings.DeleteManyFromBucket_Few, Strings.DeleteManyFromBucket_Many) : Plural.Format(selected.Count, Strings.DeleteManyFromDisk_One, Strings.DeleteManyFromDisk_Few, Strings.DeleteManyFromDisk_Many);

        // Deleting cannot be undone, so the user confirms first.
        var confirmed = await DialogService.Confirm.Handle(new ConfirmationRequest(Strings.DeleteTitle, message, true)).ToTask();

        if (confirmed)
        {
            // Queued rather than run through RunAsync, so the delete does not make this pane busy
            // and cannot be stopped with CancelCommand.
            EnqueueDelete(selected);
        }
    }

    /// <summary>Every entry in the current listing, filtered or not.</summary>
    private List<BrowserEntryViewModel> _allEntries = [];

    /// <summary>The prefix the current search covered; the listing is only valid under it.</summary>
    private string _searchedPrefix = "";

    /// <summary>The most entries a search shows.</summary>
    public const int MaxSearchResults = 10_000;

    private string _filter = "";
    private string _prefix = "";
    private string _minSizeText = "";
    private string _maxSizeText = "";
    private DateTime? _modifiedFrom;
    private DateTime? _modifiedTo;
    private bool _isFilterPanelOpen;
    private bool _isSearchResults;
    private string? _filterError;
    private string? _searchHint;
    private string _searchCaption = "";
    private EntryFilter _currentFilter = EntryFilter.None;

    private CancellationTokenSource? _operationCancellation;
}
