/*
 * Manages the local caches and the metadata registry for files kept on tape. Writes feed the
 * content cache and the storage-metadata registry as they happen, and Open reads through the
 * content cache. Anything neither path captured is found by scanning the file tree with
 * scanCatalogFiles and read back by a background backfill, which groups files by tape and runs one
 * tape per drive, then runs the data backfill when asked to. The copy catalog joins the same scan
 * with the registry. A separate header-repair job finds .he4 resources missing next to their .fo4
 * and recreates them through the provider's own Create and Release. Each job is a singleton
 * guarded by its own lock and reports progress through a mutable job object.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using NLog;
using Tmds.Fuse;
using Tmds.Linux;
using ZoneTree;
using static Tmds.Linux.LibC;
using ZalreLor.Cache;
using ZalreLor.Copies;
using ZalreLor.Integrity;
using ZalreLor.Library;
using ZalreLor.Reclamation;
using ZalreLor.Scheduling;

namespace ZalreLor;

public partial class FilesystemProvider : IFilesystemProvider, Tmds.Fuse.IFuseFileSystem, IDisposable
{
	// Observability for the tape-local metadata cache.
	private readonly MetadataContentCache _contentCache;
	/// <summary>
	/// Updated with Interlocked.Increment and read with Interlocked.Read, so the 64-bit counts stay
	/// consistent under concurrent opens.
	/// </summary>
	private long _contentCacheHits;
	private long _contentCacheMisses;
	public long ContentCacheHits => Interlocked.Read(ref _contentCacheHits);
	public long ContentCacheMisses => Interlocked.Read(ref _contentCacheMisses);

	private readonly StorageMetadataStore _storageMetadata;

	// The one running metadata backfill, if any.
	private MetadataBackfillJob? _backfillJob;

	// Largest resource that is read into memory for metadata parsing or caching.
	private const long MaxMetadataBytes = 512L * 1024 * 1024;

	// The one running header-repair job, if any.
	private HeaderRepairJob? _headerRepairJob;

	private long _nodeId;
	private readonly ITapeLibraryController _controller;
	private readonly DirectoryInfo _temporaryDirectory;
	private readonly IZoneTree<string, FileNode> _fileSystemTree;
	private readonly Task _readWriteTask;
	private readonly FileDescriptorStore _fileDescriptorStore;
	private readonly Task _descriptorFlushTask;
	private readonly TapeInventoryCacheStore _inventoryCache;
	private readonly TombstoneStore _tombstones;
	private const string LockPathPrefix = "/locks/";
	/// <summary>
	/// allocateFileHandle increments before returning, so the first handle handed out is 1.
	/// </summary>
	private long _nextFileHandle;
	private readonly TapeWorkQueue _taskQueue;
	private readonly Task _localWorkerTask;
	private readonly DirectoryInfo _dataStaging;
	private const string StagingTempSuffix = ".tmp";

	// Whole-file data cache and its counters.
	private readonly MetadataContentCache _dataCache;
	private long _dataCacheHits;
	private long _dataCacheMisses;

	private readonly IntegrityStateStore _integrityState;
	private long _startBlocksCapturedOnWrite;
	private long _startBlocksMissingOnWrite;
	private long _startBlocksRecordedOnScan;
	private long _scanMountsReadOnly;
	private long _scanMountsReadWrite;
	private long _prefetchedFiles;
	private readonly ReclamationStateStore _reclamationState;
	private ReclamationJob? _reclamationJob;
	private ScrubJob? _scrubJob;

	/// <summary>Serves an Open from the tape-local metadata cache, populating it on a miss.</summary>
	/// <remarks>
	/// Only files the cache accepts qualify. A miss reads the whole file from tape and caches it only
	/// when its length matches the tree's Size; a successful read also starts a prefetch.
	/// </remarks>
	private byte[]? readThroughContentCache(string pathStr, FileNode node)
	{
		// A TapeId of 0 marks an entry that has not reached a tape, and a partial descriptor is
		// not the file's whole content. Null tells the caller to read the file the normal way.
		if (node.TapeId == 0 || node.IsPartialFileDescriptor || !_contentCache.IsCacheable(pathStr, node.Size))
		{
			return null;
		}

		// The tape basename comes from the node's full path.
		if (!_nodeToPath.TryGetValue(node.NodeId, out string? fullPath))
		{
			// Without a recorded full path the tape basename cannot be derived, so the cache is
			// bypassed.
			return null;
		}
		string basename = Path.GetFileName(fullPath);

		// The recorded SHA-256, or null when the descriptor store has no entry, goes to both
		// TryGet and Put so the hit check and the stored entry use the same expectation.
		string? expectedSha256 = _fileDescriptorStore.GetEntry(basename)?.Sha256;
		if (_contentCache.TryGet(basename, node.Size, expectedSha256, out var cached))
		{
			Interlocked.Increment(ref _contentCacheHits);
			Log.Debug("Open: {Path} served from the metadata cache ({Basename})", pathStr, basename);
			return cached;
		}
		Interlocked.Increment(ref _contentCacheMisses);

		try
		{
			// This blocks the calling FUSE thread for the whole tape read and cannot be cancelled.
			// A read larger than MaxMetadataBytes throws inside readTapeFileAsync and ends in the
			// catch below, which returns null.
			byte[] data = readTapeFileAsync(node.TapeId, basename, CancellationToken.None).GetAwaiter().GetResult();
			// Only a whole, unchanged file is cacheable; a mismatch means the tree and the tape disagree.
			if (data.Length != node.Size)
			{
				Log.Warn("Open: {Path} read {Actual} bytes from tape, the tree says {Expected} — not cached",
					pathStr, data.Length, node.Size);
				return null;
			}
			// When the cache declines the bytes, they are dropped and null is returned, so the
			// Open falls back to the direct path and no prefetch starts.
			if (!_contentCache.Put(basename, data, expectedSha256))
			{
				return null;
			}
			// A prefetch starts only after a miss was filled successfully, never on a hit.
			startPrefetch(pathStr);
			return data;
		}
		catch (Exception ex)
		{
			Log.Warn(ex, "Open: reading {Path} ({Basename}) for the metadata cache failed — reading it directly",
				pathStr, basename);
			return null;
		}
	}

	/// <summary>
	/// Captures the content of a written file into the tape-local content cache, so that it does not
	/// have to be read back from tape later. Partial file descriptors and non-seekable streams are skipped.
	/// </summary>
	private void captureMetadataContent(ReadWriteTask task, string basename, string sha256)
	{
		try
		{
			// A completed relocation supersedes the task's own path and partial flag, as in
			// captureStorageMetadata.
			string logicalPath = task.RelocatedDescriptor?.Path ?? task.Path;
			bool isPartialDescriptor = task.RelocatedDescriptor?.IsPartialFileDescriptor
				?? task.IsPartialFileDescriptor;
			// CanSeek is tested first because Length and Seek are not supported on non-seekable
			// streams. Short-circuit order keeps Length from being touched.
			if (isPartialDescriptor || !task.DataStream.CanSeek
				|| !_contentCache.IsCacheable(logicalPath, task.DataStream.Length))
			{
				return;
			}
			// The whole stream is buffered. Its size is bounded here only by what IsCacheable
			// accepts.
			byte[] full = new byte[task.DataStream.Length];
			// Rewinds before reading, so the stream's current position does not matter.
			// captureStorageMetadata rewinds again on its own, so the order of the two captures is
			// free.
			task.DataStream.Seek(0, SeekOrigin.Begin);
			task.DataStream.ReadExactly(full);
			// The result of Put is not checked. Only exceptions are logged, and a file left
			// uncached is picked up later by needsContentCache in the backfill.
			_contentCache.Put(basename, full, sha256);
		}
		catch (Exception ex)
		{
			Log.Warn(ex, "captureMetadataContent: could not cache {Path} ({Basename})", task.Path, basename);
		}
	}

	/// <summary>Whether backfill should still read <paramref name="file"/> from tape to complete its
	/// tape-local content cache. Partial descriptors are never included.</summary>
	private bool needsContentCache(ScannedFile file) => !file.IsPartDescriptor
		&& _contentCache.IsCacheable(file.File.LogicalPath, file.File.Size)
		&& !_contentCache.Contains(file.Basename);

	/// <summary>Drops cache entries for files that are gone from the catalog.</summary>
	private void pruneContentCache()
	{
		try
		{
			// Liveness is by basename alone. If /a/x.fo4 is deleted and no other path ends in
			// x.fo4, its content-cache entry, data-cache entry and staged data are all dropped.
			// Two paths that share a basename keep each other's entries alive.
			var live = new HashSet<string>(_nodeToPath.Values.Select(Path.GetFileName), StringComparer.Ordinal);
			_contentCache.Prune(live.Contains);
			_dataCache.Prune(live.Contains);
			pruneDataStaging(live.Contains);
		}
		catch (Exception ex)
		{
			// Pruning is best effort. A failure is logged, and the caches keep their stale entries
			// until the next call.
			Log.Warn(ex, "pruneContentCache failed");
		}
	}

	// ── Storage-type metadata registry ────────────────────────────────────────────────────────────

	/// <summary>
	/// Parses a just-written transfer buffer into the metadata registry: partial file descriptors
	/// and storage-type resources. Whatever cannot be captured here is left to the tape-side backfill.
	/// </summary>
	private void captureStorageMetadata(ReadWriteTask task, string basename)
	{
		try
		{
			// A completed relocation makes the logical path and partial flag those of the relocated descriptor.
			string logicalPath = task.RelocatedDescriptor?.Path ?? task.Path;
			bool isPartialDescriptor = task.RelocatedDescriptor?.IsPartialFileDescriptor
				?? task.IsPartialFileDescriptor;

			// Only file descriptors and storage-type resources are parsed.
			if (!isPartialDescriptor && StorageMetadataStore.NeededKind(logicalPath) is null)
			{
				// Ordinary files with no needed metadata kind are not parsed at all.
				return;
			}
			// Such files are left to the backfill. readTapeFileAsync applies the same
			// MaxMetadataBytes limit there, so an oversized file fails in the backfill as well.
			if (!task.DataStream.CanSeek || task.DataStream.Length > MaxMetadataBytes)
			{
				return;
			}

			byte[] full = new byte[task.DataStream.Length];
			task.DataStream.Seek(0, SeekOrigin.Begin);
			task.DataStream.ReadExactly(full);
			// Parse may return null. Nothing is then registered, and missingMetadata keeps listing
			// the file for backfill.
			var entry = StorageMetadataStore.Parse(basename, logicalPath,
				isPartialDescriptor: isPartialDescriptor, full);
			if (entry is not null)
			{
				_storageMetadata.Put(entry);
			}
		}
		catch (Exception ex)
		{
			Log.Warn(ex, "captureStorageMetadata: could not capture metadata of {Path} ({Basename}) — backfill will read it",
				task.Path, basename);
		}
	}

	/// <summary>Every storage resource file in the catalog, with the tapes it can be read from.</summary>
	/// <remarks>
	/// A part descriptor's source tapes also include the tapes of each of its parts; when any tape
	/// is unknown, the row is marked as not having all its source tapes available.
	/// </remarks>
	private List<ScannedFile> scanCatalogFiles()
	{
		// Maps a TapeId to its label. A tape without a label makes a file's source tapes
		// incomplete.
		var labels = GetTapeLabels();
		var files = new List<ScannedFile>();
		// Copy the live entries before querying anything else while walking the tree.
		var liveEntries = new List<(string Path, FileNode Node)>();
		using (var it = _fileSystemTree.CreateIterator())
		{
			while (it.Next())
			{
				liveEntries.Add((it.CurrentKey, it.CurrentValue));
			}
		}
		foreach (var (logicalPath, info) in liveEntries)
		{
			// Skips directories, entries whose TapeId is 0 or uint.MaxValue, lock paths and
			// anything under /virtual_tape_directory/.
			if (info.IsDir || info.TapeId is 0 or uint.MaxValue || isLockPath(logicalPath)
				|| logicalPath.StartsWith("/virtual_tape_directory/", StringComparison.Ordinal))
			{
				continue;
			}
			string basename = Path.GetFileName(logicalPath);
			// Only names that StorageResourceName accepts and that have a recorded full path
			// become catalog rows.
			if (StorageResourceName.TryParse(basename, out var resourceName)
				&& _nodeToPath.TryGetValue(info.NodeId, out var fullPath))
			{
				// The basename on tape comes from the node's full path and may differ from the
				// logical basename. It is the key used by the registry, both caches and tape
				// reads.
				string originalBasename = Path.GetFileName(fullPath);
				HashSet<string> sourceTapes = new(StringComparer.Ordinal);
				bool sourceTapesAvailable = true;
				// Example: a descriptor on a tape labelled A with parts on tapes labelled A and B
				// gives {A, B} and available true. If one part is on an unlabelled tape, A and B
				// are still listed but available is false.
				if (labels.TryGetValue(info.TapeId, out string tapeLabel))
				{
					sourceTapes.Add(tapeLabel);
				}
				else
				{
					sourceTapesAvailable = false;
				}
				if (info.IsPartialFileDescriptor)
				{
					// The file's locations are also every part's.
					var parts = _storageMetadata.Get(originalBasename)?.Parts ?? null;
					if (parts is not null)
					{
						foreach (string part in parts)
						{
							// Accept parts recorded with or without the leading slash.
							string absolute = part.StartsWith('/') ? part : "/" + part;
							FileNode partNode;
							if ((TryGetNode(absolute, out partNode) || TryGetNode(part, out partNode))
								&& labels.TryGetValue(partNode.TapeId, out string partLabel))
							{
								sourceTapes.Add(partLabel);
								continue;
							}
							// A part that is gone or unlabelled leaves the locations incomplete.
							sourceTapesAvailable = false;
						}
					}
					else
					{
						sourceTapesAvailable = false;
					}
				}
				// ScannedFile carries the tape basename, tape id and partial flag that backfill
				// and contentKey need.
				files.Add(new ScannedFile(
					new CatalogFile(logicalPath, basename, info.Size, sourceTapes,
						TapesKnown: sourceTapesAvailable),
					originalBasename,
					info.TapeId,
					info.IsPartialFileDescriptor));
			}
		}
		return files;
	}

	/// <summary>
	/// The copy catalog: one CatalogFile per scanned file, with the registered storage metadata
	/// attached where the registry has it.
	/// </summary>
	public CopyCatalogResult GetCopyCatalog()
	{
		var scanned = scanCatalogFiles();
		// Maps each CatalogFile back to its ScannedFile, so the metadata callback can build the
		// right registry key. ToDictionary throws if two rows compare equal.
		var bySource = scanned.ToDictionary(s => s.File);
		// The callback yields null for files the registry does not know yet.
		return CopyCatalog.Build(
			scanned.Select(s => s.File).ToList(),
			file => bySource.TryGetValue(file, out var s) ? _storageMetadata.Get(contentKey(s)) : null);
	}

	/// <summary>The registry key of a file's metadata; a part descriptor's reassembled content has its own key.</summary>
	private static string contentKey(ScannedFile s) => s.IsPartDescriptor ? s.Basename + "#content" : s.Basename;

	/// <summary>The metadata backfill now running, if any.</summary>
	public MetadataBackfillJob? CurrentMetadataBackfill
	{
		// Reading under _backfillLock keeps it consistent with StartMetadataBackfill's
		// check-and-replace.
		get { lock (_backfillLock) return _backfillJob; }
	}

	/// <summary>Files the backfill would still have to read from tape.</summary>
	private List<ScannedFile> missingMetadata()
		=> scanCatalogFiles().Where(s =>
			(s.IsPartDescriptor && _storageMetadata.Get(s.Basename) is null)
			|| (StorageMetadataStore.NeededKind(s.File.LogicalPath) is not null
			    && _storageMetadata.Get(contentKey(s)) is null)
			|| needsContentCache(s))
			.ToList();

	/// <summary>How many catalog files the next backfill sweep would read from tape.</summary>
	public int PendingMetadataCount => missingMetadata().Count;

	/// <summary>How many catalog files still lack their whole content in the data cache.</summary>
	public int PendingDataCount => scanCatalogFiles().Count(needsDataCache);

	/// <summary>Missing data cut at the room left in the cache, newest files first. The second item
	/// is how many files were dropped for that reason.</summary>
	private (List<ScannedFile> Files, int Skipped) missingData()
	{
		// Newest first by the timestamp parsed from the basename. Names with no timestamp map to 0
		// and sort last.
		var ordered = scanCatalogFiles().Where(needsDataCache)
			.OrderByDescending(s => TapeReadOrder.TryParseTimestamp(s.Basename) ?? 0)
			.ToList();
		// The budget is the room left in the data cache, in bytes.
		var budget = _dataCache.MaxTotalBytes - _dataCache.TotalBytes;
		var fits = new List<ScannedFile>();
		foreach (var f in ordered)
		{
			// Each file costs its size plus the cache's per-entry offset.
			long weight = f.File.Size + MetadataContentCache.ContentOffset;
			// This is greedy: a file that does not fit is skipped, but smaller ones after it are
			// still tried. With 1,000 bytes free and files of 600, 500 and 200 bytes plus
			// ContentOffset each, the 600 file fits, the 500 file does not, and the 200 file fits
			// if the remainder allows it.
			if (weight <= budget)
			{
				fits.Add(f);
				budget -= weight;
			}
		}
		// Skipped counts every needed file that did not fit, whatever its size.
		return (fits, ordered.Count - fits.Count);
	}

	/// <summary>
	/// Starts a metadata backfill in the background and, unless told otherwise, a data backfill after
	/// it. Only one runs at a time: a second start returns the running job.
	/// </summary>
	public MetadataBackfillJob StartMetadataBackfill(bool includeData = true)
	{
		lock (_backfillLock)
		{
			// A running job is returned unchanged, and the includeData of this call is ignored.
			if (_backfillJob is { } running && running.FinishedUtc is null)
			{
				return running;
			}
			var job = new MetadataBackfillJob { IncludeData = includeData };
			// Published before the task starts, so CurrentMetadataBackfill sees it at once. A
			// finished job is simply replaced.
			_backfillJob = job;
			// The job runs in the background; the caller gets it back at once.
			_ = Task.Run(() => runBackfillAsync(job));
			return job;
		}
	}

	/// <summary>Asks the running backfill to stop.</summary>
	public bool CancelMetadataBackfill()
	{
		lock (_backfillLock)
		{
			// Matches only a non-null job whose FinishedUtc is still null. No job or a finished
			// job returns false.
			if (_backfillJob is not { FinishedUtc: null } job)
			{
				return false;
			}
			// Cancellation is seen before each file and by Parallel.ForEachAsync. runBackfillAsync
			// then sets Status to "Cancelled".
			job.Cts.Cancel();
			return true;
		}
	}

	private async Task runBackfillAsync(MetadataBackfillJob job)
	{
		var ct = job.Cts.Token;
		try
		{
			// Two rounds at most: after round one reveals the parts, round two parses reassembled files.
			for (int round = 0; round < 2; round++)
			{
				// Rescanned each round, so round two sees parts lists registered in round one.
				// Within a tape, files go oldest timestamp first, and names without a timestamp
				// (long.MaxValue) go last.
				var byTape = missingMetadata()
					.GroupBy(s => s.TapeId)
					.Select(g => g.OrderBy(s => TapeReadOrder.TryParseTimestamp(s.Basename) ?? long.MaxValue).ToList())
					.ToList();
				int roundTotal = byTape.Sum(g => g.Count);
				// Nothing is left to read, so no second round and no empty parallel loop run.
				if (roundTotal == 0)
				{
					break;
				}
				// Workers update the counters concurrently, so they go under the job's lock.
				// Totals add up across rounds, for example 10 + 3 = 13.
				lock (job)
				{
					job.TotalFiles += roundTotal;
				}

				// One tape per configured drive at a time.
				await Parallel.ForEachAsync(byTape, new ParallelOptions
				{
					MaxDegreeOfParallelism = driveCount(),
					CancellationToken = ct,
				}, async (files, token) =>
				{
					// Files on one tape are read one after another, never in parallel.
					foreach (var file in files)
					{
						token.ThrowIfCancellationRequested();
						bool failed = false;
						try
						{
							await backfillOneAsync(file, token);
						}
						catch (Exception ex) when (ex is not OperationCanceledException)
						{
							// A failure is counted and the sweep goes on. The file stays missing,
							// so round two reads it again and it counts twice in TotalFiles.
							failed = true;
							Log.Warn(ex, "Metadata backfill: {Path} could not be read", file.File.LogicalPath);
						}
						lock (job)
						{
							// DoneFiles includes failed files, so DoneFiles reaches TotalFiles
							// once every file has been attempted.
							if (failed) job.FailedFiles++;
							job.DoneFiles++;
						}
					}
				});
			}
			Log.Info("Metadata backfill: {Done} files read ({Failed} failed)", job.DoneFiles, job.FailedFiles);
			if (job.IncludeData)
			{
				// The data backfill starts only after the metadata rounds and shares the job's
				// cancellation token.
				await runDataBackfillAsync(job, ct);
			}
			// "Completed" is set even when some files failed. FailedFiles carries that
			// information.
			job.Status = "Completed";
		}
		catch (OperationCanceledException)
		{
			job.Status = "Cancelled";
		}
		catch (Exception ex)
		{
			job.Status = "Failed";
			job.Error = ex.Message;
			Log.Error(ex, "Metadata backfill failed");
		}
		finally
		{
			// Set on every exit path. A non-null FinishedUtc is what lets the next
			// StartMetadataBackfill replace this job.
			job.FinishedUtc = DateTime.UtcNow;
		}
	}

	/// <summary>Reads one catalog file from tape and registers its metadata and, where it qualifies,
	/// its content. A part descriptor is parsed first; once known, its parts are reassembled and parsed.</summary>
	private async Task backfillOneAsync(ScannedFile file, CancellationToken ct)
	{
		if (file.IsPartDescriptor)
		{
			// The first visit only registers the descriptor and its parts list. Reassembly waits
			// for a later round, when stored is non-null.
			var stored = _storageMetadata.Get(file.Basename);
			if (stored is null)
			{
				byte[] descriptorBytes = await readTapeFileAsync(file.TapeId, file.Basename, ct);
				_storageMetadata.Put(StorageMetadataStore.Parse(file.Basename, file.File.LogicalPath, isPartialDescriptor: true, descriptorBytes));
			}
			else if (StorageMetadataStore.NeededKind(file.File.LogicalPath) is not null
				&& stored.Parts is not null)
			{
				// Reassemble the whole file from its part contents; a part that is not on any tape
				// surfaces as an error.
				using var whole = new MemoryStream();
				// Parts are concatenated in their listed order, the order Parse then receives.
				foreach (string part in stored.Parts)
				{
					string absolute = part.StartsWith('/') ? part : "/" + part;
					// Each part must resolve to a node with a recorded full path, because its tape
					// basename comes from that path.
					if (!(TryGetNode(absolute, out var partNode) || TryGetNode(part, out partNode))
						|| !_nodeToPath.TryGetValue(partNode.NodeId, out string? partPath))
					{
						throw new IOException($"part {part} of {file.File.LogicalPath} is not on any tape");
					}
					byte[] partBytes = await readTapeFileAsync(partNode.TapeId, Path.GetFileName(partPath), ct);
					// Checked before writing: 300 MiB already held plus a 250 MiB part is 550 MiB,
					// which is over 512 MiB and throws.
					if (whole.Length + partBytes.Length > MaxMetadataBytes)
					{
						throw new IOException($"{file.File.LogicalPath} is larger than {MaxMetadataBytes} bytes");
					}
					whole.Write(partBytes);
				}
				// Stored under basename + "#content", so the reassembled file's entry does not
				// overwrite the descriptor's own entry.
				var entry = StorageMetadataStore.Parse(
					contentKey(file), file.File.LogicalPath, isPartialDescriptor: false, whole.ToArray());
				if (entry is not null)
				{
					_storageMetadata.Put(entry);
				}
			}
		}
		else
		{
			// One read serves both the registry and the content cache. The file may be listed only
			// for the cache.
			byte[] fileBytes = await readTapeFileAsync(file.TapeId, file.Basename, ct);
			// Parsing is skipped when the metadata is already registered.
			if (_storageMetadata.Get(file.Basename) is null)
			{
				var entry = StorageMetadataStore.Parse(file.Basename, file.File.LogicalPath, isPartialDescriptor: false, fileBytes);
				if (entry is not null)
				{
					_storageMetadata.Put(entry);
				}
			}
			// Also fill the content cache with the whole file.
			if (needsContentCache(file) && fileBytes.Length == file.File.Size)
			{
				// The whole-length check follows the same rule as readThroughContentCache: only a
				// complete file is cached.
				_contentCache.Put(file.Basename, fileBytes, _fileDescriptorStore.GetEntry(file.Basename)?.Sha256);
			}
		}
	}

	/// <summary>How many tapes the configured drives allow at once — at least one.</summary>
	private int driveCount()
	{
		lock (_drives)
		{
			// At least 1, because Parallel.ForEachAsync rejects a MaxDegreeOfParallelism of 0.
			return Math.Max(1, _drives.Count);
		}
	}

	/// <summary>
	/// Reads a tape resource's full bytes through ExecuteTaskAsync, refusing anything larger than
	/// MaxMetadataBytes.
	/// </summary>
	private async Task<byte[]> readTapeFileAsync(uint tapeId, string basename, CancellationToken ct,
		bool yieldsDrive = false)
	{
		// The whole resource is buffered in memory, so the size limit is checked only after the
		// read.
		using var buffer = new MemoryStream();
		var read = await ExecuteTaskAsync(new ReadWriteTask
		{
			Action = EActionType.Read,
			TapeId = tapeId,
			Path = basename,
			DataStream = buffer,
			YieldsDrive = yieldsDrive,
		}, ct);
		// A failed task becomes an exception, so callers' catch blocks count and log it.
		if (!read.Success)
		{
			throw new IOException($"reading {basename} from tape {tapeId} failed");
		}
		// A 600 MiB resource is read in full and then rejected, since 600 MiB is over 512 MiB.
		if (buffer.Length > MaxMetadataBytes)
		{
			throw new IOException($"{basename} is larger than {MaxMetadataBytes} bytes");
		}
		return buffer.ToArray();
	}

	/// <summary>The header repair job now running, if any; null when none has been started.</summary>
	public HeaderRepairJob? CurrentHeaderRepair
	{
		// Reading under _headerRepairLock keeps it consistent with StartHeaderRepair's
		// check-and-replace.
		get { lock (_headerRepairLock) return _headerRepairJob; }
	}

	/// <summary>Paths of .he4 headers that are not on any tape although their .fo4 resource is.</summary>
	private List<string> findMissingHeaders()
	{
		var onTape = new HashSet<string>(StringComparer.Ordinal);
		var descriptors = new List<string>();
		using (var it = _fileSystemTree.CreateIterator())
		{
			while (it.Next())
			{
				var node = it.CurrentValue;
				// Only entries resident on a tape count, by the same TapeId test as
				// scanCatalogFiles.
				if (!node.IsDir && node.TapeId is not (0 or uint.MaxValue)
					&& StorageResourceName.TryParse(Path.GetFileName(it.CurrentKey), out var resourceName))
				{
					if (resourceName.Extension is "he4")
					{
						onTape.Add(it.CurrentKey);
					}
					else if (resourceName.Extension is "fo4")
					{
						descriptors.Add(it.CurrentKey);
					}
				}
			}
		}
		// Swaps the trailing extension while keeping the dot, so /x/abc.fo4 becomes /x/abc.he4.
		// Ordinal sorting makes the repair order deterministic.
		return descriptors
			.Select(f => $"{f[..^"fo4".Length]}he4")
			.Where(he4 => !onTape.Contains(he4))
			.OrderBy(p => p, StringComparer.Ordinal)
			.ToList();
	}

	/// <summary>
	/// Recreates, in the background, every .he4 header that is missing from tape. A dry run only
	/// lists the missing headers.
	/// </summary>
	public HeaderRepairJob StartHeaderRepair(bool dryRun)
	{
		lock (_headerRepairLock)
		{
			// Unlike the backfill, a second start throws instead of returning the running job.
			if (_headerRepairJob is { FinishedUtc: null })
			{
				throw new InvalidOperationException("header repair is already running");
			}
			var job = new HeaderRepairJob { DryRun = dryRun };
			// The missing list is fixed under the lock before any work, so headers that go missing
			// later wait for the next run.
			job.Missing.AddRange(findMissingHeaders());
			_headerRepairJob = job;
			// A dry run finishes at once but still replaces the previous job, so
			// CurrentHeaderRepair shows its list.
			if (dryRun)
			{
				job.Status = "Completed";
				job.FinishedUtc = DateTime.UtcNow;
				return job;
			}
			Log.Warn("Header repair: recreating {Count} missing .he4 files", job.Missing.Count);
			_ = Task.Run(() => runHeaderRepair(job));
			return job;
		}
	}

	private void runHeaderRepair(HeaderRepairJob job)
	{
		try
		{
			foreach (string missing in job.Missing)
			{
				try
				{
					// FUSE callbacks take the path as UTF-8 bytes.
					byte[] header = Encoding.UTF8.GetBytes(missing);
					// An entry that never reached a tape would block Create; remove it first.
					if (TryGetNode(missing, out var stale) && !stale.IsDir && stale.TapeId == 0)
					{
						Unlink(header);
					}
					FuseFileInfo fi = default;
					// Create followed by Release is the same sequence a mount client would run.
					// Success is judged afterwards by the node's TapeId, not by these return codes
					// alone.
					int created = Create(header, (mode_t)420, ref fi);
					if (created != 0)
					{
						throw new IOException($"create returned {created}");
					}
					Release(header, ref fi);
					// Only a node that now has a nonzero TapeId counts as recreated.
					if (TryGetNode(missing, out var node) && node.TapeId != 0)
					{
						job.Created.Add(missing);
					}
					else
					{
						throw new IOException("file did not reach the tape");
					}
				}
				catch (Exception ex)
				{
					// A per-file failure is recorded and the loop moves on to the next header.
					job.Failed.Add($"{missing}: {ex.Message}");
					Log.Warn(ex, "Header repair: could not recreate {Path}", missing);
				}
			}
			// "Completed" is set even when some headers failed. Failed lists each one with its
			// reason.
			job.Status = "Completed";
			Log.Warn("Header repair: {Created} recreated, {Failed} failed", job.Created.Count, job.Failed.Count);
		}
		catch (Exception ex)
		{
			job.Status = "Failed";
			job.Error = ex.Message;
			Log.Error(ex, "Header repair failed");
		}
		finally
		{
			job.FinishedUtc = DateTime.UtcNow;
		}
	}

	/// <summary>
	/// Interlocked gives concurrent opens distinct handles.
	/// </summary>
	private ulong allocateFileHandle() => (ulong)Interlocked.Increment(ref _nextFileHandle);
}
