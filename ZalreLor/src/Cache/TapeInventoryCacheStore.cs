/*
 * Persists one inventory record per tape label as a JSON file and serves the records from memory.
 * The constructor loads every readable, current-schema, labelled file into a concurrent
 * dictionary, and Get reads only that dictionary. Put, TryUpdate and Remove change the dictionary
 * and then the file under a lock per label, so writers of one label go one at a time while
 * different labels proceed in parallel. A failed disk write or delete is only logged, and the
 * in-memory state stays as changed.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using NLog;

namespace ZalreLor.Cache;
/// <summary>
/// On-disk store for <see cref="CachedTapeInventory"/> entries.
///
/// One JSON file per tape label, named by the label itself, all rooted under the
/// directory passed at construction.
///
/// Startup load skips files whose <see cref="CachedTapeInventory.SchemaVersion"/> isn't
/// <see cref="CachedTapeInventory.CURRENT_SCHEMA_VERSION"/>, or whose JSON can't be deserialised,
/// or whose <see cref="CachedTapeInventory.Label"/> is empty, logs the filename,
/// and continues. The next scan repopulates the cache, so schema bumps need nothing
/// beyond a daemon restart.
///
/// Writes are atomic: write to <c>{path}.tmp</c>, fsync, then <c>File.Move(overwrite: true)</c>.
/// A crash or power-loss before <c>File.Move</c> leaves the previous copy untouched; the
/// daemon comes back with the same cached entry it had before the attempted write.
///
/// Concurrency: one write at a time per label, guarded by a per-label lock held in a
/// sidecar dictionary. Reads go to the in-memory entries, which are replaced whole.
/// Different labels don't contend.
/// </summary>
public sealed class TapeInventoryCacheStore : IDisposable
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    // Characters outside [A-Za-z0-9._-] are replaced, so a label like "WWFile_00025" maps
    // to "WWFile_00025.json" on disk; an unexpected label with '/' or whitespace would have
    // its slash replaced so the file lands under the store directory instead of climbing out.
    private static readonly Regex UnsafeChars = new(@"[^A-Za-z0-9._-]", RegexOptions.Compiled);

    private readonly DirectoryInfo _storeDirectory;
    /// <summary>
    /// Keyed by the Label inside each record rather than by its file name; if two files hold the
    /// same label at load, the one read last wins.
    /// </summary>
    private readonly ConcurrentDictionary<string, CachedTapeInventory> _entries = new();

    // Per-label write lock, keyed on the label exactly as used as a key.
    // Locks live forever per label, which is fine: a daemon sees a bounded number of
    // distinct labels over its lifetime, and the lock objects are tiny.
    private readonly ConcurrentDictionary<string, object> _labelLocks = new();
    private bool _disposed;

    public TapeInventoryCacheStore(DirectoryInfo storeDirectory)
    {
        ArgumentNullException.ThrowIfNull(storeDirectory);
        _storeDirectory = storeDirectory;
        _storeDirectory.Create();

        int loaded = 0;
        int skipped = 0;

        // Only *.json is read, so a .tmp file left by an interrupted Put is ignored here and
        // truncated by the next Put of that label.
        foreach (var file in _storeDirectory.EnumerateFiles("*.json"))
        {
            try
            {
                var bytes = File.ReadAllBytes(file.FullName);
                var entry = JsonSerializer.Deserialize<CachedTapeInventory>(bytes);
                // A file holding JSON null deserialises to null and is counted as skipped.
                if (entry is null)
                {
                    skipped++;
                    continue;
                }
                if (entry.SchemaVersion != CachedTapeInventory.CURRENT_SCHEMA_VERSION)
                {
                    // Forward-compat skip-and-recompute: a schema bump must not brick the daemon.
                    // The next scan of the tape writes the entry again.
                    Log.Info("TapeInventoryCacheStore: skipping {File} — schema version {V} != current {Current}",
                        file.Name, entry.SchemaVersion, CachedTapeInventory.CURRENT_SCHEMA_VERSION);
                    skipped++;
                    continue;
                }
                if (string.IsNullOrEmpty(entry.Label))
                {
                    Log.Warn("TapeInventoryCacheStore: skipping {File} — empty Label", file.Name);
                    skipped++;
                    continue;
                }
                _entries[entry.Label] = entry;
                loaded++;
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "TapeInventoryCacheStore: unable to deserialize {File}, skipping", file.FullName);
                skipped++;
            }
        }

        Log.Info("TapeInventoryCacheStore: loaded {Loaded} entries, skipped {Skipped} from {Dir}",
            loaded, skipped, _storeDirectory.FullName);
    }

    // Read-only lookup. Returns the in-memory entry, or null if the label hasn't been
    // stored in this process's lifetime AND no on-disk entry was found at startup. The
    // cache stays pure of device I/O; whether the entry still fits the tape is the
    // caller's decision.
    public CachedTapeInventory? Get(string label)
    {
        // A null or empty label throws instead of returning null.
        ArgumentException.ThrowIfNullOrEmpty(label);
        return _entries.TryGetValue(label, out var e) ? e : null;
    }

    // Atomic publish: serialise + write to {path}.tmp, fsync, then File.Move with
    // overwrite. Crashes before Move leave the previous copy.
    //
    // The per-label lock guards double-Put from concurrent writers of the same label.
    public void Put(CachedTapeInventory entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentException.ThrowIfNullOrEmpty(entry.Label);

        // GetOrAdd always returns the one object stored for the key, even when racing callers both
        // run the factory, so every writer of a label locks the same object.
        var lockKey = _labelLocks.GetOrAdd(entry.Label, _ => new object());
        lock (lockKey)
        {
            // The dictionary is updated before the write, so Get sees the new entry at once and
            // keeps it even if the disk write below fails.
            _entries[entry.Label] = entry;

            try
            {
                var path = pathForLabel(entry.Label);
                var json = JsonSerializer.Serialize(entry);

                var tmpPath = path + ".tmp";
                // FileMode.Create truncates a .tmp file left by an earlier failed attempt.
                using (var fs = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    fs.Write(System.Text.Encoding.UTF8.GetBytes(json));
                    // The bytes reach the disk before the move, so after a power loss the path
                    // holds either the old complete file or the new one.
                    fs.Flush(flushToDisk: true);
                }
                File.Move(tmpPath, path, overwrite: true);
            }
            catch (Exception ex)
            {
                // Disk-write failure must not lose the in-memory entry - the next call to Get returns it.
                Log.Warn(ex, "TapeInventoryCacheStore: failed to persist entry for {Label}", entry.Label);
            }
        }
    }

    // Mutates an existing entry under the per-label lock. Returns true if the entry was
    // found and updated; false if the label has no entry yet (callers can then construct
    // one and Put it) or the update returned null.
    //
    // The lambda is invoked under the per-label lock so the read-modify-write is
    // atomic against concurrent Put / TryUpdate calls on the same label. Pass an
    // identity lambda (e.g. `e => e`) if you only want to trigger persistence without
    // changing fields; the return value still goes through Put and a new file is written.
    public bool TryUpdate(string label, Func<CachedTapeInventory, CachedTapeInventory?> update)
    {
        ArgumentException.ThrowIfNullOrEmpty(label);
        ArgumentNullException.ThrowIfNull(update);

        var lockKey = _labelLocks.GetOrAdd(label, _ => new object());
        lock (lockKey)
        {
            // A label with no entry returns false without calling the lambda.
            if (!_entries.TryGetValue(label, out var existing))
            {
                return false;
            }
            var updated = update(existing);
            if (updated is null)
            {
                return false;
            }
            // Re-key in case the caller swapped labels (defensive; should not happen).
            updated.Label = label;
            // Put takes the same per-label lock again; a C# lock is reentrant for the thread that
            // holds it, so this does not deadlock.
            Put(updated);
            return true;
        }
    }

    // Removes the in-memory entry and deletes the on-disk file if present. Safe for a missing file; used by RemoveAll.
    public bool Remove(string label)
    {
        ArgumentException.ThrowIfNullOrEmpty(label);
        var lockKey = _labelLocks.GetOrAdd(label, _ => new object());
        lock (lockKey)
        {
            // The file is deleted even when there was no in-memory entry, as for a file skipped at
            // load. The return value reports only the in-memory removal.
            var removedInMemory = _entries.TryRemove(label, out _);
            try
            {
                var path = pathForLabel(label);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "TapeInventoryCacheStore: failed to delete on-disk entry for {Label}", label);
            }
            return removedInMemory;
        }
    }

    // Bulk evict. Returns how many entries were removed.
    public int RemoveAll()
    {
        // Works on a snapshot of the keys: labels added during the loop are left alone, and one
        // removed by another thread in the meantime is not counted.
        var labels = _entries.Keys.ToArray();
        int removed = 0;
        foreach (var label in labels)
        {
            if (Remove(label))
            {
                removed++;
            }
        }
        return removed;
    }

    // Snapshot accessor, e.g. for listing cached labels.
    public IReadOnlyCollection<CachedTapeInventory> Snapshot() => _entries.Values.ToArray();

    public int Count => _entries.Count;

    public void Dispose()
    {
        // Only sets the flag, since files are opened per write and no handle is held between
        // calls.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
    }

    // Deterministic file name per label: "<label>.json" with unsafe characters replaced
    // by underscores.
    private string pathForLabel(string label)
    {
        // For example, "TAPE 01/A" becomes "TAPE_01_A.json" under the store directory.
        var safe = UnsafeChars.Replace(label, "_");
        return Path.Combine(_storeDirectory.FullName, safe + ".json");
    }
}
