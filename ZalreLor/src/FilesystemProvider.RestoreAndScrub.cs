/*
 * Plans restores of a copy group, runs background integrity scrubs, and drops tree nodes whose
 * tape copies were deleted or orphaned. GetRestorePlan joins the scanned catalog files with stored
 * metadata and live tree nodes to total per-tape demand. It then hands that demand and the drive
 * layout to RestorePlanner. StartScrub creates one ScrubJob under _scrubLock and runs it on a
 * task: one mount per tape to order the files, then one mount per file to hash it and compare it
 * with its descriptor. Per-tape records are snapshotted into _integrityState. The removal helpers
 * change the tree and _nodeToPath under _treeLock, then tombstone the copy and queue its tape
 * delete outside that lock.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Formats.Tar;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZoneTree;
using Tmds.Fuse;
using Tmds.Linux;
using ZalreLor.Cache;
using ZalreLor.Copies;
using ZalreLor.Integrity;
using ZalreLor.Library;
using ZalreLor.Scheduling;
using ZalreLor.Streams;
using File = System.IO.File;

// ReSharper disable InconsistentNaming

namespace ZalreLor;

public partial class FilesystemProvider : IFilesystemProvider
{
	/// <summary>
	/// Resolve a copy-group id into a restore plan for the current library:
	/// which tapes the copy needs and the schedule a robot with
	/// <paramref name="drives"/> drives would follow.
	/// Returns null when no known copy has the id.
	/// </summary>
	public RestorePlanResult GetRestorePlan(string copyId, RestorePlanOptions? options = null, int? drives = null)
	{
		// Defaults are filled in first so RestorePlanner.Plan always receives an options object.
		options ??= new RestorePlanOptions();

		var scanned = scanCatalogFiles();
		var bySource = scanned.ToDictionary(s => s.File);

		// CopyCatalog groups the scanned files into copies, looking up stored metadata by each
		// file's basename through bySource; only the resulting Copies are used.
		var cataloged = CopyCatalog.Build(scanned.Select(s => s.File).ToList(),
			f => _storageMetadata.Get(bySource[f].Basename)).Copies;
		// The copy id match is ordinal and case-sensitive; if several copies share the id, the
		// first one wins.
		var groupCopy = cataloged.FirstOrDefault(c => string.Equals(c.Id, copyId, StringComparison.Ordinal));
		if (groupCopy == null)
		{
			return null;
		}

		// This index ignores case, and TryAdd keeps the first scanned file when two names differ
		// only in case, so the later one is dropped without a warning.
		var byFileName = new Dictionary<string, ScannedFile>(StringComparer.OrdinalIgnoreCase);
		foreach (var s in scanned)
		{
			byFileName.TryAdd(s.File.FileName, s);
		}

		var labels = GetTapeLabels();
		var offline = GetOfflineTapeLabels();
		var warnings = new List<string>();

		// A tape without a known label is shown by its numeric id in invariant culture, so tape 7
		// appears as "7".
		string labelFor(uint tapeId)
		{
			return labels.TryGetValue(tapeId, out var label) ? label : tapeId.ToString(CultureInfo.InvariantCulture);
		}

		// tapeLabel -> its metadata files; per-tape file counts and known bytes
		var perTape = new Dictionary<string, (HashSet<string> FileNames, int Files, long Bytes)>(StringComparer.Ordinal);
		// A file name counts once per tape even when several of its parts sit there, but bytes
		// always add up: parts of 100 and 200 bytes of a.bin on L1 give Files 1 and Bytes 300.
		void usage(string tapeLabel, string fileName, long bytes)
		{
			if (!perTape.TryGetValue(tapeLabel, out var entry))
			{
				entry = (new HashSet<string>(StringComparer.Ordinal), 0, 0);
			}

			var added = entry.FileNames.Add(fileName);
			perTape[tapeLabel] = (entry.FileNames, added ? entry.Files + 1 : entry.Files, entry.Bytes + bytes);
		}

		var files = new List<RestorePlanFile>(groupCopy.FoundFiles.Count);
		foreach (var fileName in groupCopy.FoundFiles)
		{
			if (!byFileName.TryGetValue(fileName, out var scannedFile))
			{
				// Names the catalog lists but the scan did not return are skipped without a
				// warning.
				continue;
			}

			// An ordinal SortedSet deduplicates the tapes and keeps their order stable.
			SortedSet<string> tapes = new(StringComparer.Ordinal);
			bool partsKnown = true;

			var ownTape = labelFor(scannedFile.TapeId);
			tapes.Add(ownTape);

			if (!scannedFile.IsPartDescriptor)
			{
				usage(ownTape, fileName, scannedFile.File.Size);
			}
			else
			{
				// A part descriptor registers the file on its own tape with zero bytes, because
				// the data lives in the parts.
				usage(ownTape, fileName, 0);
				var parts = _storageMetadata.Get(scannedFile.Basename)?.Parts;
				if (parts == null)
				{
					partsKnown = false;
					// With no part list, the descriptor's own size is the only byte estimate;
					// Math.Max clamps a negative size to 0.
					var (names, fileCount, total) = perTape[ownTape];
					perTape[ownTape] = (names, fileCount, total + Math.Max(0, scannedFile.File.Size));
					warnings.Add($"{fileName}: part list unknown — run POST /copies/backfill; its parts may be on other tapes");
				}
				else
				{
					foreach (var part in parts)
					{
						// Part paths may be stored with or without a leading slash, so the
						// normalized form is tried first and the raw form second.
						var normalized = part.StartsWith('/') ? part : "/" + part;
						if (TryGetNode(normalized, out var partNode) || TryGetNode(part, out partNode))
						{
							var t = labelFor(partNode.TapeId);
							tapes.Add(t);
							usage(t, fileName, partNode.Size);
						}
						else
						{
							// partsKnown false marks a file that the listed tapes alone cannot
							// restore.
							partsKnown = false;
							warnings.Add($"{fileName}: part {part} is not on any known tape");
						}
					}
				}
			}

			files.Add(new RestorePlanFile(fileName, scannedFile.File.LogicalPath, scannedFile.File.Size, tapes.ToList(), partsKnown));
		}

		if (groupCopy.MissingFiles.Count > 0)
		{
			warnings.Add($"{groupCopy.MissingFiles.Count} required files are missing — the copy cannot be fully restored");
		}

		var demand = perTape.Select(kv => new RestoreTapeDemand(kv.Key, offline.Contains(kv.Key),
			kv.Value.FileNames.Count, kv.Value.Files, kv.Value.Bytes)).ToList();

		// Robot shape: the drives in drive order with the tape each holds; an
		// explicit robot size `drives` overrides/extends it.
		List<RestoreDrive> robotDrives;
		// Drives are snapshotted under their lock in Id order; a drive without a loaded tape gets
		// a null label.
		lock (_drives)
		{
			robotDrives = _drives.OrderBy(d => d.Id)
				.Select(d => new RestoreDrive(d.Id, d.Tape?.Slot?.Label)).ToList();
		}

		// A positive override trims or pads the layout. With 2 real drives, drives=4 gives both
		// real drives plus 2 placeholders with no id and no tape; drives=1 keeps only the
		// lowest-id drive. Null or ≤0 keeps the real layout.
		if (drives is > 0)
		{
			robotDrives = robotDrives.Take(drives.Value)
				.Concat(Enumerable.Range(0, Math.Max(0, drives.Value - robotDrives.Count))
					.Select(_ => new RestoreDrive(null, null))).ToList();
		}

		var schedule = RestorePlanner.Plan(demand, robotDrives, options);
		// Availability depends only on the copy and the offline labels, not on the schedule.
		var availability = RestorePlanner.Availability(groupCopy, offline);
		return new RestorePlanResult(groupCopy, availability, schedule, files, warnings);
	}

	// ==================== CURRENT SCRUB ====================

	/// The scrub job currently running, or the most recent finished one.
	public ScrubJob? CurrentScrub
	{
		get
		{
			// The lock makes the reference StartScrub assigned visible; the job's own fields are
			// changed by the background task without this lock.
			lock (_scrubLock)
			{
				return _scrubJob;
			}
		}
	}

	/// <summary>
	/// Start a scrubbing pass in the background. The job reads everything once
	/// more — verifying the recorded digests and computing missing ones — see
	/// <see cref="ScrubJob"/>.
	/// </summary>
	public ScrubJob StartScrub(string target)
	{
		if (string.IsNullOrWhiteSpace(target))
		{
			throw new InvalidOperationException("label (or 'all') required");
		}

		lock (_scrubLock)
		{
			// A job counts as running while FinishedUtc is null, so only one scrub runs at a time
			// and a finished job is simply replaced.
			if (_scrubJob is { FinishedUtc: null } running)
			{
				throw new InvalidOperationException("a scrub is already running (" +
				                                    (running.CurrentLabel ?? string.Join(",", running.Labels)) + ")");
			}

			// Offline tapes are not read. "all" skips them (listing what was
			// left out, so the operator's 'all' does not silently under-scrub);
			// naming an offline tape explicitly is refused outright.
			List<string> labels;
			if (string.Equals(target, "all", StringComparison.OrdinalIgnoreCase))
			{
				List<string> skipped;
				lock (_tapes)
				{
					// Tapes without a slot label are neither scrubbed nor reported as skipped.
					var withMedia = _tapes.Values.Where(t => !string.IsNullOrEmpty(t.Slot?.Label)).ToList();
					// The ordinal sort fixes the order in which the tapes are scrubbed.
					labels = withMedia.Where(t => !t.IsOffline)
						.Select(t => t.Slot!.Label!)
						.OrderBy(l => l, StringComparer.Ordinal).ToList();
					skipped = withMedia.Where(t => t.IsOffline).Select(t => t.Slot!.Label!).ToList();
				}

				if (skipped.Count > 0)
				{
					Log.Info("Scrub: skipping offline tapes {Tapes}", string.Join(", ", skipped));
				}

				if (labels.Count == 0)
				{
					throw new InvalidOperationException(skipped.Count > 0
						? "every tape in the inventory is offline"
						: "no tapes in the inventory");
				}
			}
			else
			{
				if (findTape(target).IsOffline)
				{
					throw new InvalidOperationException(
						$"tape {target} is offline — insert it into the library and reload before scrubbing it");
				}

				labels = [target];
			}

			var job = new ScrubJob { Labels = labels };
			// The job is published before its task starts, and inside the lock, so a concurrent
			// StartScrub already sees it as running.
			_scrubJob = job;
			Log.Info("Scrub: started for {Tapes}", string.Join(", ", labels));
			// Fire-and-forget: runScrubAsync catches every exception and records the outcome on
			// the job itself.
			_ = Task.Run(() => runScrubAsync(job));
			return job;
		}
	}

	/// Cancel the running scrubbing pass. Returns false when none is running.
	public bool CancelScrub()
	{
		lock (_scrubLock)
		{
			var job = _scrubJob;
			if (job == null || job.FinishedUtc != null)
			{
				return false;
			}

			// Cancel only signals. The job stops at its next token check, and runScrubAsync then
			// sets Status to Cancelled and stamps FinishedUtc.
			job.Cts.Cancel();
			return true;
		}
	}

	/// Every persisted per-tape scrub record, ordered by tape label.
	public IReadOnlyList<ScrubTapeRecord> GetScrubResults()
	{
		// The list is sorted and materialized inside the Read delegate, so the caller gets its own
		// list.
		return _integrityState.Read(state =>
			state.Scrubs.Values.OrderBy(r => r.Label, StringComparer.Ordinal).ToList());
	}

	private async Task runScrubAsync(ScrubJob job)
	{
		var ct = job.Cts.Token;
		try
		{
			// Tapes are scrubbed one after another. scrubTapeAsync records and swallows its own
			// failures, so only cancellation or an unexpected exception ends the loop early.
			foreach (var label in job.Labels)
			{
				ct.ThrowIfCancellationRequested();
				job.CurrentLabel = label;
				await scrubTapeAsync(job, label, ct);
				job.TapesDone++;
			}

			// Only file-level failures set CompletedWithFailures; a tape that failed as a whole is
			// shown on its tape record, not in FailedFiles.
			job.Status = job.FailedFiles > 0 ? "CompletedWithFailures" : "Completed";
			Log.Info("Scrub: finished — {Verified} verified, {Recorded} recorded, {Failed} failed, {Skipped} skipped, {MB} MB read",
				job.VerifiedFiles, job.RecordedFiles, job.FailedFiles, job.SkippedFiles, job.BytesRead / (1024 * 1024));
		}
		catch (OperationCanceledException)
		{
			job.Status = "Cancelled";
			Log.Warn("Scrub: cancelled during tape {Label}", job.CurrentLabel);
		}
		catch (Exception ex)
		{
			job.Status = "Failed";
			job.Error = ex.Message;
			Log.Error(ex, "Scrub: failed during tape {Label}", job.CurrentLabel);
		}
		finally
		{
			job.CurrentLabel = null;
			// FinishedUtc is set last, in finally, and is what marks the job as no longer running.
			job.FinishedUtc = DateTime.UtcNow;
		}
	}

	/// Scrub one tape: list its files, order them, and read them one by one.
	private async Task scrubTapeAsync(ScrubJob job, string label, CancellationToken ct)
	{
		var zeroRecord = new ScrubTapeRecord { Label = label, StartedUtc = DateTime.UtcNow, Status = "Running" };
		// The Running record is saved before any mount, so an in-progress tape already appears in
		// the results.
		saveScrubRecord(zeroRecord);
		try
		{
			var tape = findTape(label);
			// Duplicate basenames from the live listing collapse to their first entry.
			var files = collectLiveFiles(tape.Id).GroupBy(f => f.Basename, StringComparer.Ordinal)
				.Select(g => g.First()).ToDictionary(f => f.Basename, StringComparer.Ordinal);
			zeroRecord.TotalFiles = files.Count;
			job.TotalFiles += files.Count;
			// An empty tape is never mounted; the finally block still stamps and saves the
			// Completed record.
			if (files.Count == 0)
			{
				zeroRecord.Status = "Completed";
				return;
			}

			// The read order comes from the tape's LTFS attributes, read in a
			// first mount; each file is then read in its own mount.
			IReadOnlyList<string> sequence = [];
			await executeInspectionAsync(tape, true, (_, mountPoint, _) =>
			{
				var (ordered, method) = TapeReadOrder.Order(
					files.Keys.Select(b => Path.Combine(mountPoint, b)).ToList(), LtfsXattr.TryGet);
				// Order returns full mount paths, so they are turned back into basenames that key
				// into files.
				sequence = ordered.Select(Path.GetFileName).ToList()!;
				zeroRecord.Order = method.ToString();
				return ValueTask.CompletedTask;
			}, ct);

			Log.Info("Scrub: tape {Label} — {Count} files, ordered by {Method}",
				label, files.Count, zeroRecord.Order);

			foreach (var basename in sequence)
			{
				ct.ThrowIfCancellationRequested();
				var file = files[basename];
				// Each file gets a separate mount, and the indexer assumes Order returned exactly
				// the paths it was given.
				await executeInspectionAsync(tape, true,
					(_, mountPoint, token) => scrubFileAsync(job, zeroRecord, file, mountPoint, token), ct);
			}

			zeroRecord.Status = "Completed";
		}
		catch (OperationCanceledException)
		{
			zeroRecord.Status = "Cancelled";
			// Cancellation is rethrown to stop the whole job; any other exception is recorded and
			// swallowed so the next tape still runs.
			throw;
		}
		catch (Exception ex)
		{
			zeroRecord.Status = "Failed";
			zeroRecord.Error = ex.Message;
			Log.Error(ex, "Scrub: tape {Label} could not be scrubbed", label);
		}
		finally
		{
			zeroRecord.FinishedUtc = DateTime.UtcNow;
			// The final snapshot is saved on every path: completion, cancellation and failure.
			saveScrubRecord(zeroRecord);
		}
	}

	/// Scrub one file on the mounted tape: check presence, read it in full,
	/// record its digest on unrecorded copies, verify recorded digests.
	private async ValueTask scrubFileAsync(ScrubJob job, ScrubTapeRecord record, LiveTapeFile file,
		string mountPoint, CancellationToken ct)
	{
		// The job token is checked as well as the mount's token.
		job.Cts.Token.ThrowIfCancellationRequested();

		// The file may have left this tape between the listing and this step
		// (garbage collection, rewrite) — that is not a bad copy.
		if (!stillReferences(file) || _tombstones.Contains(file.Basename))
		{
			// Skipped files are not counted in CheckedFiles.
			record.SkippedFiles++;
			job.SkippedFiles++;
			return;
		}

		// The live descriptor wins over the one snapshotted at listing time.
		var descriptor = _fileDescriptorStore.GetEntry(file.Basename) ?? file.Descriptor;
		// CheckedFiles counts every file that reaches the read, including those that then fail.
		job.CheckedFiles++;

		var physical = Path.Combine(mountPoint, file.Basename);
		if (!File.Exists(physical))
		{
			addScrubFailure(job, record, file, "missing", "data file is not on the tape",
				descriptor.Sha256, null);
			return;
		}

		long bytes;
		string sha256;
		try
		{
			// bufferSize 0 turns off FileStream buffering; ContentHash reads in 4 MiB chunks
			// instead.
			await using var stream = new FileStream(physical, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 0);
			(bytes, sha256) = await ContentHash.HashAsync(stream, 4 * 1024 * 1024, ct);
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			addScrubFailure(job, record, file, "unreadable", ex.Message, descriptor.Sha256, null);
			return;
		}

		record.BytesRead += bytes;
		job.BytesRead += bytes;

		// Parts of a partial file are not size-checked.
		if (!descriptor.IsPartialFileDescriptor && bytes != (long)descriptor.Size)
		{
			addScrubFailure(job, record, file, "size_mismatch",
				$"{bytes} bytes on tape, descriptor says {descriptor.Size}", descriptor.Sha256, sha256);
			return;
		}

		if (descriptor.Sha256 == null)
		{
			// No recorded digest — record what was actually read, but never
			// overwrite an entry that changed meanwhile.
			var latest = _fileDescriptorStore.GetEntry(file.Basename);
			// The digest is written only if the live entry still has none and the same size.
			// RecordedFiles is counted either way.
			if (latest is { Sha256: null } && latest.Size == descriptor.Size)
			{
				var withHash = latest.Clone();
				withHash.Sha256 = sha256;
				_fileDescriptorStore.UpdateEntry(file.Basename, withHash);
			}

			record.RecordedFiles++;
			job.RecordedFiles++;
		}
		else if (!ContentHash.Matches(descriptor.Sha256, sha256))
		{
			addScrubFailure(job, record, file, "checksum_mismatch", null, descriptor.Sha256, sha256);
		}
		else
		{
			record.VerifiedFiles++;
			job.VerifiedFiles++;
		}
	}

	/// <summary>
	/// Each failure is logged, counted and saved at once, so a crash or cancel keeps the failures
	/// found so far.
	/// </summary>
	private void addScrubFailure(ScrubJob job, ScrubTapeRecord record, LiveTapeFile file, string kind,
		string? detail, string? expected, string? actual)
	{
		Log.Error("Scrub: tape {Label} file {Path} ({Basename}) — {Kind}{Detail}",
			record.Label, file.Path, file.Basename, kind,
			detail == null ? "" : ": " + detail);
		record.FailedFiles++;
		job.FailedFiles++;
		// Keep the persisted list bounded; the counters stay exact.
		if (record.Failures.Count < 1000)
		{
			record.Failures.Add(new ScrubFailure
			{
				Basename = file.Basename,
				Path = file.Path,
				Kind = kind,
				Detail = detail,
				ExpectedSha256 = expected,
				ActualSha256 = actual,
				DetectedUtc = DateTime.UtcNow,
			});
		}

		saveScrubRecord(record);
	}

	/// Persist a snapshot of the record: the background task keeps mutating
	/// the live lists, so the store must never hold a reference it changes.
	private void saveScrubRecord(ScrubTapeRecord record)
	{
		// Failures is copied with ToList, so later Adds on the live record never reach the stored
		// snapshot.
		var copy = new ScrubTapeRecord
		{
			Label = record.Label,
			Status = record.Status,
			StartedUtc = record.StartedUtc,
			FinishedUtc = record.FinishedUtc,
			Order = record.Order,
			TotalFiles = record.TotalFiles,
			VerifiedFiles = record.VerifiedFiles,
			RecordedFiles = record.RecordedFiles,
			SkippedFiles = record.SkippedFiles,
			FailedFiles = record.FailedFiles,
			BytesRead = record.BytesRead,
			Error = record.Error,
			Failures = record.Failures.ToList(),
		};
		// Records are keyed by label, so scrubbing a tape again replaces its earlier record.
		_integrityState.Update(state => state.Scrubs[copy.Label] = copy);
	}

	// ==================== OPERATION QUEUE TRACKING ====================

	/// <summary>
	/// Per-operation counts of FUSE calls that are waiting to be dispatched.
	/// </summary>
	internal IReadOnlyDictionary<string, int> WaitingFuseOperations => _waitingFuseOperations;

	/// Change a node's attributes in the tree, only if the node is still at the same path and the same inode.
	private bool tryMutateNode(string path, ulong nodeId, NodeMutation mutate)
	{
		// The path and the inode must both still match, and the mutation and Upsert happen under
		// one lock, so no other tree writer can interleave.
		lock (_treeLock)
		{
			if (!_fileSystemTree.TryGet(ref path, out var node) || node.NodeId != nodeId)
			{
				// Most likely removed by a concurrent Unlink.
				return false;
			}

			mutate(ref node);
			_fileSystemTree.Upsert(ref path, ref node);
			return true;
		}
	}

	/// Remember that the file committed at <paramref name="newBasename"/> is a rewrite of <paramref name="oldBasename"/>.
	private void recordRelocation(string oldBasename, string newBasename)
	{
		// The map goes from the new basename to the old one; a later rewrite of the same new name
		// overwrites the link.
		_relocatedFrom[newBasename] = oldBasename;
	}

	/// <summary>
	/// Remove a file from the in-memory tree once its copy on the tape has been
	/// deleted.
	/// </summary>
	/// <param name="followRelocation">true when the deleted copy was the one being
	/// unlinked (Unlink): if the node already points at a rewritten copy of it, that
	/// copy is discarded as well, so the file does not reappear.</param>
	/// <returns>
	/// true when the node left the tree (by this call or a concurrent removal);
	/// false when the node now references another copy and was kept.
	/// </returns>
	internal bool removeNodeAfterTapeDelete(string path, ulong nodeId, string deletedTapePath,
		bool followRelocation)
	{
		// Copies are compared by basename only, so the same name under a different directory
		// counts as the same copy.
		var deletedBasename = Path.GetFileName(deletedTapePath);
		(string newBasename, uint tapeId)? extraEntryToRemove = null;
		lock (_treeLock)
		{
			if (!_fileSystemTree.TryGet(ref path, out var current) || current.NodeId != nodeId)
			{
				Log.Debug("removeNodeAfterTapeDelete: {Path} (node {NodeId}) is no longer in the tree", path, nodeId);
				// A different inode at the path counts as gone too: the original node has already
				// been removed.
				return true; // Already gone: nothing to do.
			}

			// With no _nodeToPath entry there is nothing to compare, and the node is removed.
			if (_nodeToPath.TryGetValue(nodeId, out var currentTapePath))
			{
				var currentBasename = Path.GetFileName(currentTapePath);
				if (!string.Equals(currentBasename, deletedBasename, StringComparison.Ordinal))
				{
					// The node moved on while the old copy was being deleted. It is
					// only removed when the relocation link says the deleted name is
					// the one this node's current copy replaced.
					if (!followRelocation ||
					    !_relocatedFrom.TryGetValue(currentBasename, out var original) ||
					    !string.Equals(original, deletedBasename, StringComparison.Ordinal))
					{
						Log.Warn(
							"removeNodeAfterTapeDelete: {Path} now references {Current} (tape {TapeId}), not the deleted {Deleted} — it was rewritten meanwhile; keeping it",
							path, currentBasename, current.TapeId, deletedBasename);
						return false;
					}

					// The relocated copy is discarded too (below, outside the lock).
					extraEntryToRemove = (currentBasename, current.TapeId);
				}
			}

			// The tree node and its tape-path mapping are removed together under the lock.
			_fileSystemTree.TryDelete(ref path, out _);
			_nodeToPath.TryRemove(nodeId, out _);
		}

		// The discard runs outside _treeLock because it takes the _tapes lock and queues work.
		if (extraEntryToRemove is { } extra)
		{
			Log.Warn(
				"Unlink: {Path} was relocated to {Basename} (tape {TapeId}) while being deleted — discarding the relocated copy too",
				path, extra.newBasename, extra.tapeId);
			discardUnreferencedCopy("Unlink", "relocated copy", path, extra.newBasename, extra.tapeId);
		}

		return true;
	}

	/// <summary>
	/// Get rid of a tape copy that ended up unreferenced: tombstone the basename and queue
	/// its delete on the tape. The outcome is only logged; callers do not wait for it.
	/// </summary>
	/// <param name="operation">Caller's name for the log prefix (Release / Unlink).</param>
	/// <param name="what">What kind of orphan this is, for the log (abandoned content, relocated copy, …).</param>
	private void discardUnreferencedCopy(string operation, string what, string path, string basename, uint tapeId)
	{
		// Callers may pass a full tape path (discardAbandonedWrite passes _nodeToPath values), so
		// it is reduced to a basename here.
		basename = Path.GetFileName(basename);

		string tapeLabel;
		lock (_tapes)
		{
			// An unknown tape, or one without a label, is tombstoned with an empty label.
			tapeLabel = _tapes.TryGetValue(tapeId, out var tapeInfo) ? tapeInfo.Slot?.Label ?? "" : "";
		}

		try
		{
			// A tombstone failure is only logged; the delete is still queued.
			_tombstones.Add(basename, tapeLabel);
		}
		catch (Exception tombEx)
		{
			Log.Error(tombEx, "{Operation}: could not tombstone {What} {Basename} of {Path} (tape {Label}) — it may reappear after a full re-scan",
				operation, what, basename, path, tapeLabel);
		}

		// RunContinuationsAsynchronously keeps the logging continuation off the thread that
		// completes the task.
		var completion = new TaskCompletionSource<ReadWriteTaskResult>(TaskCreationOptions.RunContinuationsAsynchronously);
		try
		{
			_taskQueue.Add((new ReadWriteTask { Action = EActionType.Delete, Path = basename, TapeId = tapeId }, completion));
			// The continuation only logs, and nothing awaits it.
			completion.Task.ContinueWith(t =>
			{
				if (t.IsCompletedSuccessfully && t.Result.Success)
				{
					Log.Info("{Operation}: {What} {Basename} of {Path} deleted", operation, what, basename, path);
				}
				else
				{
					Log.Warn(t.Exception?.GetBaseException(),
						"{Operation}: {What} {Basename} of {Path} could not be deleted (tombstoned; its space is reclaimed with the tape)",
						operation, what, basename, path);
				}
			}, TaskScheduler.Default);
		}
		catch (Exception ex)
		{
			Log.Warn(ex, "{Operation}: could not queue the delete of {What} {Basename}", operation, what, basename);
		}
	}

	private void discardAbandonedWrite(string path, string basename, uint tapeId,
		IReadOnlyList<PartInfo> parts)
	{
		// The main copy is discarded first, then each part.
		discardUnreferencedCopy("Release", "abandoned content", path, basename, tapeId);

		foreach (var part in parts)
		{
			string? livePartName = null;        // basename of the part as currently registered
			uint partTapeId = part.TapeId;      // tape of the part
			lock (_treeLock)
			{
				var partPath = part.Path;
				// The tape id comes from the live part node when there is one, overriding the
				// value in PartInfo.
				if (_fileSystemTree.TryGet(ref partPath, out var partNode) && !partNode.IsDir)
				{
					partTapeId = partNode.TapeId;
					// A part node without a _nodeToPath entry is still deleted from the tree, but
					// its tape copy is left and only logged.
					if (_nodeToPath.TryRemove(partNode.NodeId, out var partTapePath))
					{
						livePartName = partTapePath;
					}

					// TryGet takes the path by ref, so it is reset before TryDelete.
					partPath = part.Path;
					_fileSystemTree.TryDelete(ref partPath, out _);
				}
			}

			if (livePartName == null)
			{
				Log.Warn("Release: abandoned part {Part} of {Path} is not registered — left on tape", part.Path, path);
				continue;
			}

			discardUnreferencedCopy("Release", "abandoned part", path, livePartName, partTapeId);
		}
	}

	/// Find a file node by inode with a linear scan of the tree.
	private bool tryFindFileNode(ulong nodeId, out string path, out FileNode node)
	{
		// A linear scan over every node that skips directories and returns the first file with the
		// inode; on a miss, path is empty and node is default.
		using var it = _fileSystemTree.CreateIterator();
		while (it.Next())
		{
			var candidate = it.CurrentValue;
			if (!candidate.IsDir && candidate.NodeId == nodeId)
			{
				path = it.CurrentKey;
				node = candidate;
				return true;
			}
		}

		path = "";
		node = default;
		return false;
	}
}
