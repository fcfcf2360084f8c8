/*
 * View model for one browser tab over a remote storage connection: a single bucket, an account
 * whose top level lists buckets, or a file server, optionally frozen at a point in time as a
 * read-only snapshot. The constructor builds every command with a can-execute stream over IsReady,
 * IsBusy, the selection and the path, then starts ConnectAsync without awaiting it. ConnectAsync
 * stores a lease from the acquire delegate in _lease, and most actions read the file system
 * through that lease or RequireFileSystem. Queued deletes and restores instead acquire and dispose
 * their own lease per item. License entitlements are fetched before each gated action, and dialogs
 * reach the view through the Interaction properties.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reactive.Linq;
using Evnolix.Licensing;
using ReactiveUI;
using S3BucketClient.Modules.Browser.Application.Interactors;
using S3BucketClient.Modules.Browser.Application.Services;
using S3BucketClient.Modules.Browser.Resources;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.Licensing.Contracts;
using S3BucketClient.Modules.Sync.Contracts;
using S3BucketClient.Shared.Modularity;
using S3BucketClient.Shared.UI.Dialogs;

namespace S3BucketClient.Modules.Browser.UI.ViewModels;

/// <summary>A tab browsing a connection's storage through a leased file system.</summary>
public sealed class RemotePaneViewModel : FilePaneViewModel
{
	/// <summary>
	/// Produces a fresh lease on each call: from the pool by connection id for live panes, or from
	/// the snapshot's AcquireAsync. ConnectAsync calls it once for _lease, and each queued delete
	/// or restore calls it again.
	/// </summary>
	private readonly Func<CancellationToken, Task<RemoteFileSystemLease>> _acquire;
	private readonly FileTransferInteractor _transfers;
	private readonly ILicenseEntitlements<LicenseFeatures> _licenseEntitlements;
	private readonly ShareLinkHistory? _shareLinkHistory;
	private readonly TimeProvider _timeProvider;
	private readonly ISyncJobLauncher? _syncLauncher;
	/// <summary>
	/// Null until ConnectAsync succeeds, so the commands that read it simply return before then.
	/// CloseAsync swaps it to null and disposes what it held.
	/// </summary>
	private RemoteFileSystemLease? _lease;
	/// <summary>
	/// Set first thing in CloseAsync. ConnectAsync reads it after its await so a lease that arrives
	/// late is disposed, and the NeedsReconnect subscription reads it so a closed tab offers no
	/// reconnect.
	/// </summary>
	private bool _isClosed;
	/// <summary>
	/// Set only by ConnectAsync, for a live encrypted connection whose file system is read-only and
	/// whose license lacks CanWriteEncrypted. It drives the banner, the Pro badge and CanModify.
	/// </summary>
	private bool _isEncryptedReadOnly;

	/// <summary>
	/// Live panes pass a null point in time, so IsSnapshot is false and the sync launcher and
	/// share-link history stay available.
	/// </summary>
	public RemotePaneViewModel(
		BucketConnectionSummary connection,
		RemoteFileSystemPool pool,
		FileTransferInteractor transfers,
		DialogService dialogService,
		OperationsViewModel operations,
		ILicenseEntitlements<LicenseFeatures> licenseEntitlements,
		ShareLinkHistory? shareLinkHistory = null,
		TimeProvider? timeProvider = null,
		ISyncJobLauncher? syncLauncher = null)
		: this(connection, ct => pool.AcquireAsync(connection.Id, ct), pointInTime: null, transfers, dialogService,
			operations, licenseEntitlements, shareLinkHistory, timeProvider, syncLauncher)
	{
	}

	/// <summary>
	/// The only place the commands are built. PointInTime is get-only, so the IsSnapshot checks
	/// captured in the lambdas below stay fixed for the pane's life.
	/// </summary>
	private RemotePaneViewModel(
		BucketConnectionSummary connection,
		Func<CancellationToken, Task<RemoteFileSystemLease>> acquire,
		DateTimeOffset? pointInTime,
		FileTransferInteractor transfers,
		DialogService dialogService,
		OperationsViewModel operations,
		ILicenseEntitlements<LicenseFeatures> licenseEntitlements,
		ShareLinkHistory? shareLinkHistory,
		TimeProvider? timeProvider,
		ISyncJobLauncher? syncLauncher)
		: base(dialogService, operations)
	{
		Connection = connection;
		PointInTime = pointInTime;
		_acquire = acquire;
		_transfers = transfers;
		_licenseEntitlements = licenseEntitlements;
		_shareLinkHistory = shareLinkHistory;
		_syncLauncher = syncLauncher;
		// Falls back from the explicit clock to the share-link history's clock and then to the
		// system clock, so link timestamps match the history's clock when no clock is given.
		_timeProvider = timeProvider ?? shareLinkHistory?.TimeProvider ?? TimeProvider.System;
		// ConnectAsync also loads "/", so the breadcrumbs start at the root before the listing
		// arrives.
		CurrentPath = "/";

		// Enables permissions and metadata: the pane is ready and idle, and there is one focused
		// live file that is not deleted, outside a snapshot.
		var entrySelected = this.WhenAnyValue(
			pane => pane.IsReady, pane => pane.IsBusy,
			pane => pane.SelectedEntry,
			(isReady, isBusy, selected) => isReady && !isBusy && selected is not null && !selected.IsDirectory
				&& !selected.IsDeleted && !IsSnapshot);
		// IsBusy is not checked because copying URIs only builds strings from the connection and
		// the entries.
		var anySelected = this.WhenAnyValue(
			pane => pane.IsReady, pane => pane.SelectedEntry,
			(isReady, selected) => isReady && selected is not null);

		PermissionsCommand = ReactiveUI.ReactiveCommand.CreateFromTask(EditPermissionsAsync, entrySelected);
		MetadataCommand = ReactiveUI.ReactiveCommand.CreateFromTask(EditMetadataAsync, entrySelected);
		CopyUriCommand = ReactiveUI.ReactiveCommand.CreateFromTask(CopySelectedUriAsync, anySelected);
		// Also requires a sync launcher, which ForSnapshot never passes, so snapshots cannot start
		// a sync.
		SyncFolderCommand = ReactiveUI.ReactiveCommand.CreateFromTask(SyncSelectedFolderAsync,
			this.WhenAnyValue(
				pane => pane.IsReady, pane => pane.IsBusy,
				pane => pane.SelectedEntry,
				(isReady, isBusy, selected) => isReady && !isBusy && selected is not null && selected.IsDirectory
					&& !selected.IsDeleted && !IsSnapshot && _syncLauncher is not null));

		// Every selected entry must be a live file, so a single folder in the selection disables
		// both share commands. The Count check matters because All over an empty selection is
		// true.
		var entriesSelected = this.WhenAnyValue(
			pane => pane.IsReady, pane => pane.IsBusy,
			pane => pane.SelectedEntries,
			(isReady, isBusy, selected) => isReady && !isBusy && !IsSnapshot && selected.Count > 0
				&& selected.All(entry => entry is not null && !entry.IsDirectory && !entry.IsDeleted));

		// SelectedEntries is observed only to re-run this check, because UploadLinkDirectory reads
		// it. The comparison with != true disables the command only for a lease known to be
		// read-only; a null lease does not block it here.
		var folderOpen = this.WhenAnyValue(
			pane => pane.IsReady, pane => pane.IsBusy, pane => pane.CurrentPath, pane => pane.SelectedEntries,
			(isReady, isBusy, path, _) =>
			{
				if (!isReady || isBusy)
				{
					return false;
				}

				var folder = UploadLinkDirectory();
				return folder is not null && CanModify(folder) && _lease?.FileSystem.IsReadOnly != true;
			});

		CopyShareLinkCommand = ReactiveUI.ReactiveCommand.CreateFromTask(CopyShareLinkAsync, entriesSelected);
		ShareLinkCommand = ReactiveUI.ReactiveCommand.CreateFromTask(ShareSelectedAsync, entriesSelected);
		UploadLinkCommand = ReactiveUI.ReactiveCommand.CreateFromTask(CreateUploadLinkAsync, folderOpen);
		// Enabled whenever the pane is not ready and nothing is running, for example after a
		// connect attempt that left IsReady false.
		ReconnectCommand = ReactiveUI.ReactiveCommand.CreateFromTask(ConnectAsync,
			this.WhenAnyValue(pane => pane.IsReady, pane => pane.IsBusy,
				(isReady, isBusy) => !isReady && !isBusy));
		// Unlike the permissions and metadata check, deleted files qualify here, so their earlier
		// versions can be reached.
		VersionHistoryCommand = ReactiveUI.ReactiveCommand.CreateFromTask(ShowSelectedVersionHistoryAsync,
			this.WhenAnyValue(
				pane => pane.IsReady, pane => pane.IsBusy,
				pane => pane.SelectedEntry,
				(isReady, isBusy, selected) => isReady && !isBusy && selected is not null && !selected.IsDirectory
					&& !IsSnapshot));
		// One deleted entry anywhere in the selection is enough. RestoreSelectedAsync then
		// restores only the deleted entries.
		RestoreDeletedCommand = ReactiveUI.ReactiveCommand.CreateFromTask(RestoreSelectedAsync,
			this.WhenAnyValue(
				pane => pane.IsReady, pane => pane.IsBusy,
				pane => pane.SelectedEntries,
				(isReady, isBusy, selected) => isReady && !isBusy && selected.Any(entry => entry.IsDeleted)));
		// CurrentPath and SelectedEntries are observed only to re-evaluate BucketRoot. BucketRoot
		// is null only on an account's bucket list with no single folder selected.
		BucketSettingsCommand = ReactiveUI.ReactiveCommand.CreateFromTask(ShowBucketSettingsAsync,
			this.WhenAnyValue(
				pane => pane.IsReady, pane => pane.IsBusy,
				pane => pane.CurrentPath, pane => pane.SelectedEntries,
				(isReady, isBusy, _, _) => isReady && !isBusy && !IsSnapshot && BucketRoot() is not null));
		// Snapshots cannot pick another point in time. The license check happens later, inside
		// PickPointInTimeAsync.
		PointInTimeCommand = ReactiveUI.ReactiveCommand.CreateFromTask(PickPointInTimeAsync,
			this.WhenAnyValue(
				pane => pane.IsReady, pane => pane.IsBusy,
				(isReady, isBusy) => isReady && !isBusy && !IsSnapshot));
		// CloseAsync sets IsReady false, which would fire this stream. The _isClosed check keeps a
		// closed tab from asking to reconnect.
		this.WhenAnyValue(
			pane => pane.IsReady, pane => pane.IsBusy,
			(isReady, isBusy) => !isReady && !isBusy)
			.Subscribe(needsReconnect => NeedsReconnect = needsReconnect && !_isClosed);

		// The task is discarded, so the pane is returned with IsReady false and the commands
		// disabled until the lease arrives.
		_ = ConnectAsync();
	}

	/// <summary>
	/// Snapshot panes get no share-link history and no sync launcher, so those features are off
	/// regardless of license.
	/// </summary>
	public static RemotePaneViewModel ForSnapshot(
		BucketConnectionSummary connection,
		SharedFileSystem snapshot,
		DateTimeOffset pointInTime,
		FileTransferInteractor transfers,
		DialogService dialogService,
		OperationsViewModel operations,
		ILicenseEntitlements<LicenseFeatures> licenseEntitlements,
		TimeProvider? timeProvider = null)
		=> new(connection, snapshot.AcquireAsync, pointInTime, transfers, dialogService, operations,
			licenseEntitlements, shareLinkHistory: null, timeProvider, syncLauncher: null);

	public BucketConnectionSummary Connection { get; }

	/// <summary>The instant this snapshot stands still at, or <see langword="null"/> for the live bucket.</summary>
	public DateTimeOffset? PointInTime { get; }

	/// <summary>True for a read-only tab showing the bucket at <see cref="PointInTime"/>.</summary>
	public bool IsSnapshot => PointInTime is not null;

	/// <summary>
	/// A snapshot title combines the connection name with the minute-precision local time from
	/// FormatPointInTime. Live tabs show just the name.
	/// </summary>
	public override string Title => PointInTime is { } pointInTime
		? string.Format(Strings.SnapshotTabTitle, Connection.Name, FormatPointInTime(pointInTime))
		: Connection.Name;

	/// <summary>The saved snapshot's clock face, so it can never be mistaken for the live bucket.</summary>
	public override string TabIcon => IsSnapshot ? "Icon.HistoryLine" :
		Connection.IsEncrypted ? "Icon.LockLine" : "Icon.CloudLine";

	/// <summary>Encrypted connections show the seal even while shown read-only.</summary>
	public bool IsEncrypted => Connection.IsEncrypted;

	public override bool ShowWriteProBadge => _isEncryptedReadOnly;

	public override string WriteProBadgeTooltip => string.Format(Strings.EncryptedWriteLicense, LicenseFeatures.ActivationHint);

	public override bool IsRemote => true;

	/// <summary>
	/// Off for snapshots and file servers. ListAsync relies on this to skip listing deleted
	/// entries.
	/// </summary>
	public override bool SupportsVersions => !IsSnapshot && !IsFileServer;

	public override bool SupportsObjectProperties => !IsFileServer;

	/// <summary>
	/// File-server connections still offer metadata when their provider is S3Compatible; every
	/// other connection always does.
	/// </summary>
	public override bool SupportsMetadata => !IsFileServer
		|| Connection.Provider == StorageProvider.S3Compatible;

	public override string CopyUriLabel => IsFileServer ? Strings.MenuCopyAddress : Strings.MenuCopyS3Uri;

	/// <summary>
	/// Connection is assigned only after the base constructor returns, so the null check covers any
	/// read made before that point.
	/// </summary>
	protected override bool IsFileServer => Connection is not null && FileServers.IsFileServer(Connection.Provider);

	/// <summary>
	/// The snapshot banner takes priority over the encrypted read-only notice. Null means no
	/// banner.
	/// </summary>
	public override string Banner => PointInTime is { } pointInTime
		? string.Format(Strings.SnapshotBanner, FormatPointInTime(pointInTime))
		: _isEncryptedReadOnly
			? string.Format(Strings.EncryptedWriteLicense, LicenseFeatures.ActivationHint)
			: null;

	public override string TransferLabel => Strings.Download;

	public override string TransferIcon => "Icon.ArrowLeftLine";

	public override ReactiveUI.ReactiveCommand<ReactiveUI.Primitives.RxVoid, ReactiveUI.Primitives.RxVoid> PermissionsCommand { get; }

	public override ReactiveUI.ReactiveCommand<ReactiveUI.Primitives.RxVoid, ReactiveUI.Primitives.RxVoid> MetadataCommand { get; }

	public override ReactiveUI.ReactiveCommand<ReactiveUI.Primitives.RxVoid, ReactiveUI.Primitives.RxVoid> CopyUriCommand { get; }

	public override ReactiveUI.ReactiveCommand<ReactiveUI.Primitives.RxVoid, ReactiveUI.Primitives.RxVoid> SyncFolderCommand { get; }

	public override bool SupportsSync => !IsSnapshot && _syncLauncher is not null;

	public override ReactiveUI.ReactiveCommand<ReactiveUI.Primitives.RxVoid, ReactiveUI.Primitives.RxVoid> ReconnectCommand { get; }

	public override ReactiveUI.ReactiveCommand<ReactiveUI.Primitives.RxVoid, ReactiveUI.Primitives.RxVoid> CopyShareLinkCommand { get; }

	public override ReactiveUI.ReactiveCommand<ReactiveUI.Primitives.RxVoid, ReactiveUI.Primitives.RxVoid> ShareLinkCommand { get; }

	public override ReactiveUI.ReactiveCommand<ReactiveUI.Primitives.RxVoid, ReactiveUI.Primitives.RxVoid> UploadLinkCommand { get; }

	public override ReactiveUI.ReactiveCommand<ReactiveUI.Primitives.RxVoid, ReactiveUI.Primitives.RxVoid> VersionHistoryCommand { get; }

	public override ReactiveUI.ReactiveCommand<ReactiveUI.Primitives.RxVoid, ReactiveUI.Primitives.RxVoid> RestoreDeletedCommand { get; }

	public override ReactiveUI.ReactiveCommand<ReactiveUI.Primitives.RxVoid, ReactiveUI.Primitives.RxVoid> BucketSettingsCommand { get; }

	public override ReactiveUI.ReactiveCommand<ReactiveUI.Primitives.RxVoid, ReactiveUI.Primitives.RxVoid> PointInTimeCommand { get; }

	/// <summary>Another pane is being browsed at a snapshot of this connection.</summary>
	public event Action<RemotePaneViewModel, DateTimeOffset>? PointInTimeRequested;

	public ReactiveUI.Binding.Interaction<ShareLinkViewModel, ReactiveUI.Primitives.RxVoid> ShowShareLink { get; } = new();

	public ReactiveUI.Binding.Interaction<PermissionsViewModel, bool> ShowPermissions { get; } = new();

	public ReactiveUI.Binding.Interaction<MetadataViewModel, bool> ShowMetadata { get; } = new();

	public ReactiveUI.Binding.Interaction<VersionHistoryViewModel, bool> ShowVersionHistory { get; } = new();

	public ReactiveUI.Binding.Interaction<BucketSettingsViewModel, ReactiveUI.Primitives.RxVoid> ShowBucketSettings { get; } = new();

	/// <summary>The interaction behind the File menu's Point in time entries.</summary>
	public ReactiveUI.Binding.Interaction<PointInTimeViewModel, DateTimeOffset?> PickPointInTime { get; } = new();

	public ReactiveUI.Binding.Interaction<string, ReactiveUI.Primitives.RxVoid> CopyToClipboard { get; } = new();

	/// <summary>For the tab transfer strip — the file system is leased per operation.</summary>
	public Task<RemoteFileSystemLease> AcquireAsync(CancellationToken cancellationToken)
		=> _acquire(cancellationToken);

	/// <summary>
	/// The order matters. _isClosed is set before any await so an in-flight ConnectAsync disposes
	/// its own lease, and IsReady is cleared after the base close.
	/// </summary>
	public override async Task CloseAsync()
	{
		_isClosed = true;
		await base.CloseAsync();
		IsReady = false;
		if (Connection.IsEncrypted)
		{
			// Released under the connection id string, the same owner key OpenFileAsync passes
			// when it creates the temporary file.
			TemporaryOpenFiles.Release(Connection.Id.ToString());
		}

		// The exchange hands the lease to exactly one caller, so a second CloseAsync finds null
		// and disposes nothing.
		var lease = Interlocked.Exchange(ref _lease, null);
		if (lease is not null)
		{
			await lease.DisposeAsync();
		}
	}

	/// <summary>Names already present in a folder, including live objects hidden by a Deleted-only view.</summary>
	public async Task<HashSet<string>> GetNamesAsync(string directory)
	{
		// For the folder on screen, the loaded entries answer without a round trip. Deleted
		// markers are filtered out so only live objects count as taken names.
		if (PathsEqual(directory, CurrentPath) && !IsSearchResults)
		{
			return [.. AllEntries.Where(entry => !entry.IsDeleted).Select(entry => entry.Name)];
		}

		// Any other folder is listed fresh, ignoring the pane's state. The call throws
		// InvalidOperationException before a lease exists.
		var fileSystem = RequireFileSystem();
		var entries = await fileSystem.ListDirectoryAsync(directory, CancellationToken.None);
		return [.. entries.Select(child => child.Name)];
	}

	protected override async Task<IReadOnlyList<BrowserEntryViewModel>> ListAsync(
		string path, CancellationToken cancellationToken)
	{
		var fileSystem = RequireFileSystem();
		var children = await fileSystem.ListDirectoryAsync(path, cancellationToken);
		// At an account connection's root, the children are buckets: they get a server icon and
		// show their date even though they are directories.
		if (IsBucketList(path))
		{
			return [.. children.Select(child => new BrowserEntryViewModel(child, "Icon.ServerLine", showDirectoryDate: true))];
		}

		var entries = children.Select(child => new BrowserEntryViewModel(child)).ToList();
		// Deleted entries are added only when the view asks for them and versions are supported,
		// which rules out snapshots and file servers.
		if (!ShowDeleted || !SupportsVersions)
		{
			return entries;
		}

		try
		{
			var deleted = await fileSystem.ListDeletedAsync(path, cancellationToken);
			// Deleted entries are appended after the live ones and flagged, so command checks and
			// GetNamesAsync can tell them apart.
			entries.AddRange(deleted.Select(entry => new BrowserEntryViewModel(entry, isDeleted: true)));
		}
		catch (FileSystemException exception) when (exception.Error is FileSystemError.NotSupported or FileSystemError.AccessDenied)
		{
			// Shown in the status strip — failing the whole listing would hide the live entries too.
			NoticeText = exception.Message;
		}

		return entries;
	}

	/// <summary>Account connections browse the service's buckets as their top level.</summary>
	public bool IsAccountConnection =>
		Connection is not null && string.IsNullOrWhiteSpace(Connection.BucketName)
		&& !FileServers.IsFileServer(Connection.Provider);

	/// <summary>
	/// Any path made only of slashes, such as "/" or "//", counts as the bucket list, but only for
	/// account connections.
	/// </summary>
	private bool IsBucketList(string path) => IsAccountConnection && path.Trim('/').Length == 0;

	/// <summary>
	/// Nothing can be created, renamed or deleted in the bucket list, in a snapshot, or on an
	/// encrypted connection without the write license.
	/// </summary>
	protected override bool CanModify(string path) => !IsBucketList(path) && !IsSnapshot && !_isEncryptedReadOnly;

	protected override IReadOnlyList<(string Label, string Path)> BuildBreadcrumbs(string path)
	{
		// Example: "/a/b" gives (Title, "/"), ("a", "/a"), ("b", "/a/b"). Empty segments from
		// doubled slashes are dropped.
		var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
		var crumbs = new List<(string Name, string Path)> { (Title, "/") };
		for (var i = 0; i < segments.Length; i++)
		{
			crumbs.Add((segments[i], "/" + string.Join('/', segments[..(i + 1)])));
		}

		return crumbs;
	}

	protected override string ParentOf(string path) => FileTransferInteractor.Parent(path);

	/// <summary>
	/// Only the literal "/" stops going up; this check does not normalise trailing slashes or an
	/// empty string.
	/// </summary>
	protected override bool CanGoUp(string path) => path != "/";

	/// <summary>
	/// Trailing slashes are ignored, so "/a/" equals "/a" and "/" equals "". The comparison is
	/// ordinal and therefore case-sensitive.
	/// </summary>
	protected override bool PathsEqual(string left, string right)
		=> string.Equals(left.TrimEnd('/'), right.TrimEnd('/'), StringComparison.Ordinal);

	protected override bool IsBelow(string path, string root)
	{
		// Prefix alone would treat buckets/photos-old as inside buckets/photos.
		var rootPath = root.TrimEnd('/') + "/";
		// Example: root "/photos" becomes "/photos/". Then "/photos/x" is below it, while
		// "/photos-old/x" and "/photos" itself are not.
		var candidate = path.TrimEnd('/');
		return candidate.Length >= rootPath.Length && candidate.StartsWith(rootPath, StringComparison.Ordinal);
	}

	// Search reads recursively from a root, so buckets (which have no files of their own) cannot host it.
	protected override bool CanSearch(string path) => !IsBucketList(path);

	/// <summary>Prefixed like copied paths, so a folder search names the bucket it was made in.</summary>
	protected override string DescribeFolder(string path)
		=> path.Trim('/').Length == 0 ? Title : $"{Title}:{path.TrimEnd('/')}";

	protected override async Task<IReadOnlyList<BrowserEntryViewModel>> SearchFilesAsync(
		string root, string prefix, int limit, IProgress<int> progress, CancellationToken cancellationToken)
	{
		var fileSystem = RequireFileSystem();
		// Root "/" trims to "", so the slice below starts at index 1. For example, "/a.txt"
		// becomes "a.txt".
		var rootPath = root.TrimEnd('/');
		var results = new List<BrowserEntryViewModel>();
		await foreach (var entry in fileSystem.SearchAsync(root, prefix, cancellationToken).ConfigureAwait(false))
		{
			// Example: root "/b/docs" and entry "/b/docs/x/y.txt" give "x/y.txt". A path no longer
			// than the root plus its separator falls back to the entry's name.
			var location = entry.Path.Length > rootPath.Length + 1
				? entry.Path[(rootPath.Length + 1)..]
				: entry.Name;
			results.Add(new BrowserEntryViewModel(entry, relativePath: location));
			// Progress is reported every 250 hits, so a search with fewer than 250 results reports
			// none here.
			if (results.Count % 250 == 0)
			{
				progress.Report(results.Count);
			}

			// Checked after adding, so a limit of zero or less still returns one result.
			if (results.Count >= limit)
			{
				break;
			}
		}

		return results;
	}

	protected override Task CreateFolderAsync(string directory, string name, CancellationToken cancellationToken)
		=> RequireFileSystem().CreateDirectoryAsync(FileTransferInteractor.Combine(directory, name), cancellationToken);

	/// <summary>
	/// Renaming is a move within the same parent. replaceExisting is false, so an existing name at
	/// the target is not overwritten.
	/// </summary>
	protected override Task RenameAsync(BrowserEntryViewModel entry, string newName, CancellationToken cancellationToken)
		=> RequireFileSystem().MoveAsync(entry.Entry.Path,
			FileTransferInteractor.Combine(FileTransferInteractor.Parent(entry.Entry.Path), newName),
			replaceExisting: false, cancellationToken);

	protected override async Task OpenFileAsync(BrowserEntryViewModel entry)
	{
		// The temporary file is owned by the connection id, so CloseAsync can release an encrypted
		// connection's copies. The file is opened only if the download reports success.
		var localPath = CreateTemporaryPath(entry.Name, Connection.Id.ToString());
		var fileSystem = RequireFileSystem();
		if (await RunAsync(string.Format(Strings.Opening, entry.Name),
				ct => _transfers.DownloadAsync(fileSystem, entry.Entry.Path, localPath, progress: null, ct)))
		{
			await DialogService.OpenUrl.Handle(new Uri(localPath));
		}
	}

	protected override async Task OpenDeletedAsync(BrowserEntryViewModel entry)
	{
		// Deleted folders have no single version history to show, so the user is asked to restore
		// them first. Deleted files open their history.
		if (entry.IsDirectory)
		{
			ErrorText = Strings.RestoreFolderToOpen;
			return;
		}

		await ShowVersionHistoryAsync(entry.Entry);
	}

	protected override IPreviewSource CreatePreviewSource(FileSystemEntry entry)
		=> new BucketPreviewSource(RequireFileSystem(), entry);

	protected override string DescribeLocation(FileSystemEntry entry) => $"{Title}:{entry.Path}";

	private async Task SyncSelectedFolderAsync()
	{
		// The selection is re-checked here because it can change between the can-execute
		// evaluation and execution.
		var entry = SelectedEntry;
		if (entry is null || !entry.IsDirectory || _syncLauncher is null)
		{
			return;
		}

		await _syncLauncher.OpenEditorAsync(
			new SyncJobSeed(Connection.Id, entry.Entry.Path), CancellationToken.None);
	}

	private async Task CopySelectedUriAsync()
	{
		if (SelectedEntries.Count == 0)
		{
			return;
		}

		// S3-compatible connections open as s3:// links; file servers as the remote address itself.
		var uris = SelectedEntries.Select(selected => ToS3Uri(Connection, selected.Entry));
		await CopyToClipboard.Handle(string.Join(Environment.NewLine, uris));
	}

	/// <summary>Short-lived links, one per selected file, with the time beside them.</summary>
	private async Task CopyShareLinkAsync()
	{
		var files = SelectedEntries.Where(entry => !entry.IsDirectory).Select(entry => entry.Entry).ToList();
		// A directory anywhere in the selection makes the counts differ, and the command quietly
		// does nothing.
		if (files.Count == 0 || files.Count != SelectedEntries.Count || _lease is not { } lease)
		{
			return;
		}

		ErrorText = null;
		NoticeText = null;
		// Encrypted file systems are refused before the license lookup, so the error shown
		// explains the encryption rather than the license.
		if (RefuseShareLinks(lease))
		{
			return;
		}

		var features = await _licenseEntitlements.GetAsync(CancellationToken.None);
		// A single link needs no license; two or more need CanCustomizeShareLinks.
		if (files.Count > 1 && !features.CanCustomizeShareLinks)
		{
			ErrorText = string.Format(Strings.SeveralLinksLicense, LicenseFeatures.ActivationHint);
			return;
		}

		// Every link uses the default lifetime, and that lifetime is also reported in the notice
		// below.
		var request = new ShareLinkRequest(ShareLinks.DefaultLifetime, ShareLinkKind.Download);
		var links = new List<(FileSystemEntry File, ShareLink Link)>();
		// Links are created one file at a time. If RunAsync reports failure, any links already
		// made are neither copied nor recorded.
		if (!await RunAsync(null, async ct =>
			{
				foreach (var file in files)
				{
					links.Add((file, await lease.FileSystem.CreateShareLinkAsync(file.Path, request, ct)));
				}
			}))
		{
			return; // RunAsync surfaced the provider's reason.
		}

		await CopyToClipboard.Handle(string.Join(Environment.NewLine, links.Select(item => item.Link.Url.AbsoluteUri)));
		// History is written only for licensed users with a history store. The clipboard is
		// already filled, so an IO or access failure only adds an error saying the links were not
		// saved.
		if (features.CanCustomizeShareLinks && _shareLinkHistory is not null)
		{
			var now = _timeProvider.GetUtcNow();
			try
			{
				await _shareLinkHistory.AddAsync(links
					.Select(item => new ShareLinkRecord(Guid.NewGuid(), Connection.Name, item.File.Path,
						ShareLinkKind.Download, now, item.Link.ExpiresAt, item.Link.Url.AbsoluteUri))
					.ToList(), CancellationToken.None);
			}
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
			{
				ErrorText = string.Format(Strings.LinkCopiedNotSaved, exception.Message);
			}
		}

		// Reaching this point means every file got a link, so the list is non-empty and Min cannot
		// throw. The notice shows the earliest expiry.
		var expiresAt = links.Min(item => item.Link.ExpiresAt);
		NoticeText = string.Format(
			Plural.Pick(links.Count, Strings.LinksCopied_One, Strings.LinksCopied_Many, Strings.LinksCopied_Many),
			ShareLinkViewModel.FormatTime(expiresAt), ShareLinks.DescribeRemaining(request.Lifetime));
	}

	/// <summary>A download link over particular files, expiring when you say so.</summary>
	private async Task ShareSelectedAsync()
	{
		// Same eligibility rules as CopyShareLinkAsync. The dialog takes over link creation, and
		// the license flag decides what it may customise.
		var files = SelectedEntries.Where(entry => !entry.IsDirectory).Select(entry => entry.Entry).ToList();
		if (files.Count == 0 || files.Count != SelectedEntries.Count || _lease is not { } lease)
		{
			return;
		}

		ErrorText = null;
		if (RefuseShareLinks(lease))
		{
			return;
		}

		var features = await _licenseEntitlements.GetAsync(CancellationToken.None);
		await ShowShareLink.Handle(ShareLinkViewModel.ForDownload(
			lease.FileSystem, Connection.Name, files, features.CanCustomizeShareLinks,
			_shareLinkHistory, _timeProvider));
	}

	/// <summary>Lets someone without the app drop files into this folder — Pro, and never a snapshot.</summary>
	private async Task CreateUploadLinkAsync()
	{
		// UploadLinkDirectory returns either a single selected live folder or the current path.
		var directory = UploadLinkDirectory();
		if (directory is null || _lease is not { } lease)
		{
			return;
		}

		ErrorText = null;
		if (RefuseShareLinks(lease))
		{
			return;
		}

		var features = await _licenseEntitlements.GetAsync(CancellationToken.None);
		await ShowShareLink.Handle(ShareLinkViewModel.ForUpload(
			lease.FileSystem, Connection.Name, directory, features.CanCustomizeShareLinks,
			_shareLinkHistory, _timeProvider));
	}

	/// <summary>A share link would put someone else in possession of plaintext the user deliberately encrypted.</summary>
	private bool RefuseShareLinks(RemoteFileSystemLease lease)
	{
		// The decision rests on the leased file system's Encrypted feature flag, not on the
		// connection summary.
		if (!lease.FileSystem.Features.HasFlag(FileSystemFeatures.Encrypted))
		{
			return false;
		}

		ErrorText = Strings.EncryptedShareLinks;
		return true;
	}

	/// <summary>The current folder — or a selected folder, which uploads land beneath rather than beside.</summary>
	private string UploadLinkDirectory()
		=> SelectedEntries is [{ IsDirectory: true, IsDeleted: false } folder] ? folder.Entry.Path : CurrentPath;

	// S3-compatible URIs follow what S3 tooling expects: bucket first, key after, folders with a trailing slash.
	internal static string ToS3Uri(BucketConnectionSummary connection, FileSystemEntry entry)
	{
		// File servers have no bucket layout — the path is the remote address itself.
		if (FileServers.IsFileServer(connection.Provider))
		{
			// The Copy URI label switches to an address for these providers as well, through
			// CopyUriLabel.
			return ToServerAddress(connection, entry);
		}

		var path = entry.Path.TrimStart('/');
		var bucket = connection.BucketName;
		if (string.IsNullOrWhiteSpace(bucket))
		{
			// Account connections carry the bucket as the first path segment. For example,
			// "/photos/2020/x.jpg" gives bucket "photos" and path "2020/x.jpg".
			var separator = path.IndexOf('/');
			bucket = separator < 0 ? path : path[..separator];
			path = separator < 0 ? "" : path[(separator + 1)..];
		}

		var key = connection.RootPrefix + path;
		return key.Length == 0 ? $"s3://{bucket}/" : $"s3://{bucket}/{key}{(entry.IsDirectory ? "/" : "")}";
	}

	/// <summary>The remote address a file server's Copy URI yields — with the server's scheme and authority.</summary>
	internal static string ToServerAddress(BucketConnectionSummary connection, FileSystemEntry entry)
	{
		// Concatenating the path onto the endpoint would mangle the port into it.
		var path = string.Join('/', entry.Path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString));
		var root = connection.Endpoint.TrimEnd('/');
		var uri = path.Length == 0 ? root + "/" : root + "/" + path;
		// The root directory already ends in "/", so only non-empty directory paths get the extra
		// slash.
		return entry.IsDirectory && path.Length > 0 ? uri + "/" : uri;
	}

	private async Task ShowBucketSettingsAsync()
	{
		// Nothing opens without a bucket to configure or a connected lease.
		if (BucketRoot() is not { } bucket || _lease is not { } lease)
		{
			return;
		}

		ErrorText = null;
		var features = await _licenseEntitlements.GetAsync(CancellationToken.None);
		// For accounts the name is the bucket segment, so "/photos" becomes "photos". Otherwise it
		// is the bucket name, or the connection name when that is null.
		var account = IsAccountConnection ? bucket.Trim('/') : Connection.BucketName ?? Connection.Name;
		var settings = new BucketSettingsViewModel(
			lease.FileSystem, bucket, account, features.CanManageVersions, DialogService);
		try
		{
			await ShowBucketSettings.Handle(settings);
		}
		finally
		{
			// Disposed in finally, so the settings view model is released even if the dialog
			// throws.
			settings?.Dispose();
		}
	}

	private async Task PickPointInTimeAsync()
	{
		ErrorText = null;
		var features = await _licenseEntitlements.GetAsync(CancellationToken.None);
		if (!features.CanBrowsePointInTime)
		{
			ErrorText = string.Format(Strings.PointInTimeLicense, LicenseFeatures.ActivationHint);
			return;
		}

		// The picker starts at the local current time from the injected clock.
		var picker = new PointInTimeViewModel(_timeProvider.GetLocalNow());
		try
		{
			var chosen = await PickPointInTime.Handle(picker);
			if (chosen is { } pointInTime)
			{
				// The event fires only when a time was chosen. This pane never switches itself to
				// a snapshot; listeners open another pane.
				PointInTimeRequested?.Invoke(this, pointInTime);
			}
		}
		finally
		{
			picker?.Dispose();
		}
	}

	/// <summary>The bucket an account connection is standing in, from whatever it has selected.</summary>
	private string? BucketRoot()
	{
		if (!IsAccountConnection)
		{
			// Non-account connections are always in one bucket, so its root stands in for the
			// bucket.
			return "/";
		}

		// Splitting an empty string still yields one empty segment, so the first segment's length
		// is what tells the bucket list apart. For example, "/photos/2020" gives "/photos".
		var inBucket = CurrentPath.Trim('/').Split('/');
		if (inBucket.Length > 0 && inBucket[0].Length > 0)
		{
			return "/" + inBucket[0];
		}

		// On the bucket list, a single selected bucket is used. Otherwise this returns null, which
		// disables Bucket settings.
		return SelectedEntries is [{ IsDirectory: true } folder] ? folder.Entry.Path : null;
	}

	private Task ShowSelectedVersionHistoryAsync()
		=> SelectedEntry is { IsDirectory: false } selected ? ShowVersionHistoryAsync(selected.Entry) : Task.CompletedTask;

	private async Task ShowVersionHistoryAsync(FileSystemEntry file)
	{
		if (_lease is not { } lease)
		{
			return;
		}

		ErrorText = null;
		var features = await _licenseEntitlements.GetAsync(CancellationToken.None);
		bool hasChanges;
		// HasChanges is read before the history view model is disposed at the end of the using
		// block.
		using (var history = new VersionHistoryViewModel(
			lease.FileSystem, file, DescribeLocation(file), features.CanManageVersions, DialogService))
		{
			await ShowVersionHistory.Handle(history);
			hasChanges = history.HasChanges;
		}

		// Restoring or deleting a version changes what this folder holds now.
		if (hasChanges && IsReady && !IsBusy)
		{
			await RunAsync(null, ReloadAsync);
		}
	}

	private async Task RestoreSelectedAsync()
	{
		var deleted = SelectedEntries
			.Where(entry => entry.IsDeleted)
			.Select(entry => entry.Entry)
			.ToList();
		if (deleted.Count == 0)
		{
			return;
		}

		ErrorText = null;
		var features = await _licenseEntitlements.GetAsync(CancellationToken.None);
		// The license is checked after the selection, so an empty selection returns without a
		// lookup.
		if (!features.CanManageVersions)
		{
			ErrorText = string.Format(Strings.RestoreLicense, LicenseFeatures.ActivationHint);
			return;
		}

		// Captured now, because the user may navigate before the queued operations finish.
		var directory = CurrentPath;
		foreach (var entry in deleted)
		{
			// Lease per operation, not per pane — restoring a whole folder can take minutes, and
			// holding the pane's single session for that long would start to look like a hang.
			Operations.Enqueue(OperationKind.Restore, Connection.Name + ":" + entry.Path, Strings.Restored,
				_ => Task.FromResult(0L),
				async (operation, _) =>
				{
					// Each queued restore gets its own lease, released in finally on success,
					// failure or cancellation.
					var lease = await _acquire(operation.CancellationToken);
					try
					{
						// Turns each reported count into a pluralised message on the operation.
						var progress = new Progress<int>(count =>
							operation.ReportMessage(Plural.Format(count, Strings.RestoredItems_One,
								Strings.RestoredItems_Few, Strings.RestoredItems_Many)));
						await lease.FileSystem.RestoreDeletedAsync(entry.Path, entry.IsDirectory,
							progress, operation.CancellationToken);
					}
					finally
					{
						await lease.DisposeAsync();
					}
				},
				// Refresh the pane on success.
				() => ReloadIfShowingAsync(directory));
		}
	}

	protected override void EnqueueDelete(IReadOnlyList<BrowserEntryViewModel> entries)
	{
		// Captured at enqueue time for the same reason as in RestoreSelectedAsync. Each entry
		// becomes its own queued operation with its own lease.
		var directory = CurrentPath;
		foreach (var entry in entries)
		{
			var file = entry.Entry;
			Operations.Enqueue(OperationKind.Delete, Connection.Name + ":" + file.Path, Strings.Deleted,
				_ => Task.FromResult(0L),
				async (operation, _) =>
				{
					var lease = await _acquire(operation.CancellationToken);
					try
					{
						await _transfers.DeleteAsync(lease.FileSystem, file, operation.CancellationToken);
					}
					finally
					{
						await lease.DisposeAsync();
					}
				},
				() => ReloadIfShowingAsync(directory));
		}
	}

	private async Task ConnectAsync()
	{
		await RunAsync(string.Format(Strings.ConnectingTo, Title), async cancellationToken =>
		{
			// Acquisition may outlast the tab, so _isClosed is checked only after the await.
			var lease = await _acquire(cancellationToken);
			if (_isClosed)
			{
				// The tab closed while connecting — do not keep the lease alive.
				await lease.DisposeAsync();
				return;
			}

			_lease = lease;
			// The license is consulted only for live encrypted connections that came back
			// read-only. Snapshots are read-only anyway.
			if (Connection.IsEncrypted && !IsSnapshot && lease.FileSystem.IsReadOnly)
			{
				var features = await _licenseEntitlements.GetAsync(CancellationToken.None);
				_isEncryptedReadOnly = !features.CanWriteEncrypted;
				// Banner and ShowWriteProBadge are computed properties, so their change
				// notifications are raised by hand.
				this.RaisePropertyChanged(nameof(Banner));
				this.RaisePropertyChanged(nameof(ShowWriteProBadge));
			}
			// IsReady is set after _isEncryptedReadOnly, so the command checks that fire on
			// IsReady already see the final flag.
			IsReady = true;
			await LoadDirectoryAsync("/", cancellationToken);
		});
	}

	private async Task EditPermissionsAsync()
	{
		var selected = SelectedEntry;
		// Same guards as the can-execute stream, re-checked at run time. The license flag goes to
		// the dialog as CanEditObjectProperties.
		if (selected is null || selected.IsDirectory || _lease is not { } lease)
		{
			return;
		}

		ErrorText = null;
		var features = await _licenseEntitlements.GetAsync(CancellationToken.None);
		await ShowPermissions.Handle(new PermissionsViewModel(
			lease.FileSystem, selected.Entry, features.CanEditObjectProperties));
	}

	private async Task EditMetadataAsync()
	{
		var selected = SelectedEntry;
		if (selected is null || selected.IsDirectory || _lease is not { } lease)
		{
			return;
		}

		ErrorText = null;
		var features = await _licenseEntitlements.GetAsync(CancellationToken.None);
		await ShowMetadata.Handle(new MetadataViewModel(
			lease.FileSystem, selected.Entry, features.CanEditObjectProperties));
	}

	internal static string CreateTemporaryPath(string name, string? owner = null)
		=> TemporaryOpenFiles.Create(name, owner);

	/// <summary>
	/// Converted to local time and formatted with the invariant culture at minute precision in
	/// 24-hour form, so titles and banners read the same under every culture.
	/// </summary>
	internal static string FormatPointInTime(DateTimeOffset pointInTime)
		=> pointInTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

	/// <summary>
	/// Throws InvalidOperationException with the not-connected message before ConnectAsync succeeds
	/// or after CloseAsync.
	/// </summary>
	private IBucketFileSystem RequireFileSystem()
		=> _lease?.FileSystem ?? throw new InvalidOperationException(Strings.NotConnected);
}
