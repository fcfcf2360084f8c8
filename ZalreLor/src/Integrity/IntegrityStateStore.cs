/*
 * Persistent integrity state: the known volume UUID per tape label, detected volume identity
 * changes, the last scrub record and the last audit report per tape. Kept in memory and written as
 * one JSON file after every change; readers work on a copy.
 */
using System.Text.Json;
using NLog;

namespace ZalreLor.Integrity;

public class IntegrityStateStore
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    private readonly object _lock = new();
    private readonly string _file;
    private State _state;

    public IntegrityStateStore(DirectoryInfo directory)
    {
        directory.Create();
        _file = Path.Combine(directory.FullName, "integrity.json");
        _state = new State();
        if (File.Exists(_file))
        {
            try
            {
                _state = JsonSerializer.Deserialize<State>(File.ReadAllBytes(_file)) ?? new State();
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "IntegrityStateStore: {File} is unreadable — starting empty", _file);
            }
        }
    }

    public T Read<T>(Func<State, T> read)
    {
        lock (_lock)
            return read(clone(_state));
    }

    public void Update(Action<State> update)
    {
        lock (_lock)
        {
            update(_state);
            var temp = _file + ".tmp";
            File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(_state));
            File.Move(temp, _file, overwrite: true);
        }
    }

    private static State clone(State state) =>
        JsonSerializer.Deserialize<State>(JsonSerializer.SerializeToUtf8Bytes(state))!;

    public class State
    {
        public Dictionary<string, string> Volumes { get; set; } = new(StringComparer.Ordinal);
        public List<VolumeIdentityEvent> IdentityEvents { get; set; } = [];
        public Dictionary<string, ScrubTapeRecord> Scrubs { get; set; } = new(StringComparer.Ordinal);
        public Dictionary<string, TapeAuditReport> Audits { get; set; } = new(StringComparer.Ordinal);
    }
}

/// <summary>A tape whose LTFS volume UUID differs from the one recorded earlier.</summary>
public class VolumeIdentityEvent
{
    public string Label { get; set; } = string.Empty;
    public string? Expected { get; set; }
    public string? Observed { get; set; }
    public DateTime DetectedUtc { get; set; }
}

/// <summary>Result of comparing a tape's files, .idx descriptors, store and inventory cache.</summary>
public class TapeAuditReport
{
    public string Label { get; set; } = string.Empty;
    public DateTime StartedUtc { get; set; }
    public DateTime? FinishedUtc { get; set; }
    public bool Consistent { get; set; }
    public Dictionary<string, int> Counts { get; set; } = new(StringComparer.Ordinal);
    public int IdxOnTape { get; set; }
    public int TombstonedOnTape { get; set; }
    public bool HasCacheEntry { get; set; }
    public int InCache { get; set; }
    public int LiveFiles { get; set; }
    public string? VolumeUuid { get; set; }
    public string? KnownVolumeUuid { get; set; }
    public string? CachedVolumeUuid { get; set; }
    public bool VolumeIdentityChanged { get; set; }
    public List<string> MissingOnTape { get; set; } = [];
    public List<string> ExtraOnTape { get; set; } = [];
    public List<string> MissingInStore { get; set; } = [];
    public List<string> LiveWithoutIdx { get; set; } = [];
    public List<string> NotInFilesystem { get; set; } = [];
    public List<string> DataMissing { get; set; } = [];
    public List<string> DataWithoutIdx { get; set; } = [];
    public List<string> UnreadableIdx { get; set; } = [];
    public List<AuditMismatch> PathMismatches { get; set; } = [];
    public List<AuditMismatch> SizeMismatches { get; set; } = [];
    public List<AuditMismatch> HashMismatches { get; set; } = [];
}

public class AuditMismatch
{
    public string Basename { get; set; } = string.Empty;
    public string Between { get; set; } = string.Empty;
    public string? Expected { get; set; }
    public string? Actual { get; set; }
}

/// <summary>Progress and outcome of hashing every file of one tape.</summary>
public class ScrubTapeRecord
{
    public string Label { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public DateTime StartedUtc { get; set; }
    public DateTime? FinishedUtc { get; set; }
    public string? Order { get; set; }
    public int TotalFiles { get; set; }
    public int VerifiedFiles { get; set; }
    public int RecordedFiles { get; set; }
    public int SkippedFiles { get; set; }
    public int FailedFiles { get; set; }
    public long BytesRead { get; set; }
    public string? Error { get; set; }
    public List<ScrubFailure> Failures { get; set; } = [];
}

public class ScrubFailure
{
    public string Basename { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string? Detail { get; set; }
    public string? ExpectedSha256 { get; set; }
    public string? ActualSha256 { get; set; }
    public DateTime DetectedUtc { get; set; }
}
