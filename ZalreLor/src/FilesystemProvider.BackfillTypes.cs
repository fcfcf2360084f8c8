/*
 * Nested types of FilesystemProvider that hold mutable progress for background metadata-backfill
 * and header-repair jobs, per-part records grouped under a reassembly target, and immutable
 * snapshots of volume identity and tape health. A job is stamped with StartedUtc and Status
 * "Running" when constructed, and only this assembly can change its counters and lists afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Tmds.Fuse;

using ZalreLor.Diagnostics;

namespace ZalreLor;

public partial class FilesystemProvider : IFilesystemProvider, IFuseFileSystem, IDisposable
{
	private sealed partial record ScannedFile
	{
	}

	public sealed class MetadataBackfillJob
	{
		public DateTime StartedUtc { get; } = DateTime.UtcNow;

		public DateTime? FinishedUtc { get; internal set; }

		public string Status { get; internal set; } = "Running";

		/// <summary>
		/// Data is included unless the creator sets false; being init-only, the choice is fixed for
		/// the job's lifetime.
		/// </summary>
		public bool IncludeData { get; init; } = true;

		public int TotalFiles { get; internal set; }

		public int DoneFiles { get; internal set; }

		public int FailedFiles { get; internal set; }

		public int SkippedDataFiles { get; internal set; }

		public int DataFiles { get; internal set; }

		public int DataFilesCached { get; internal set; }

		public int DataParts { get; internal set; }

		public int DataPartsDone { get; internal set; }

		public int DataPartsFailed { get; internal set; }

		public string? Error { get; internal set; }

		/// <summary>
		/// Each job gets its own token source, created together with the job.
		/// </summary>
		internal CancellationTokenSource Cts { get; } = new();
	}

	public sealed class HeaderRepairJob
	{
		/// <summary>
		/// Required, so every repair job must state at creation whether it is a dry run.
		/// </summary>
		public required bool DryRun { get; init; }

		public DateTime StartedUtc { get; } = DateTime.UtcNow;

		public DateTime? FinishedUtc { get; internal set; }

		public string Status { get; internal set; } = "Running";

		public string? Error { get; internal set; }

		public List<string> Missing { get; } = new();

		public List<string> Created { get; } = new();

		public List<string> Failed { get; } = new();
	}

	private sealed record DataPart(
		DataTarget Owner,
		int Index,
		string Basename,
		uint TapeId,
		long Size,
		string Sha256)
	{
		/// <summary>
		/// Index 7 with Basename "a.bin" yields "00007_a.bin" inside the owner's staging directory;
		/// five-digit padding keeps names sorted by index up to 99999.
		/// </summary>
		public string StagedPath => Path.Combine(Owner.StagingDirectory, $"{Index:D5}_{Basename}");
	}

	private sealed class DataTarget
	{
		public required ScannedFile File { get; init; }

		public required string StagingDirectory { get; init; }

		public required string ExpectedSha256 { get; init; }

		public List<DataPart> Parts { get; } = new();

		/// <summary>
		/// A plain field rather than a property, so it can be passed by ref, for example to
		/// Interlocked.
		/// </summary>
		public int Remaining;

		/// <summary>
		/// Volatile so a flag set on one thread is seen by other threads without a lock.
		/// </summary>
		public volatile bool Failed;
	}

	public sealed record VolumeIdentityInfo(
		string Label,
		string? KnownUuid,
		string? CachedUuid,
		bool ChangedThisSession);

	public sealed record TapeHealthEntry(
		string Label,
		uint TapeId,
		bool Loaded,
		bool ReadOnly,
		bool Draining,
		string Severity,
		DateTime? CheckedUtc,
		bool AttributesAvailable,
		string? StorageAlert,
		IReadOnlyList<string> StorageAlertFlags,
		long? PermanentReadErrors,
		long? PermanentWriteErrors,
		long? PreviousPermanentReadErrors,
		long? PreviousPermanentWriteErrors,
		IReadOnlyList<string> Problems,
		HealthError? LastError);
}
