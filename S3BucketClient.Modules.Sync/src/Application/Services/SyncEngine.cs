using S3BucketClient.Modules.Sync.Domain.Planning;
using Microsoft.Extensions.Logging;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.Sync.Application.Abstractions;
using S3BucketClient.Modules.Sync.Application.DTO;
using S3BucketClient.Modules.Sync.Domain.Entities;
using S3BucketClient.Modules.Sync.Domain.Services;
using S3BucketClient.Modules.Sync.Domain.ValueObjects;
using S3BucketClient.Modules.Sync.Resources;

namespace S3BucketClient.Modules.Sync.Application.Services;

/// <summary>Builds previews and executes synchronizations with an open, read-only-aware connection.</summary>
public sealed class SyncEngine
{
	private readonly IBucketFileSystemFactory fileSystems;
	private readonly ILocalFileTreeFactory trees;
	private readonly ISyncStateStore state;
	private readonly IConflictStore conflicts;
	private readonly TimeProvider time;
	private readonly SyncOptions options;
	private readonly ILogger<SyncEngine> logger;
	private readonly SyncPlanner _planner;

	public SyncEngine(IBucketFileSystemFactory fileSystems, ILocalFileTreeFactory trees, ISyncStateStore state,
		IConflictStore conflicts, TimeProvider time, SyncOptions options, ILogger<SyncEngine> logger)
	{
		this.fileSystems = fileSystems;
		this.trees = trees;
		this.state = state;
		this.conflicts = conflicts;
		this.time = time;
		this.options = options;
		this.logger = logger;
		_planner = new SyncPlanner();
	}

	/// <summary>Scans both sides without contacting the remote beyond listing, and plans the run.</summary>
	public async Task<SyncPlan> PreviewAsync(SyncJob job, CancellationToken cancellationToken)
	{
		// A preview only lists, so a read-only connection is enough.
		await using var fileSystem = await OpenAsync(job, readOnly: true, cancellationToken);
		return await BuildPlanAsync(job, trees.Create(job.LocalPath),
			new RemoteSide(fileSystem, job.RemotePath), cancellationToken);
	}

	/// <summary>
	/// Synchronizes one job. Plans first unless a prebuilt preview is supplied, then asks for
	/// confirmation when deletions cross the threshold, then executes every approved action.
	/// </summary>
	public async Task<EngineResult> RunAsync(SyncJob job, SyncRunRequest request, SyncProgress progress,
		CancellationToken cancellationToken)
	{
		// Preview mode never writes, so it does not violate a read-only remote; every other
		// mode changes something and must refuse up front instead of failing mid-run.
		var needsRemoteWrite = SyncModes.WritesRemote(job.Mode);
		await using var fileSystem = await OpenAsync(job, readOnly: !needsRemoteWrite, cancellationToken);
		if (needsRemoteWrite && fileSystem.IsReadOnly)
		{
			throw new SyncException(SyncFailure.RemoteReadOnly,
				string.Format(Strings.RemoteReadOnly, S3BucketClient.Modules.Licensing.Contracts.LicenseFeatures.ActivationHint));
		}

		var tree = trees.Create(job.LocalPath);
		var remote = new RemoteSide(fileSystem, job.RemotePath);
		// A supplied plan is executed as-is, so a run approved after an AwaitingApproval result
		// performs exactly the actions that were shown.
		var plan = request.Plan ?? await BuildPlanAsync(job, tree, remote, cancellationToken);

		// ApproveDeletions bypasses the threshold. Otherwise the plan is returned unexecuted so
		// the caller can confirm and rerun with it.
		if (!request.ApproveDeletions && plan.ExceedsDeleteThreshold(job.DeleteThresholdPercent, job.DeleteThresholdCount))
		{
			return new EngineResult(SyncRunOutcome.AwaitingApproval, plan, null,
				string.Format(Strings.DeleteThresholdExceeded, plan.DeleteFileCount));
		}

		var executor = new SyncExecutor(new SyncSession(job, tree, remote, state, conflicts, time, options), progress);
		// SkippedIds wins over SkippedKeys. Keys are translated into the ids of this plan's
		// actions, and keys with no matching action are ignored.
		IReadOnlySet<int>? skipped = request.SkippedIds
									 ?? (request.SkippedKeys is null ? null
										 : plan.Actions.Where(action => request.SkippedKeys.Contains(action.Key))
											 .Select(action => action.Id).ToHashSet());
		var result = await executor.ExecuteAsync(plan, skipped, cancellationToken);
		// Any error outranks warnings, so a run with both is reported as Failed.
		var outcome = result.Errors.Count > 0 ? SyncRunOutcome.Failed
			: result.Warnings.Count > 0 ? SyncRunOutcome.SuccessWithWarnings
			: SyncRunOutcome.Success;
		return new EngineResult(outcome, plan, result, null);
	}

	/// <summary>
	/// Applies a conflict choice: the chosen side is propagated (uploaded to S3 or copied over
	/// the local file) and the conflict is cleared.
	/// </summary>
	public async Task ResolveConflictAsync(SyncJob job, string path, ConflictResolution choice,
		CancellationToken cancellationToken)
	{
		await using var fileSystem = await OpenAsync(job, readOnly: false, cancellationToken);
		// Resolution is refused on a read-only remote whatever the choice.
		if (fileSystem.IsReadOnly)
		{
			throw new SyncException(SyncFailure.RemoteReadOnly,
				string.Format(Strings.RemoteReadOnly, S3BucketClient.Modules.Licensing.Contracts.LicenseFeatures.ActivationHint));
		}

		var tree = trees.Create(job.LocalPath);
		var remote = new RemoteSide(fileSystem, job.RemotePath);
		var local = await tree.StatAsync(path, cancellationToken);
		var remoteEntry = await remote.StatAsync(path, cancellationToken);
		// This returns when the side the choice depends on is gone. It also always returns when
		// both sides are missing.
		if (local is null && choice != ConflictResolution.RemoteWins
			|| remoteEntry is null && choice != ConflictResolution.LocalWins)
		{
			// The pending side changed or vanished since the conflict was recorded; nothing to do.
			await conflicts.RemoveAsync(job.Id, path, cancellationToken);
			return;
		}

		var executor = new SyncExecutor(new SyncSession(job, tree, remote, state, conflicts, time, options),
			new SyncProgress());
		// Three shapes reach here. With both sides present, a Conflict action carries the choice;
		// a keep-both choice sums both sizes, e.g. 10 + 20 = 30 bytes. With only the local file,
		// the check above lets only LocalWins through, so it becomes an upload. With only the
		// remote file, it becomes a RemoteWins download. remoteEntry is non-null in that last
		// branch because the check returns whenever both sides are missing.
		var action = local is not null && remoteEntry is not null
			? new SyncAction(0, SyncActionKind.Conflict, path, IsDirectory: false,
				Size: choice == ConflictResolution.LocalWins ? local.Size
					: choice == ConflictResolution.RemoteWins ? remoteEntry.Size
					: local.Size + remoteEntry.Size,
				SyncReason.BothChanged, local, remoteEntry, choice)
			: local is not null
				? new(0, SyncActionKind.Upload, path, IsDirectory: false, Size: local.Size,
					SyncReason.RestoredAfterDeletion, local, null)
				: new SyncAction(0, SyncActionKind.Download, path, IsDirectory: false, Size: remoteEntry!.Size,
					SyncReason.RestoredAfterDeletion, null, remoteEntry);
		await executor.ExecuteSingleAsync(action, cancellationToken);
		// The conflict is cleared only after the action completes, so a throwing execution leaves
		// it recorded for another attempt.
		await conflicts.RemoveAsync(job.Id, path, cancellationToken);
	}

	/// <summary>
	/// Downloads the remote side of a conflicting file to a temporary path for a side-by-side
	/// comparison, returning that path so the UI can delete it afterwards.
	/// </summary>
	public async Task<string> DownloadRemoteCopyAsync(SyncJob job, string path, string temporaryDirectory,
		CancellationToken cancellationToken)
	{
		await using var fileSystem = await OpenAsync(job, readOnly: true, cancellationToken);
		var remote = new RemoteSide(fileSystem, job.RemotePath);
		// CreateDirectory does nothing when the directory already exists.
		Directory.CreateDirectory(temporaryDirectory);
		// Only the file name is kept, so the copy lands directly in the temporary directory
		// without the path's folders.
		var target = Path.Combine(temporaryDirectory, Path.GetFileName(path));
		await fileSystem.DownloadFileAsync(remote.Absolute(path), target, progress: null, cancellationToken);
		return target;
	}

	/// <summary>Opens the job's saved connection, read-only when no writes are needed.</summary>
	public async Task<IBucketFileSystem> OpenAsync(SyncJob job, bool readOnly, CancellationToken cancellationToken)
	{
		// An empty GUID is rejected the same way as one that cannot be parsed.
		if (!Guid.TryParse(job.ConnectionId, out var guid) || guid == Guid.Empty)
		{
			throw new SyncException(SyncFailure.Other, Strings.ConnectionMissing);
		}

		return await fileSystems.OpenAsync(BucketConnectionId.From(guid), readOnly, cancellationToken);
	}

	/// <summary>Builds the scan filter from a job's exclusion settings.</summary>
	public static ScanFilter CreateFilter(SyncJob job) => new(
		new ExclusionMatcher(ExclusionSets.Expand(job.ExcludeSets, job.ExcludePatterns), job.ExcludeCaseSensitive),
		job.MaxFileSizeBytes,
		job.SkipHiddenFiles);

	private async Task<SyncPlan> BuildPlanAsync(SyncJob job, ILocalFileTree tree, RemoteSide remote,
		CancellationToken cancellationToken)
	{
		// The local root is checked first, so a missing local folder is reported without depending
		// on the remote.
		if (!await tree.RootExistsAsync(cancellationToken))
		{
			throw new SyncException(SyncFailure.LocalRootMissing,
				string.Format(Strings.LocalRootMissing, job.LocalPath));
		}

		if (!await remote.RootExistsAsync(cancellationToken))
		{
			throw new SyncException(SyncFailure.RemoteRootMissing,
				string.Format(Strings.RemoteRootMissing, remote.Root));
		}

		var filter = CreateFilter(job);
		// At least four workers are used even when Parallelism is lower: 2 gives 4, 8 gives 8.
		var workers = Math.Max(job.Parallelism, 4);

		// Both trees and the prior-state snapshot load concurrently; no comparison starts before
		// every input is in hand, which is what keeps the plan deterministic.
		var localTask = SyncScanner.ScanAsync(new LocalSide(tree), filter, workers, cancellationToken);
		var remoteTask = SyncScanner.ScanAsync(remote, filter, workers, cancellationToken);
		var stateTask = state.LoadAsync(job.Id, cancellationToken);
		// If any input task faults, WhenAll throws before planning, and the awaits below only
		// unwrap tasks that have already completed.
		await Task.WhenAll(localTask, remoteTask, stateTask);

		var localScan = await localTask;
		var remoteScan = await remoteTask;
		var plan = await _planner.PlanAsync(
			new PlanInput(job.Mode, job.ConflictPolicy, localScan.Entries, remoteScan.Entries, await stateTask,
				job.ExactCompare, localScan.Excluded + remoteScan.Excluded,
				new ContentComparer(tree, remote)),
			cancellationToken);

		// Guard against the destructive case where one side enumerated as empty while the other
		// still holds data: deleting it all would be almost never intended, and the threshold
		// prompt alone can be confirmed away. Abort instead of planning the wipe.
		if (plan.Actions.Any(action => action.Kind == SyncActionKind.DeleteRemote && !action.IsDirectory) && plan.LocalFiles == 0)
		{
			logger.LogWarning("Sync job {Job} would delete remote files while the local side is empty; aborting.", job.Name);
			throw new SyncException(SyncFailure.SideEmpty, string.Format(Strings.LocalSideEmpty, job.LocalPath));
		}

		// This mirrors the remote guard. Directory deletions alone never trip either guard, only
		// file deletions do.
		if (plan.Actions.Any(action => action.Kind == SyncActionKind.DeleteLocal && !action.IsDirectory) && plan.RemoteFiles == 0)
		{
			logger.LogWarning("Sync job {Job} would delete local files while the remote side is empty; aborting.", job.Name);
			throw new SyncException(SyncFailure.SideEmpty, string.Format(Strings.RemoteSideEmpty, remote.Root));
		}

		return plan;
	}

	/// <summary>
	/// Decides whether two same-sized files differ by MD5, as an optional exact-comparison mode.
	/// When the file has no MD5 ETag (multipart or KMS-encrypted objects) no constant answer is
	/// sound, so the planner keeps its metadata heuristic instead.
	/// </summary>
	private sealed class ContentComparer(ILocalFileTree tree, RemoteSide remote) : IContentComparer
	{
		public async Task<bool?> AreIdenticalAsync(string path, TreeEntry local, TreeEntry remoteEntry,
			CancellationToken cancellationToken)
		{
			var checksum = await remote.FileSystem.GetChecksumAsync(remote.Absolute(path), cancellationToken);
			// The algorithm name is matched ordinally. Any other algorithm returns null so the
			// planner falls back to metadata.
			if (checksum is null || !string.Equals(checksum.Algorithm, "md5", StringComparison.Ordinal))
			{
				return null;
			}

			try
			{
				var localHex = await tree.ComputeMd5Async(path, cancellationToken);
				// The hex strings are compared case-insensitively because either side may use
				// upper- or lower-case digits.
				return string.Equals(localHex, checksum.Hex, StringComparison.OrdinalIgnoreCase);
			}
			catch (IOException)
			{
				// An unreadable local file yields "unknown" rather than failing the whole plan.
				return null;
			}
		}
	}
}

/// <summary>Holds an open connection and the resolved context for executing actions.</summary>
public sealed class SyncSession(SyncJob job, ILocalFileTree tree, RemoteSide remote, ISyncStateStore state,
	IConflictStore conflicts, TimeProvider time, SyncOptions options)
{
	public SyncJob Job { get; } = job;
	public ILocalFileTree Tree { get; } = tree;
	public RemoteSide Remote { get; } = remote;
	public ISyncStateStore State { get; } = state;
	public IConflictStore Conflicts { get; } = conflicts;
	public TimeProvider Time { get; } = time;
	public SyncOptions Options { get; } = options;
}
