using System.Collections.ObjectModel;
using System.Reactive.Subjects;
using ReactiveUI;
using ReactiveUI.Binding;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.Licensing.Contracts;
using S3BucketClient.Shared.Modularity;
using S3BucketClient.Shared.UI;
using S3BucketClient.Shared.UI.Dialogs;

namespace S3BucketClient.Modules.Browser.UI.ViewModels;

using Resources = global::S3BucketClient.Modules.Browser.Resources.Strings;

/// <summary>
/// Page state for browsing an object's saved versions: a newest-first list (continuation tokens
/// are loaded a page at a time), an open / download / restore / delete choice for the selected
/// entry (managing it needs an active licence), and buses for the shell's picker, opener
/// and confirm prompt. Close reports whether a restore or delete changed the visible listing.
/// </summary>
public sealed class VersionHistoryViewModel : ViewModelBase
{
    private readonly IBucketFileSystem _fileSystem;
    private readonly DialogService _dialogService;
    private readonly Subject<bool> _closeRequested = new();
    private VersionPageToken? _nextToken;
    private bool _hasChanges;

    public VersionHistoryViewModel(
        IBucketFileSystem fileSystem,
        FileSystemEntry file,
        string location,
        bool canManage,
        DialogService dialogService)
    {
        _fileSystem = fileSystem;
        _dialogService = dialogService;
        FilePath = file.Path;
        FileName = file.Name;
        Location = location;
        // The licence hint below depends only on the licence flag, so a read-only source disables
        // managing without showing any note.
        CanManage = canManage && !fileSystem.IsReadOnly;
        Title = string.Format(Resources.VersionHistoryTitle, file.Name);
        LicenseHint = canManage
            ? null
            : string.Format(Resources.VersionsLicense, LicenseFeatures.ActivationHint);

        // Open and download need content, so delete markers are excluded.
        var selectionValid = this.WhenAnyValue(
            history => history.IsBusy, history => history.SelectedVersion,
            (isBusy, selected) => !isBusy && selected is { IsDeleteMarker: false });
        // Restore excludes delete markers and the current version; delete (below) accepts both.
        var canManageSelection = this.WhenAnyValue(
            history => history.IsBusy, history => history.SelectedVersion,
            (isBusy, selected) => !isBusy && CanManage && selected is { IsDeleteMarker: false, IsCurrent: false });
        var hasSelection = this.WhenAnyValue(
            history => history.IsBusy, history => history.SelectedVersion,
            (isBusy, selected) => !isBusy && CanManage && selected is not null);

        LoadCommand = ReactiveCommand.CreateFromTask(LoadAsync);
        LoadMoreCommand = ReactiveCommand.CreateFromTask(
            LoadMoreAsync, this.WhenAnyValue(history => history.IsBusy, history => history.HasMore,
                static (isBusy, hasMore) => !isBusy && hasMore));
        OpenCommand = ReactiveCommand.CreateFromTask(OpenAsync, selectionValid);
        DownloadCommand = ReactiveCommand.CreateFromTask(DownloadAsync, selectionValid);
        RestoreCommand = ReactiveCommand.CreateFromTask(RestoreAsync, canManageSelection);
        DeleteCommand = ReactiveCommand.CreateFromTask(DeleteAsync, hasSelection);
        // Reports whether a restore or delete succeeded during this page's lifetime.
        CloseCommand = ReactiveCommand.Create(() => _closeRequested.OnNext(_hasChanges));
    }

    /// <summary>Fires with whether a restore or delete changed the visible listing.</summary>
    public IObservable<bool> CloseRequested => _closeRequested;

    /// <summary>Interaction to choose where to save a downloaded version; the result is a path.</summary>
    public Interaction<string, string> PickDownloadPath { get; } = new();

    public ObservableCollection<ObjectVersionViewModel> Versions { get; } = [];

    public string Title { get; }

    public string FilePath { get; }

    public string FileName { get; }

    public string Location { get; }

    /// <summary>Whether this install may restore or delete: the licence holds and the source is writable.</summary>
    public bool CanManage { get; }

    /// <summary>Whether a restore or delete ran since the page opened — a close should refresh.</summary>
    public bool HasChanges => _hasChanges;

    /// <summary>The inactive-licence note, or null when the licence allows managing versions.</summary>
    public string? LicenseHint { get; }

    public ReactiveCommand<RxVoid, RxVoid> LoadCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> LoadMoreCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> OpenCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> DownloadCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> RestoreCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> DeleteCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> CloseCommand { get; }

    public ObjectVersionViewModel? SelectedVersion { get => field; set => this.RaiseAndSetIfChanged(ref field, value); }

    public bool IsBusy { get => field; private set => this.RaiseAndSetIfChanged(ref field, value); }

    public bool HasMore
    {
        get => field;
        private set
        {
            this.RaiseAndSetIfChanged(ref field, value);
            this.RaisePropertyChanged(nameof(SummaryText));
        }
    }

    /// <summary>Latched once the first page returns, whatever it held.</summary>
    public bool IsLoaded
    {
        get => field;
        private set
        {
            this.RaiseAndSetIfChanged(ref field, value);
            this.RaisePropertyChanged(nameof(ShowEmptyHint));
        }
    }

    /// <summary>
    /// Drives the "no previous versions" notice: the first page is in and the listing holds no versions.
    /// </summary>
    public bool ShowEmptyHint => IsLoaded && Versions.Count == 0;

    public string? ErrorText { get => field; private set => this.RaiseAndSetIfChanged(ref field, value); }

    /// <summary>A non-error note (versioning state, a finished download or restore), or null when there is none to show.</summary>
    public string? NoticeText { get => field; private set => this.RaiseAndSetIfChanged(ref field, value); }

    /// <summary>One-line total under the title — the count reads "at least" while more pages remain.</summary>
    public string SummaryText => string.Format(
        HasMore ? Resources.VersionSummaryMore : Resources.VersionSummary,
        FilePath,
        Plural.Format(Versions.Count, Resources.Versions_One, Resources.Versions_Few, Resources.Versions_Many));

    /// <summary>
    /// <c>report (2026-06-19 143005).docx</c> — the file's own name with the version's
    /// local creation stamp before the extension, so repeated downloads of the same
    /// version keep their timestamp and don't collapse into <c>report (2).docx</c>.
    /// </summary>
    internal static string VersionFileName(string fileName, DateTimeOffset modified)
    {
        var extension = Path.GetExtension(fileName);
        var baseName = Path.GetFileNameWithoutExtension(fileName);
        // Invariant culture keeps the digits fixed, and the time has no colons, which Windows file
        // names reject. Only the last extension is kept apart: "archive.tar.gz" becomes
        // "archive.tar (…).gz".
        return $"{baseName} ({modified.LocalDateTime.ToString("yyyy-MM-dd HHmmss",
            System.Globalization.CultureInfo.InvariantCulture)}){extension}";
    }

    public override void Dispose()
    {
        // Completes nothing; it releases the subject, so no close signal can follow disposal.
        _closeRequested.Dispose();
        base.Dispose();
    }

    private async Task LoadAsync() => await RunAsync(async () =>
    {
        // The page is fetched before the list is cleared, so a failed fetch leaves the previous
        // listing in place.
        var page = await _fileSystem.ListVersionsAsync(FilePath, null, CancellationToken.None);
        Versions.Clear();
        AddPage(page);
        IsLoaded = true;
        SelectedVersion = Versions.FirstOrDefault(version => version.IsCurrent) ?? Versions.FirstOrDefault();
        // Set inside the work because RunAsync clears NoticeText before the work runs.
        NoticeText = await DescribeVersioningAsync();
    });

    private Task LoadMoreAsync() => RunAsync(async () =>
    {
        // A null token means the last page is in. RunAsync still toggles IsBusy and clears the
        // notes.
        var token = _nextToken;
        if (token is null)
        {
            return;
        }

        var page = await _fileSystem.ListVersionsAsync(FilePath, token, CancellationToken.None);
        AddPage(page);
    });

    private async Task OpenAsync()
    {
        // The selection is captured once, so the later awaits use the same version even if the
        // user selects another meanwhile.
        if (SelectedVersion is not { IsDeleteMarker: false } selected)
        {
            return;
        }

        // The preview is written to a fresh standalone temporary file named after the version.
        var localPath = RemotePaneViewModel.CreateTemporaryPath(
            VersionFileName(FileName, selected.Version.LastModified));
        // The file is opened only when RunAsync reports success. Handled failures return false and
        // leave ErrorText set.
        if (await RunAsync(() =>
            _fileSystem.DownloadVersionAsync(FilePath, selected.Version.VersionId, localPath, CancellationToken.None)))
        {
            await _dialogService.OpenUrl.Handle(new Uri(localPath)).ToTask();
        }
    }

    private async Task DownloadAsync()
    {
        if (SelectedVersion is not { IsDeleteMarker: false } selected)
        {
            return;
        }

        // The picker is asked outside RunAsync, so the page is not busy and the notes are not
        // cleared while the dialog is open.
        var target = await PickDownloadPath.Handle(
            VersionFileName(FileName, selected.Version.LastModified)).ToTask();
        // A null or blank result means the user cancelled.
        if (string.IsNullOrWhiteSpace(target))
        {
            return;
        }

        if (await RunAsync(() =>
            _fileSystem.DownloadVersionAsync(FilePath, selected.Version.VersionId, target, CancellationToken.None)))
        {
            // Set after RunAsync returns, because RunAsync clears NoticeText when it starts.
            NoticeText = string.Format(Resources.VersionDownloaded, target);
        }
    }

    private async Task RestoreAsync()
    {
        if (!CanManage || SelectedVersion is not { IsDeleteMarker: false, IsCurrent: false } selected)
        {
            return;
        }

        // Restore promotes the version by copying it over the working name — the current version
        // is not deleted, so no confirmation is asked.
        if (await RunAsync(async () =>
        {
            await _fileSystem.RestoreVersionAsync(FilePath, selected.Version.VersionId, CancellationToken.None);
            // Latched before the reload, so a failed reload still makes Close report the change.
            _hasChanges = true;
            // Reloading restarts at the first page and re-selects, replacing the earlier page
            // tokens.
            await ReloadAsync();
        }))
        {
            // Uses the captured entry, because the reload replaced every row view model.
            NoticeText = string.Format(Resources.VersionRestored, selected.ModifiedDisplay);
        }
    }

    private async Task DeleteAsync()
    {
        if (!CanManage || SelectedVersion is not { } selected)
        {
            return;
        }

        // Delete markers get a fixed message, without date or size.
        var message = selected.IsDeleteMarker
            ? Resources.DeleteMarkerMessage
            : string.Format(Resources.DeleteVersionMessage, selected.ModifiedDisplay, selected.SizeDisplay);
        // Confirmation comes before RunAsync, so cancelling leaves the current error and notice
        // untouched.
        if (!await _dialogService.Confirm.Handle(new ConfirmationRequest(
                Resources.DeleteVersionTitle, message, IsDestructive: true)).ToTask())
        {
            return;
        }

        await RunAsync(async () =>
        {
            await _fileSystem.DeleteVersionAsync(FilePath, selected.Version.VersionId, CancellationToken.None);
            _hasChanges = true;
            await ReloadAsync();
        });
    }

    /// <summary>
    /// Runs inside the caller's RunAsync. It does not touch IsLoaded or NoticeText.
    /// </summary>
    private async Task ReloadAsync()
    {
        var page = await _fileSystem.ListVersionsAsync(FilePath, null, CancellationToken.None);
        Versions.Clear();
        AddPage(page);
        SelectedVersion = Versions.FirstOrDefault(version => version.IsCurrent) ?? Versions.FirstOrDefault();
    }

    private void AddPage(ObjectVersionPage page)
    {
        foreach (var version in page.Versions)
        {
            Versions.Add(new ObjectVersionViewModel(version));
        }

        // Each page replaces the token, so after a Clear the paging follows the first page's
        // token.
        _nextToken = page.NextToken;
        HasMore = page.NextToken is not null;
        // Adding to Versions raises no property change here, so the count-based properties are
        // refreshed by hand.
        this.RaisePropertyChanged(nameof(SummaryText));
        this.RaisePropertyChanged(nameof(ShowEmptyHint));
    }

    /// <summary>Notes when the bucket's versioning is off or suspended; null otherwise or when the lookup fails.</summary>
    private async Task<string?> DescribeVersioningAsync()
    {
        // A failed lookup only drops the note. Other exception types reach RunAsync.
        try
        {
            return (await _fileSystem.GetVersioningAsync(FilePath, CancellationToken.None)).Status switch
            {
                BucketVersioningStatus.Unversioned => Resources.VersioningOffHint,
                BucketVersioningStatus.Suspended => Resources.VersioningSuspendedHint,
                _ => null,
            };
        }
        catch (FileSystemException)
        {
            return null;
        }
    }

    private async Task<bool> RunAsync(Func<Task> work)
    {
        // Every operation starts by clearing the previous error and notice.
        IsBusy = true;
        ErrorText = null;
        NoticeText = null;
        try
        {
            await work();
            return true;
        }
        catch (Exception ex) when (ex is FileSystemException or IOException or UnauthorizedAccessException or
                                       InvalidOperationException)
        {
            ErrorText = ex.Message;
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
