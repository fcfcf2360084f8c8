/*
 * Records basenames that must no longer be served from tape, each tagged with its tape label, and
 * keeps them across restarts in one JSON-lines file. The constructor replays the file into a
 * concurrent dictionary keyed by basename. Add appends and fsyncs a line before the entry shows in
 * memory. RemoveForLabel rewrites the whole file without one label's lines and then drops those
 * entries from memory. Both writers take one lock, so appends and rewrites never interleave, while
 * Contains and Snapshot read the dictionary without it.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using NLog;

namespace ZalreLor.Cache;

/// <summary>
/// The basenames this machine has stopped serving from a tape, each with the label
/// it belongs to.
///
/// Kept as JSONL in the store directory: one fsync'd line per new tombstone, with
/// unreadable lines skipped on load. Shedding a label's tombstones rewrites the file
/// without them.
/// </summary>
public sealed class TombstoneStore : IDisposable
{
    private const string FileName = "tombstones.jsonl";

    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Ordinal keys, so basenames that differ only in case are separate tombstones.
    /// </summary>
    private readonly ConcurrentDictionary<string, Tombstone> _entries = new(StringComparer.Ordinal);
    private readonly object _writeLock = new();
    private readonly string _path;

    public TombstoneStore(DirectoryInfo storeDirectory)
    {
        ArgumentNullException.ThrowIfNull(storeDirectory);
        storeDirectory.Create();
        _path = Path.Combine(storeDirectory.FullName, FileName);
        if (!File.Exists(_path))
        {
            return;
        }
        int skipped = 0;
        // A later line for the same basename overwrites an earlier one. Blank lines, including the
        // ones produced by Add's leading newline, are skipped.
        foreach (var line in File.ReadLines(_path))
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }
            try
            {
                var entry = JsonSerializer.Deserialize<Tombstone>(line);
                if (entry is null || string.IsNullOrEmpty(entry.Basename))
                {
                    skipped++;
                    continue;
                }
                _entries[entry.Basename] = entry;
            }
            catch (JsonException)
            {
                // A crash mid-append leaves at most one torn line, and it is the last;
                // losing it costs the next read one request, not the daemon.
                skipped++;
            }
        }
        Log.Info("TombstoneStore: loaded {Count} tombstones ({Skipped} unreadable lines skipped) from {Path}",
            _entries.Count, skipped, _path);
    }

    public int Count => _entries.Count;

    public bool Contains(string basename) => !string.IsNullOrEmpty(basename) && _entries.ContainsKey(basename);

    public IReadOnlyCollection<Tombstone> Snapshot() => _entries.Values.ToArray();

    /// <summary>
    /// Records a basename as tombstoned. An appended-and-fsync'd line comes before
    /// the change becomes visible, so a crash after this returns keeps the
    /// tombstone and one during it leaves both the file and the next start without
    /// it - never a tombstone that is in memory and gone after a reboot.
    /// </summary>
    public void Add(string basename, string label)
    {
        ArgumentException.ThrowIfNullOrEmpty(basename);
        // A null label is stored as empty, and RemoveForLabel rejects an empty label, so such a
        // tombstone can never be shed by label.
        var tombstone = new Tombstone { Basename = basename, Label = label ?? "", DeletedAtUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
        lock (_writeLock)
        {
            // An existing tombstone keeps its first label and time, and no line is written.
            if (_entries.ContainsKey(basename))
            {
                return;
            }
            // The leading newline is not cosmetic: a torn final line left by a crash
            // mid-append is skipped up to its own line feed and no further, so an
            // append that began straight after it would lose its first entry too.
            using var stream = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.Read);
            var bytes = System.Text.Encoding.UTF8.GetBytes("\n" + JsonSerializer.Serialize(tombstone) + "\n");
            stream.Write(bytes);
            stream.Flush(flushToDisk: true);
            // Added to memory only after the flush; if the append throws, the exception propagates
            // and memory is unchanged.
            _entries[basename] = tombstone;
        }
    }

    /// <summary>
    /// Sheds every tombstone for a label and rewrites the file without them. Returns
    /// how many were shed.
    /// </summary>
    public int RemoveForLabel(string label)
    {
        ArgumentException.ThrowIfNullOrEmpty(label);
        lock (_writeLock)
        {
            // The label comparison is ordinal and case-sensitive.
            var kept = _entries.Values.Where(e => e.Label != label).ToList();
            var removed = _entries.Count - kept.Count;
            if (removed == 0)
            {
                return 0;
            }
            var tmp = _path + ".tmp";
            // The rewrite writes one line per kept entry, without the blank lines that appends
            // add.
            using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                foreach (var t in kept)
                {
                    stream.Write(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(t) + "\n"));
                }
                stream.Flush(flushToDisk: true);
            }
            // Memory changes only after the new file is in place, so a failed rewrite leaves both
            // the file and memory still holding the label's tombstones.
            File.Move(tmp, _path, overwrite: true);
            foreach (var t in _entries.Values.Where(e => e.Label == label).ToList())
            {
                _entries.TryRemove(t.Basename, out _);
            }
            return removed;
        }
    }

    public void Dispose()
    {
        // Nothing held: the file is opened per append and the snapshot lives in memory.
    }
}

/// <summary>
/// One JSONL line. The JsonPropertyName values are the field names in the file, so changing one
/// makes existing lines load with that field at its default.
/// </summary>
public sealed class Tombstone
{
    [JsonPropertyName("basename")]
    public string Basename { get; set; } = "";

    [JsonPropertyName("label")]
    public string Label { get; set; } = "";

    /// <summary>
    /// Seconds since the Unix epoch, in UTC, as set by Add.
    /// </summary>
    [JsonPropertyName("deleted_at_unix")]
    public long DeletedAtUnix { get; set; }
}
