/*
 * Declares the immutable records that status views use: one row per drive in the pool, a per-tape
 * overview, and a health report bundling tape rows, drive rows and recent errors with a UTC
 * generation time and a status string. All are nested in the partial provider class, and as
 * records they compare by value.
 */
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Channels;
using Tmds.Fuse;
using Tmds.Linux;
using ZalreLor.Diagnostics;
using ZalreLor.Library;
using static Tmds.Linux.LibC;

namespace ZalreLor
{
	public partial class FilesystemProvider : IFilesystemProvider, IFuseFileSystem, IDisposable
	{
		/// <summary>
		/// Serializable row for the streamer/drive pool, shared by fs.Drive Health
		/// and the Server Health tab.
		/// </summary>
		public sealed record DriveHealthEntry
		(
			int DriveId,
			string LoadedTape,
			string CurrentAction,
			double? CurrentRunningSeconds,
			DriveStatusReport LastMtStatus
		);

		/// <summary>
		/// Private, so only the provider itself builds or reads it. Its descriptor counts and scan
		/// time match TapeOverview's fields of the same names, except that TapeOverview makes them
		/// nullable.
		/// </summary>
		private sealed record OfflineTapeDetails
		(
			int RegisteredFiles,
			int UnverifiedDescriptors,
			int MissingDescriptors,
			int Tombstoned,
			long ScannedAtUnix
		);

		public sealed partial record TapeOverview
		(
			string Label,
			uint TapeId,
			string State,
			bool IsOffline,
			bool IsDraining,
			bool IsReadOnly,
			bool IsLoaded,
			int? SlotId,
			int? DriveId,
			ulong TotalBytes,
			ulong FreeBytes,
			long Files,
			long Parts,
			long LiveBytes,
			int? UnverifiedDescriptors,
			int? MissingDescriptors,
			bool CanRescan,
			long? ScannedAtUnix
		);

		/// <summary>
		/// Aggregated answer to fs.Health; consumed by GUI/CLI/web Health views.
		/// </summary>
		public sealed record HealthReport
		(
			DateTime GeneratedUtc,
			string Status,
			IReadOnlyList<TapeHealthEntry> Tapes,
			IReadOnlyList<DriveHealthEntry> Drives,
			IReadOnlyList<HealthError> RecentErrors
		);
	}
}
