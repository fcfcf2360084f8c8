/*
 * Defines the data shapes the provider hands out for cartridge summaries, background reclamation
 * and verification jobs, restore plans and audited listings. The two job classes are mutable
 * progress records. Their start time is fixed at construction, and their counters, Status and
 * finish time have internal setters, so only code in this assembly advances them. Each job owns
 * its own cancellation source. Restore plans nest per-file entries inside a per-copy result, and
 * an audit listing pairs an ordered list of index strings with a map of long values keyed by
 * string.
 */
using ZalreLor.Copies;
using Tmds.Fuse;


namespace ZalreLor;

public partial class FilesystemProvider : IFilesystemProvider, IFuseFileSystem, IDisposable

{

    /// <summary>Tâche de récupération d'espace d'une cartouche (calcul de
    /// l'état, vérification ou exécution).</summary>
    public sealed class ReclamationJob
    {
        public required string Label { get; init; }
        public required uint TapeId { get; init; }
        public required bool Verify { get; init; }
        /// <summary>
        /// Captured once in UTC when the job object is created and never changed afterwards, so it
        /// marks creation time rather than the moment work begins.
        /// </summary>
        public DateTime StartedUtc { get; } = DateTime.UtcNow;
        /// <summary>
        /// Null until code in this assembly assigns it; subtracting StartedUtc gives the job's
        /// duration because both values are in UTC.
        /// </summary>
        public DateTime? FinishedUtc { get; internal set; }
        /// <summary>
        /// Running | Succeeded | Failed | Cancelled
        /// </summary>
        public string Status { get; internal set; } = "Running";
        /// <summary>
        /// All counters start at zero and only code in this assembly updates them, so readers see
        /// progress values that can change between reads.
        /// </summary>
        public int TotalFiles { get; internal set; }
        public int MovedFiles { get; internal set; }
        public int SkippedFiles { get; internal set; }
        public long MovedBytes { get; internal set; }
        public string? Error { get; internal set; }
        /// <summary>
        /// Each job gets its own cancellation source, so cancelling one job's token leaves other
        /// jobs untouched; it is internal and not reachable by outside callers.
        /// </summary>
        internal CancellationTokenSource Cts { get; } = new();
    }
    /// <summary>
    /// Tâche de vérification d'un lot de cartouches en arrière-plan.
    /// </summary>
    public sealed class ScrubJob
    {
        public required IReadOnlyList<string> Labels { get; init; }
        public DateTime StartedUtc { get; } = DateTime.UtcNow;
        public DateTime? FinishedUtc { get; internal set; }
        /// <summary>
        /// Running | Succeeded | Failed | Cancelled
        /// </summary>
        public string Status { get; internal set; } = "Running";
        /// <summary>
        /// Null until a tape is being processed.
        /// </summary>
        public string? CurrentLabel { get; internal set; }
        public int TapesDone { get; internal set; }
        public int TotalFiles { get; internal set; }
        public int CheckedFiles { get; internal set; }
        public int VerifiedFiles { get; internal set; }
        public int RecordedFiles { get; internal set; }
        public int SkippedFiles { get; internal set; }
        public int FailedFiles { get; internal set; }
        public long BytesRead { get; internal set; }
        public string? Error { get; internal set; }
        /// <summary>
        /// Same per-job cancellation pattern as ReclamationJob: one source per batch, internal
        /// only.
        /// </summary>
        internal CancellationTokenSource Cts { get; } = new();
    }

    /// <summary>
    /// Un fichier à récupérer: son nom, son chemin logique, sa taille et les
    /// cartouches qui le portent.
    /// </summary>
    public sealed record RestorePlanFile(
        string Name, string LogicalPath, long Size,
        IReadOnlyList<string> Tapes, bool TapesKnown);

    /// <summary>
    /// Le plan de récupération d'une copie: disponibilité, planning,
    /// fichiers, alertes.
    /// </summary>
    public sealed record RestorePlanResult(
        CopyEntry Copy,
        CopyAvailability Availability,
        RestoreSchedule Schedule,
        IReadOnlyList<RestorePlanFile> Files,
        IReadOnlyList<string> Warnings);

    /// <summary>
    /// Listing audité d'une cartouche: index ordonnés et données présentes
    /// sur la bande.
    /// </summary>
    private sealed record AuditListing(
        List<string> OrderedIdx,
        Dictionary<string, long> DataOnTape);

}
