/*
 * Keeps file descriptors in two layers: a concurrent map filled from JSON snapshot files when the
 * store is built, and a lock-guarded dictionary of pending entries that FlushAsync moves into that
 * map and writes out as one new snapshot. At construction, leftover temp files are deleted and
 * snapshots are loaded in timestamp order, so a later file's entry replaces an earlier one. Keys
 * containing '/' are reduced to their file name. Too many files, or any reduced key, trigger a
 * merge into one file. Each snapshot is written under a temp name, forced to disk and then
 * renamed, and disposal flushes whatever is still pending.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using ZalreLor.Library;

namespace ZalreLor;

public class FileDescriptorStore
    : IAsyncDisposable, IDisposable
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Number of loaded snapshot files above which the store compacts them on load.
    /// </summary>
    public const int CompactionThreshold = 32;

    private const string FilePrefix = "descriptors-";
    /// <summary>
    /// Snapshots are written under a temp name and then renamed into place.
    /// </summary>
    private const string TempSuffix = ".tmp";

    /// <summary>
    /// Holds everything loaded from disk, plus entries already flushed or being flushed; GetEntry
    /// reads it without taking the lock.
    /// </summary>
    private readonly ConcurrentDictionary<string, FileDescriptor> _preloadedDescriptors = new();
    /// <summary>
    /// Pending entries. Every change to this dictionary, and every update to the loaded map made
    /// together with one, happens under a lock on this object.
    /// </summary>
    private readonly Dictionary<string, FileDescriptor> _descriptors = new();
    /// <summary>
    /// Allows only one FlushAsync at a time, so only one batch is detached and written at once.
    /// </summary>
    private        readonly SemaphoreSlim              _flushLock   = new(1, 1);
    
    /// <summary>
    /// Mirrors _descriptors.Count and is always written under the lock, so GetEntry can skip the
    /// lock when nothing is pending.
    /// </summary>
    private int _hotCount;
    
    public FileDescriptorStore(DirectoryInfo storeDirectory)
    {
        _storeDirectory = storeDirectory;

        // Clean up any *.json.tmp a previous writer left behind. Best-effort.
        foreach (FileInfo staleTemp in _storeDirectory.EnumerateFiles("*.json" + TempSuffix))
        {
            try
            {
                staleTemp.Delete();
            }
            catch (Exception e)
            {
                Log.Warn(e, "Unable to delete stale temp file '{File}'", staleTemp.FullName);
            }
        }

        // Normalize keys on load: path-style keys are collected separately from native keys.
        Dictionary<string, FileDescriptor> normalized = new();
        List<FileInfo> loadedFiles = [];
        // The list is built before loading starts. Given the ordering, files stamped 1000 and 2000
        // that both hold key "a" leave the 2000 version in the map.
        foreach (FileInfo file in _storeDirectory.EnumerateFiles("*.json").OrderBy(fileOrderKey).ToList())
        {
            try
            {
                Dictionary<string, FileDescriptor>? loaded =
                    JsonSerializer.Deserialize<Dictionary<string, FileDescriptor>>(
                        File.ReadAllText(file.FullName));
                if (loaded == null) continue;

                foreach ((string key, FileDescriptor descriptor) in loaded)
                {
                    string normalizedKey = NormalizeKey(key);
                    // A key ending in '/' reduces to an empty name and is dropped.
                    if (string.IsNullOrEmpty(normalizedKey)) continue;

                    // Only keys that changed go to the separate map; for example, "dir/x.dat"
                    // becomes "x.dat" there.
                    if (!string.Equals(normalizedKey, key, StringComparison.Ordinal))
                        normalized[normalizedKey] = descriptor;
                    else
                        _preloadedDescriptors[key] = descriptor;
                }
                // Only parsed, non-null files are counted, so files that failed or held null are
                // never deleted by compaction.
                loadedFiles.Add(file);
            }
            catch (Exception e)
            {
                Log.Warn(e, "Unable to load descriptors from file '{File}'", file.FullName);
            }
        }

        // Legacy path-keyed entries only fill in keys that no native-key file already holds.
        int normalizedCount = 0;
        foreach ((string key, FileDescriptor descriptor) in normalized)
        {
            // TryAdd lets native keys win; normalizedCount counts only names that no native key
            // already held.
            if (_preloadedDescriptors.TryAdd(key, descriptor)) normalizedCount++;
        }
        if (normalized.Count > 0)
        {
            Log.Info("FileDescriptorStore: normalized {Count} legacy path-keyed descriptors to basename keys " +
                     "({Recovered} not otherwise present)", normalized.Count, normalizedCount);
        }

        Log.Info("FileDescriptorStore: loaded {Count} descriptors from {Files} files in {Dir}",
                 _preloadedDescriptors.Count, loadedFiles.Count, _storeDirectory.FullName);

        // Compact when too many files were loaded, or when legacy keys were normalized.
        if (loadedFiles.Count > CompactionThreshold || (normalized.Count > 0 && loadedFiles.Count > 0))
        {
            compact(loadedFiles);
        }
    }

    private void compact(List<FileInfo> loadedFiles)
    {
        try
        {
            // The merged file is written in full before any old file is deleted; if writing
            // throws, nothing is deleted.
            Dictionary<string, FileDescriptor> consolidated = new(_preloadedDescriptors);
            // Tagged so a compacted file is identifiable on disk.
            string written  = writeSnapshotAsync(consolidated, "compacted-", CancellationToken.None).GetAwaiter().GetResult();

            int deleted = 0;
            foreach (FileInfo file in loadedFiles)
            {
                try
                {
                    file.Delete();
                    deleted++;
                }
                catch (Exception e)
                {
                    // One stale file is harmless — the merge already superseded it.
                    Log.Warn(e, "FileDescriptorStore: compaction could not delete '{File}' (harmless duplicate)", file.FullName);
                }
            }

            Log.Info("FileDescriptorStore: compacted {Files} files into {Path} ({Count} descriptors)",
                     deleted, Path.GetFileName(written), consolidated.Count);
        }
        catch (Exception e)
        {
            // If the write fails, the originals remain and are merged again on the next load.
            Log.Warn(e, "FileDescriptorStore: compaction failed — keeping the original files");
        }
    }

    private static string NormalizeKey(string key)
    {
        // Path-style keys are reduced to their file name.
        return key.Contains('/') ? Path.GetFileName(key) : key;
    }
    private readonly DirectoryInfo _storeDirectory;

    /// <summary>
    /// Adds a brand-new entry. A name that already exists needs <see cref="UpdateEntry"/>.
    /// </summary>
    public void AddEntry(string name, FileDescriptor descriptor)
    {
        lock (_descriptors)
        {
            // Add throws on a name already pending, but a name that exists only in the loaded map
            // is accepted and takes precedence in GetEntry.
            _descriptors.Add(name, descriptor);
            _hotCount = _descriptors.Count;
        }
    }

    /// <summary>
    /// Adds or replaces the entry for a name.
    /// </summary>
    public void UpdateEntry(string name, FileDescriptor descriptor)
    {
        lock (_descriptors)
        {
            _descriptors[name] = descriptor;
            _hotCount = _descriptors.Count;
        }
    }

    /// <summary>
    /// Re-points an existing entry at a new logical path. Returns false when the name is unknown.
    /// </summary>
    public bool UpdateEntryPath(string name, string newLogicalPath)
    {
        lock (_descriptors)
        {
            if (_descriptors.TryGetValue(name, out FileDescriptor hot))
            {
                // The pending object is changed in place and will be written at the next flush.
                hot.Path = newLogicalPath;
                return true;
            }

            if (_preloadedDescriptors.TryGetValue(name, out FileDescriptor preloaded))
            {
                // The loaded instance is left as it was. The clone goes into pending so the next
                // flush writes it, and into the loaded map so both layers agree.
                FileDescriptor copy = preloaded.Clone();
                copy.Path = newLogicalPath;
                _descriptors[name]           = copy;
                _hotCount = _descriptors.Count;
                _preloadedDescriptors[name]  = copy;
                return true;
            }
        }

        // A name in neither map changes nothing.
        return false;
    }

    /// <summary>
    /// Sets the start position of an entry. Returns false when the entry is unknown or
    /// already has that position.
    /// </summary>
    public bool SetStartPosition(string name, TapePosition position)
    {
        lock (_descriptors)
        {
            FileDescriptor? descriptor;

            // Pending entries are checked first, then the loaded map.
            if (_descriptors.TryGetValue(name, out descriptor) == false)
            {
                if (_preloadedDescriptors.TryGetValue(name, out descriptor) == false)
                    return false;
            }

            // No-op when set to the same value.
            if (descriptor.GetStartPosition() == position)
                return false;

            // The same clone-and-store-in-both pattern as UpdateEntryPath, so the next flush
            // writes the new position.
            var clone = descriptor.Clone();
            clone.SetStartPosition(position);

            _descriptors[name]           = clone;
            _hotCount = _descriptors.Count;
            _preloadedDescriptors[name]  = clone;
            return true;
        }
    }

    /// <summary>
    /// Gets an entry by name, pending entries first. Returns null when absent.
    /// </summary>
    public FileDescriptor? GetEntry(string name)
    {
        // When nothing is pending, the lock is skipped and only the concurrent map is consulted.
        if (Volatile.Read(ref _hotCount) > 0)
        {
            lock (_descriptors)
            {
                if (_descriptors.TryGetValue(name, out FileDescriptor? dirty))
                    return dirty;
            }
        }

        if (_preloadedDescriptors.TryGetValue(name, out FileDescriptor? preloaded) == false)
            return null;

        return preloaded;
    }

    public async ValueTask DisposeAsync()
    {
        await FlushAsync();
    }

    public void Dispose()
    {
        // This blocks until the pending batch has been written, and rethrows if the write fails.
        FlushAsync().GetAwaiter().GetResult();
    }

    /// <summary>All descriptors, preloaded + hot. An entry in both counts once.</summary>
    public int Count
    {
        get
        {
            lock (_descriptors)
            {
                // For example, 10 loaded entries and 3 pending, one of which is also loaded, give
                // 10 + 2 = 12.
                return _preloadedDescriptors.Count +
                       _descriptors.Keys.Count(k => !_preloadedDescriptors.ContainsKey(k));
            }
        }
    }

    public int PendingCount
    {
        get
        {
            lock (_descriptors)
            {
                // Counts only entries not yet flushed.
                return _descriptors.Count;
            }
        }
    }

    /// <summary>
    /// Writes the pending entries to a new snapshot file.
    /// </summary>
    public async Task FlushAsync(CancellationToken cancellationToken = default)
    {
        // A second flush waits for the first one to finish.
        await _flushLock.WaitAsync(cancellationToken);
        try
        {
            // Detach the batch under the store lock; the file is written outside it.
            Dictionary<string, FileDescriptor> descriptors;
            lock (_descriptors)
            {
                // Returning here still runs the finally block, so the semaphore is released.
                if (_descriptors.Count < 1)
                    return;

                // A copy is taken before Clear, so the batch is independent of later adds.
                descriptors = _descriptors.ToDictionary(kv => kv.Key, kv => kv.Value);
                // Entries stay visible through the preloaded map while the write is in progress.
                foreach ((string key, FileDescriptor value) in descriptors)
                    _preloadedDescriptors[key] = value;

                _descriptors.Clear();
                Volatile.Write(ref _hotCount, 0);
            }

            try
            {
                await writeSnapshotAsync(descriptors, "", cancellationToken);
            }
            catch
            {
                // Put the batch back — never lose descriptors on a failed write.
                lock (_descriptors)
                {
                    foreach ((string key, FileDescriptor value) in descriptors)
                        _descriptors.TryAdd(key, value);
                    _hotCount = _descriptors.Count;
                }
                // The batch is back in pending, so a later flush writes it again.
                throw;
            }
        }
        finally
        {
            _flushLock.Release();
        }
    }

    /// <summary>
    /// Writes one snapshot file: temp name, flush to disk, then rename.
    /// </summary>
    private async Task<string> writeSnapshotAsync(
        IReadOnlyDictionary<string, FileDescriptor> descriptors, string tag, CancellationToken cancellationToken)
    {
        long timestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Timestamp, tag and GUID keep snapshot names unique.
        string file =
            $"{FilePrefix}{timestampMs}-{tag}{Guid.NewGuid():N}-{descriptors.Count}.json";
        string path = Path.Combine(_storeDirectory.FullName, file);
        string tmp  = path + TempSuffix;

        try
        {
            // CreateNew throws if the temp name already exists instead of overwriting it.
            await using (FileStream stream = new(tmp, FileMode.CreateNew, FileAccess.Write,
                                                 FileShare.None, 81920, useAsync: true))
            {
                await JsonSerializer.SerializeAsync(stream, descriptors, cancellationToken: cancellationToken);
                await stream.FlushAsync(cancellationToken);
                // Force the data out of the page cache before the rename.
                stream.Flush(flushToDisk: true);
            }
            // Renaming only after the data is on disk means a crash leaves either a .tmp file,
            // which the constructor deletes, or a complete .json file.
            File.Move(tmp, path);
            return path;
        }
        catch
        {
            // The original exception is rethrown even if cleanup fails.
            try { File.Delete(tmp); } catch { /* best effort — never mask the write failure */ }
            throw;
        }
    }

    /// <summary>
    /// Load order: the timestamp embedded in the file name (seconds or milliseconds),
    /// otherwise the file's last write time.
    /// </summary>
    private static long fileOrderKey(FileInfo file)
    {
        string stem = Path.GetFileNameWithoutExtension(file.Name);
        if (stem.StartsWith(FilePrefix, StringComparison.Ordinal))
        {
            string rest    = stem[FilePrefix.Length..];
            int    dash    = rest.IndexOf('-');
            // Takes the text before the first dash, so "descriptors-1234-x" yields 1234. Values
            // below 100,000,000,000 are treated as seconds, so 1234 orders as 1,234,000 ms.
            if (long.TryParse(dash < 0 ? rest : rest[..dash], out long stamp))
                return stamp >= 100_000_000_000L ? stamp : stamp * 1000L; // seconds -> ms
        }
        // Used for names without the prefix or without a numeric stamp.
        return new DateTimeOffset(file.LastWriteTimeUtc).ToUnixTimeMilliseconds();
    }
}
