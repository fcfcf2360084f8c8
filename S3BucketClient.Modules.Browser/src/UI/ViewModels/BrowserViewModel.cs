/*
 * Runs a two-sided file browser, with local folder tabs on one side and remote bucket tabs on the
 * other. Uploads, downloads and local copies all go through one shared OperationsViewModel. When
 * the view activates it loads connection summaries, and only on the first load it opens a local
 * tab plus a remote tab for the first connection. Toolbar commands, drags between panes and drags
 * out of the window all end in UploadAsync, DownloadAsync or CopyLocalAsync. Each of these drops
 * missing items, asks once before replacing existing names, then enqueues one operation per item
 * whose completion reloads the tabs showing the target directory.
 */
using System.Collections.ObjectModel;
using ReactiveUI;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.Browser.Application.Interactors;
using S3BucketClient.Modules.Browser.Application.Services;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.Licensing.Contracts;
using S3BucketClient.Modules.Sync.Contracts;
using S3BucketClient.Shared.Modularity;
using S3BucketClient.Shared.UI;
using S3BucketClient.Shared.UI.Dialogs;
using Evnolix.Licensing;

namespace S3BucketClient.Modules.Browser.UI.ViewModels;

public sealed class BrowserViewModel : ViewModelBase, IRoutableViewModel, IActivatableViewModel,
    IShutdownParticipant, IPaneDropHandler
{
    private readonly IBucketConnectionCatalog _connectionCatalog;
    private readonly RemoteFileSystemPool _pool;
    private readonly IBucketFileSystemFactory _fileSystemFactory;
    private readonly FileTransferInteractor _transfers;
    private readonly DialogService _dialogService;
    private readonly ILicenseEntitlements<LicenseFeatures> _licenseEntitlements;
    private readonly ShareLinkHistory _shareLinkHistory;
    private readonly ISyncJobLauncher? _syncLauncher;
    /// <summary>
    /// Set on the first LoadConnectionsAsync, so later activations refresh the connection list
    /// without opening the default tabs again.
    /// </summary>
    private bool _tabsCreated;

    public BrowserViewModel(
        IScreen hostScreen,
        IBucketConnectionCatalog connectionCatalog,
        RemoteFileSystemPool pool,
        IBucketFileSystemFactory fileSystemFactory,
        FileTransferInteractor transfers,
        DialogService dialogService,
        ILicenseEntitlements<LicenseFeatures> licenseEntitlements,
        ShareLinkHistory shareLinkHistory,
        ISyncJobLauncher? syncLauncher = null,
        ISyncRunMonitor? syncMonitor = null)
    {
        // Runs at construction, before any pane of this instance can create temporary open files;
        // ShutdownAsync removes the rest with DeleteAll.
        TemporaryOpenFiles.DeleteLeftovers();
        _fileSystemFactory = fileSystemFactory;
        HostScreen = hostScreen;
        _shareLinkHistory = shareLinkHistory;
        _connectionCatalog = connectionCatalog;
        _pool = pool;
        _transfers = transfers;
        _dialogService = dialogService;
        _licenseEntitlements = licenseEntitlements;
        _syncLauncher = syncLauncher;

        // The sync monitor is optional; sync runs appear in the operations list only when one is
        // supplied.
        if (syncMonitor is not null)
        {
            Operations.ObserveSyncRuns(syncMonitor);
        }

        // Upload is enabled only when the local tab has a selected entry and a non-empty path, and
        // the remote tab is ready and writable at its current path. UploadSelectedAsync checks
        // these conditions again when it runs, because they can change between enabling and
        // executing.
        var canUpload = this.WhenAnyValue(
            browser => browser.SelectedLocalTab,
            browser => browser.SelectedLocalTab!.SelectedEntry,
            browser => browser.SelectedRemoteTab,
            browser => browser.SelectedRemoteTab!.IsReady,
            browser => browser.SelectedRemoteTab!.CurrentPath,
            (local, selected, remote, isReady, remotePath) =>
                local is not null && selected is not null && remote is not null &&
                isReady && local.CurrentPath != "" && remote.CanWriteTo(remotePath));

        // Download is enabled only when the remote tab is ready and its selected entry is not
        // marked deleted, and the local tab has a non-empty path.
        var canDownload = this.WhenAnyValue(
            browser => browser.SelectedRemoteTab,
            browser => browser.SelectedRemoteTab!.SelectedEntry,
            browser => browser.SelectedLocalTab,
            browser => browser.SelectedLocalTab!.CurrentPath,
            (remote, selected, local, localPath) =>
                remote is not null && remote.IsReady && selected is not null &&
                !selected.IsDeleted && local is not null && localPath != "");

        UploadCommand = ReactiveCommand.CreateFromTask(UploadSelectedAsync, canUpload);
        DownloadCommand = ReactiveCommand.CreateFromTask(DownloadSelectedAsync, canDownload);

        // A new local tab opens at the selected local tab's current path, or at the default path
        // when no local tab is selected.
        AddLocalTabCommand = ReactiveCommand.Create(() =>
            AddLocalTab(SelectedLocalTab?.CurrentPath ?? LocalPaneViewModel.DefaultPath));
        AddRemoteTabCommand = ReactiveCommand.Create<BucketConnectionSummary>(AddRemoteTab);
        LoadConnectionsCommand = ReactiveCommand.CreateFromTask(LoadConnectionsAsync);

        // Each activation reloads the connections, and the subscription is disposed on
        // deactivation.
        this.WhenActivated(disposables =>
            LoadConnectionsCommand.Execute().Subscribe().DisposeWith(disposables));
    }

    public string UrlPathSegment => "browser";
    public IScreen HostScreen { get; }
    public ViewModelActivator Activator { get; } = new();

    public ObservableCollection<BucketConnectionSummary> Connections { get; } = [];

    public ObservableCollection<LocalPaneViewModel> LocalTabs { get; } = [];
    public ObservableCollection<RemotePaneViewModel> RemoteTabs { get; } = [];

    public ReactiveCommand<RxVoid, RxVoid> UploadCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> DownloadCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> AddLocalTabCommand { get; }
    public ReactiveCommand<BucketConnectionSummary, RxVoid> AddRemoteTabCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> LoadConnectionsCommand { get; }

    public OperationsViewModel Operations { get; } = new();

    private LocalPaneViewModel? selectedLocalTab;
    private RemotePaneViewModel? selectedRemoteTab;

    public LocalPaneViewModel? SelectedLocalTab
    {
        get => selectedLocalTab;
        set => this.RaiseAndSetIfChanged(ref selectedLocalTab, value);
    }

    public RemotePaneViewModel? SelectedRemoteTab
    {
        get => selectedRemoteTab;
        set => this.RaiseAndSetIfChanged(ref selectedRemoteTab, value);
    }

    /// <summary>
    /// Returns warning text only while operations are running; null means the app can exit without
    /// a prompt.
    /// </summary>
    public string? GetExitWarning()
    {
        return Operations.HasRunning ? Resources.Strings.TransfersRunningWarning : null;
    }

    /// <summary>
    /// Running operations are cancelled first and given up to ten seconds to finish, so no transfer
    /// is still using a pane when the panes are closed. Temporary files are deleted last. The panes
    /// are copied into a list before the awaited loop, so the loop does not walk the live tab
    /// collections.
    /// </summary>
    public async Task ShutdownAsync()
    {
        Operations.CancelAll();
        await Operations.WaitForAllAsync(TimeSpan.FromSeconds(10));
        foreach (var pane in LocalTabs.Cast<FilePaneViewModel>().Concat(RemoteTabs).ToList())
        {
            await pane.CloseAsync();
        }
        TemporaryOpenFiles.DeleteAll();
    }

    /// <summary>
    /// The connection list is replaced on every call. The default tabs are opened only once; with
    /// no connections, only the local tab opens.
    /// </summary>
    private async Task LoadConnectionsAsync()
    {
        var summaries = await _connectionCatalog.GetSummariesAsync(CancellationToken.None);
        Connections.Clear();
        foreach (var summary in summaries)
        {
            Connections.Add(summary);
        }

        if (_tabsCreated)
        {
            return;
        }

        _tabsCreated = true;
        AddLocalTab(LocalPaneViewModel.DefaultPath);
        var first = Connections.FirstOrDefault();
        if (first is not null)
        {
            AddRemoteTab(first);
        }
    }

    /// <summary>
    /// A local pane's transfer action is the upload command, and its drops come back to this view
    /// model through DropHandler. A close request starts CloseTabAsync and discards the task, so
    /// the event handler stays synchronous.
    /// </summary>
    private void AddLocalTab(string path)
    {
        var pane = new LocalPaneViewModel(_dialogService, Operations, path)
        {
            TransferCommand = UploadCommand,
            DropHandler = this
        };
        pane.CloseRequested += candidate => _ = CloseTabAsync(candidate);
        LocalTabs.Add(pane);
        SelectedLocalTab = pane;
    }

    /// <summary>
    /// A live remote pane uses the shared pool and the download command. Its point-in-time request
    /// opens an extra snapshot tab for the same connection.
    /// </summary>
    private void AddRemoteTab(BucketConnectionSummary connection)
    {
        var pane = new RemotePaneViewModel(connection, _pool, _transfers, _dialogService, Operations,
            _licenseEntitlements, _shareLinkHistory, syncLauncher: _syncLauncher)
        {
            TransferCommand = DownloadCommand,
            DropHandler = this
        };
        pane.PointInTimeRequested += (candidate, pointInTime) =>
            AddSnapshotTab(candidate.Connection, pointInTime);
        pane.CloseRequested += candidate => _ = CloseTabAsync(candidate);
        RemoteTabs.Add(pane);
        SelectedRemoteTab = pane;
    }

    /// <summary>
    /// The snapshot file system is opened through the factory with the connection id and the chosen
    /// time, whenever SharedFileSystem invokes the delegate. Unlike live tabs, snapshot panes get
    /// neither share link history nor a sync launcher.
    /// </summary>
    private void AddSnapshotTab(BucketConnectionSummary connection, DateTimeOffset pointInTime)
    {
        var fileSystem = new SharedFileSystem(cancellationToken =>
            _fileSystemFactory.OpenSnapshotAsync(connection.Id, pointInTime, cancellationToken));
        var pane = RemotePaneViewModel.ForSnapshot(connection, fileSystem, pointInTime, _transfers, _dialogService,
            Operations, _licenseEntitlements);
        pane.TransferCommand = DownloadCommand;
        pane.DropHandler = this;
        pane.CloseRequested += candidate => _ = CloseTabAsync(candidate);
        RemoteTabs.Add(pane);
        SelectedRemoteTab = pane;
    }

    /// <summary>
    /// A neighbour is selected while the closing pane is still in the collection, so its index is
    /// valid. The pane is then closed and disposed after it has left the UI list.
    /// </summary>
    private async Task CloseTabAsync(FilePaneViewModel pane)
    {
        switch (pane)
        {
            case LocalPaneViewModel local:
                SelectNeighbour(LocalTabs, local, tab => SelectedLocalTab = tab, SelectedLocalTab);
                LocalTabs.Remove(local);
                break;
            case RemotePaneViewModel remote:
                SelectNeighbour(RemoteTabs, remote, tab => SelectedRemoteTab = tab, SelectedRemoteTab);
                RemoteTabs.Remove(remote);
                break;
        }

        await pane.CloseAsync();
        pane.Dispose();
    }

    /// <summary>
    /// Handles a drag that leaves the window: entries dragged from a ready remote pane are downloaded into
    /// <paramref name="localDirectory"/> when that directory exists.
    /// </summary>
    public async Task DropOutsideAsync(PaneDragPayload? payload, string localDirectory)
    {
        // The download happens only when the source is a ready remote pane, the drag carries at
        // least one entry, and the directory exists on disk; otherwise the drag is ignored.
        if (payload?.Source is RemotePaneViewModel { IsReady: true } remote &&
            payload.Entries is { Count: > 0 } && Directory.Exists(localDirectory))
        {
            await DownloadAsync(payload.Entries, remote, localDirectory);
        }
    }

    /// <summary>
    /// Acts only when the closing tab is the selected one. It prefers the tab to the right, then
    /// the one to the left, else selects null. For tabs [A, B, C]: closing selected B selects C,
    /// closing selected C selects B, and closing a lone A selects null.
    /// </summary>
    private static void SelectNeighbour<T>(ObservableCollection<T> tabs, T closing, Action<T> select, T? selected)
        where T : class
    {
        if (!ReferenceEquals(selected, closing))
        {
            return;
        }

        var index = tabs.IndexOf(closing);
        select(index + 1 < tabs.Count ? tabs[index + 1] : index > 0 ? tabs[index - 1] : null!);
    }

    private async Task UploadSelectedAsync()
    {
        // A null TargetDirectory on the local tab stops the upload before the remote tab is
        // checked.
        var local = SelectedLocalTab;
        if (local is null || local.TargetDirectory is null)
        {
            return;
        }

        var remote = SelectedRemoteTab;
        if (remote is null || !remote.IsReady || !remote.CanWriteTo(remote.CurrentPath))
        {
            return;
        }

        var localPaths = local.SelectedEntries.Select(item => item.Entry.Path).ToList();
        await UploadAsync(localPaths, remote, remote.CurrentPath);
    }

    private async Task DownloadSelectedAsync()
    {
        var remote = SelectedRemoteTab;
        if (remote is null || !remote.IsReady)
        {
            return;
        }

        var localDirectory = SelectedLocalTab?.TargetDirectory;
        if (localDirectory is null)
        {
            return;
        }

        // Selected entries marked deleted are skipped, so a mixed selection downloads only the
        // entries that are still present.
        var entries = remote.SelectedEntries.Where(item => !item.IsDeleted).Select(item => item.Entry).ToList();
        await DownloadAsync(entries, remote, localDirectory);
    }

    /// <summary>
    /// Returns the text describing what a drop would do, or null when the drop is not allowed;
    /// DropAsync uses the same answer as its gate. A request without a specific target directory
    /// falls back to the target pane's current path.
    /// </summary>
    public string? DescribeDrop(PaneDropRequest request)
    {
        var directory = request.TargetDirectory ?? request.Target.CurrentPath;
        switch (request.Target)
        {
            // A remote target accepts entries dragged from a local pane, or external paths dropped
            // with no pane payload. Entries dragged from another remote pane fall through to null.
            case RemotePaneViewModel remote when remote.IsReady && remote.CanWriteTo(directory):
                if (request.Payload is { Source: LocalPaneViewModel, Entries.Count: > 0 } ||
                    (request.Payload is null && request.ExternalPaths.Count > 0))
                {
                    return string.Format(Resources.Strings.DropUploadTo, remote.Connection.Name + ":" + directory);
                }
                break;
            case LocalPaneViewModel:
                // On a local target, entries from a ready remote pane mean a download. External
                // paths mean a copy, but only if every path passes CanCopyInto. Entries dragged
                // from another local pane are not accepted.
                if (request.Payload?.Source is RemotePaneViewModel { IsReady: true } &&
                    request.Payload.Entries is { Count: > 0 } && directory != "")
                {
                    return string.Format(Resources.Strings.DropDownloadTo, directory);
                }

                if (request.Payload is null && request.ExternalPaths.Count > 0 &&
                    directory != "" && request.ExternalPaths.All(path => CanCopyInto(path, directory)))
                {
                    return string.Format(Resources.Strings.DropCopyTo, directory);
                }
                break;
        }

        return null;
    }

    /// <summary>
    /// Whether an entry can be copied into <paramref name="directory"/>. Nothing can land inside itself or on its
    /// own parent or identical path — catching that here avoids prompting to "replace" a copy of itself.
    /// </summary>
    internal static bool CanCopyInto(string sourcePath, string directory)
    {
        // Path comparison is case-sensitive on Linux and ignores case on every other platform.
        var comparison = OperatingSystem.IsLinux()
            ? StringComparison.Ordinal
            : StringComparison.OrdinalIgnoreCase;
        // Both paths are made absolute and lose any trailing separator, so "/data/a/" and
        // "/data/a" compare equal.
        var source = Path.TrimEndingDirectorySeparator(Path.GetFullPath(sourcePath));
        var target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));

        // Example: source "/home/u/a.txt" into "/home/u" is rejected, because the item's parent
        // already is the target.
        if (string.Equals(Path.GetDirectoryName(source), target, comparison))
        {
            return false;
        }

        // Example: source "/d/x" into "/d/x/y" is rejected because the target starts with "/d/x/".
        // The appended separator keeps "/d/xy" from counting as inside "/d/x".
        return !string.Equals(source, target, comparison) &&
               !target.StartsWith(source + Path.DirectorySeparatorChar, comparison);
    }


    /// <summary>
    /// Carries out a drop that <see cref="DescribeDrop"/> accepts: uploads to a remote pane, or downloads or copies
    /// into a local pane.
    /// </summary>
    public async Task DropAsync(PaneDropRequest request)
    {
        // The check is repeated here because the request may no longer be allowed by the time the
        // drop completes.
        if (DescribeDrop(request) is null)
        {
            return;
        }

        var directory = request.TargetDirectory ?? request.Target.CurrentPath;
        switch (request.Target)
        {
            case RemotePaneViewModel remote:
                // Paths come from the dragged pane entries when a payload exists, otherwise from
                // the external paths.
                IReadOnlyList<string> localPaths = request.Payload?.Entries.Select(entry => entry.Path).ToList()
                                                      ?? request.ExternalPaths;
                await UploadAsync(localPaths, remote, directory);
                break;
            case LocalPaneViewModel:
                // Only a remote-pane source or no payload at all leads to work here; any other
                // source was already rejected by DescribeDrop.
                switch (request.Payload?.Source)
                {
                    case RemotePaneViewModel remote:
                        if (request.Payload is { } remotePayload)
                        {
                            await DownloadAsync(remotePayload.Entries, remote, directory);
                        }

                        break;
                    case null:
                        if (request.Payload is null)
                        {
                            await CopyLocalAsync(request.ExternalPaths, directory);
                        }

                        break;
                }
                break;
        }
    }

    private async Task CopyLocalAsync(IReadOnlyList<string> sourcePaths, string localDirectory)
    {
        // Paths that no longer exist are dropped. Each name is the last segment after trimming a
        // trailing separator, so "/tmp/dir/" gives "dir".
        sourcePaths = sourcePaths.Where(path => File.Exists(path) || Directory.Exists(path)).ToList();
        if (sourcePaths.Count == 0)
        {
            return;
        }

        var names = sourcePaths.Select(path => Path.GetFileName(Path.TrimEndingDirectorySeparator(path))).ToList();
        // Conflicts are names already present in the target as a file or a directory. One
        // confirmation covers all of them, and declining cancels the whole copy.
        var conflicts = names.Where(name =>
            File.Exists(Path.Combine(localDirectory, name)) || Directory.Exists(Path.Combine(localDirectory, name))).ToList();
        if (!await ConfirmReplaceAsync(conflicts))
        {
            return;
        }

        for (var index = 0; index < sourcePaths.Count; index++)
        {
            var sourcePath = sourcePaths[index];
            // Each source becomes its own Copy operation. Measuring and copying both run on the
            // thread pool, and when the copy completes the local tabs showing the target directory
            // reload.
            Operations.Enqueue(
                OperationKind.Copy,
                sourcePath,
                Path.Combine(localDirectory, names[index]),
                _ => Task.Run(() => FileTransferInteractor.MeasureLocal(sourcePath)),
                (operation, progress) => Task.Run(() =>
                    FileTransferInteractor.CopyLocalTreeAsync(sourcePath, localDirectory, progress,
                        operation.CancellationToken)),
                () => RefreshLocal(localDirectory));
        }
    }

    private async Task UploadAsync(IReadOnlyList<string> localPaths, RemotePaneViewModel remote, string remoteDirectory)
    {
        localPaths = localPaths.Where(path => File.Exists(path) || Directory.Exists(path)).ToList();
        if (localPaths.Count == 0)
        {
            return;
        }

        var names = localPaths.Select(path => Path.GetFileName(Path.TrimEndingDirectorySeparator(path))).ToList();
        HashSet<string> existing;
        // If listing the remote directory fails with either of these two exception types, it is
        // treated as empty and no replace prompt appears. Any other exception propagates.
        try
        {
            existing = await remote.GetNamesAsync(remoteDirectory);
        }
        catch (Exception exception) when (exception is FileSystemException or InvalidOperationException)
        {
            existing = [];
        }

        if (!await ConfirmReplaceAsync(names.Where(existing.Contains).ToList()))
        {
            return;
        }

        var connection = remote.Connection;
        for (var index = 0; index < localPaths.Count; index++)
        {
            var localPath = localPaths[index];
            // The destination label has the form "connection name:remote path". Each upload
            // borrows its own lease from the pool for that connection and releases it in finally,
            // even on failure or cancellation. Afterwards every remote tab on the same connection
            // that shows the directory reloads.
            Operations.Enqueue(
                OperationKind.Upload,
                localPath,
                connection.Name + ":" + FileTransferInteractor.Combine(remoteDirectory, names[index]),
                _ => Task.Run(() => FileTransferInteractor.MeasureLocal(localPath)),
                async (operation, progress) =>
                {
                    var lease = await _pool.AcquireAsync(connection.Id, operation.CancellationToken);
                    try
                    {
                        await _transfers.UploadTreeAsync(lease.FileSystem, localPath, remoteDirectory, progress,
                            operation.CancellationToken);
                    }
                    finally
                    {
                        if (lease is not null)
                        {
                            await lease.DisposeAsync();
                        }
                    }
                },
                () => RefreshRemote(connection.Id, remoteDirectory));
        }
    }

    private async Task DownloadAsync(IReadOnlyList<FileSystemEntry> entries, RemotePaneViewModel remote,
        string localDirectory)
    {
        // An empty entry list returns before any conflict check or prompt.
        if (entries.Count == 0)
        {
            return;
        }

        // Conflicts are found by each entry's name inside the local directory.
        var conflicts = entries
            .Where(entry => File.Exists(Path.Combine(localDirectory, entry.Name)) ||
                            Directory.Exists(Path.Combine(localDirectory, entry.Name)))
            .Select(entry => entry.Name)
            .ToList();
        if (!await ConfirmReplaceAsync(conflicts))
        {
            return;
        }

        foreach (var entry in entries)
        {
            // The source label uses the pane's title plus the entry path. Measuring and
            // transferring each acquire a separate lease from the pane and release it when done,
            // so no connection is held while the operation waits in the queue.
            Operations.Enqueue(
                OperationKind.Download,
                remote.Title + ":" + entry.Path,
                Path.Combine(localDirectory, entry.Name),
                async cancellationToken =>
                {
                    var lease = await remote.AcquireAsync(cancellationToken);
                    try
                    {
                        return await _transfers.MeasureRemoteAsync(lease.FileSystem, entry, cancellationToken);
                    }
                    finally
                    {
                        if (lease is not null)
                        {
                            await lease.DisposeAsync();
                        }
                    }
                },
                async (operation, progress) =>
                {
                    var lease = await remote.AcquireAsync(operation.CancellationToken);
                    try
                    {
                        await _transfers.DownloadTreeAsync(lease.FileSystem, entry, localDirectory, progress,
                            operation.CancellationToken);
                    }
                    finally
                    {
                        if (lease is not null)
                        {
                            await lease.DisposeAsync();
                        }
                    }
                },
                () => RefreshLocal(localDirectory));
        }
    }

    /// <summary>
    /// With no conflicts it returns true without a dialog. Otherwise the message form is picked by
    /// conflict count, the names are listed separated by commas, and the request is flagged
    /// destructive.
    /// </summary>
    private async Task<bool> ConfirmReplaceAsync(IReadOnlyList<string> conflicts)
    {
        if (conflicts.Count == 0)
        {
            return true;
        }

        return await _dialogService.Confirm.Handle(new ConfirmationRequest(
            Resources.Strings.ReplaceTitle,
            string.Format(Plural.Pick(conflicts.Count, Resources.Strings.ReplaceMessage_One,
                Resources.Strings.ReplaceMessage_Few, Resources.Strings.ReplaceMessage_Many),
                string.Join(", ", conflicts)), IsDestructive: true)).ToTask();
    }

    /// <summary>
    /// Every tab on the matching connection is asked to reload. Each decides itself whether it is
    /// showing the directory, and the tasks are not awaited.
    /// </summary>
    private void RefreshRemote(BucketConnectionId connectionId, string directory)
    {
        foreach (var tab in RemoteTabs.Where(tab => tab.Connection.Id == connectionId))
        {
            _ = tab.ReloadIfShowingAsync(directory);
        }
    }

    /// <summary>
    /// Local tabs have no connection to match on, so all of them are asked, and each reloads only
    /// if it is showing the directory.
    /// </summary>
    private void RefreshLocal(string directory)
    {
        foreach (var tab in LocalTabs)
        {
            _ = tab.ReloadIfShowingAsync(directory);
        }
    }
}
