using System.Text.Json;
using S3BucketClient.Modules.FileSystem.Application.Abstractions;
using S3BucketClient.Modules.FileSystem.Domain.Entities;

namespace S3BucketClient.Modules.FileSystem.Infrastructure.Cache;

/// <summary>
/// A content cache in one directory: each entry's content is a file named by its
/// <see cref="CachedObject.LocalFileName"/>, and the entries are listed in <c>index.json</c>
/// (<see cref="ContentCacheIndexFile"/>), so changes not yet uploaded survive a restart.
/// </summary>
public sealed class DiskContentCache : IContentCache
{
    private const string IndexFileName = "index.json";
    private const string TemporaryDirectoryName = "tmp";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _directory;
    private readonly long _maxBytes;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Dictionary<string, CachedObject>? _entries;

    public DiskContentCache(string directory, long maxBytes)
    {
        _directory = directory;
        _maxBytes = maxBytes;
    }

    public async Task<CachedObject?> GetAsync(string objectKey, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            return Load().GetValueOrDefault(objectKey);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<CachedObject> GetOrCreateEntryAsync(string objectKey, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var entries = Load();
            if (!entries.TryGetValue(objectKey, out var entry))
            {
                entry = new CachedObject
                {
                    ObjectKey = objectKey,
                    LocalFileName = Guid.NewGuid().ToString("N") + ".dat",
                    LastAccess = DateTimeOffset.UtcNow,
                };
                entries[objectKey] = entry;
                Save();
            }

            return entry;
        }
        finally
        {
            _gate.Release();
        }
    }

    public string GetContentPath(CachedObject entry) => Path.Combine(_directory, entry.LocalFileName);

    public async Task UpdateAsync(CachedObject entry, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            entry.LastAccess = DateTimeOffset.UtcNow;
            Load()[entry.ObjectKey] = entry;
            Save();
        }
        finally
        {
            _gate.Release();
        }
    }

    public Task RemoveAsync(string objectKey, CancellationToken cancellationToken)
        => ChangeAsync(entries =>
        {
            if (entries.Remove(objectKey, out var entry))
                DeleteContent(entry);
        }, cancellationToken);

    public Task RemovePrefixAsync(string prefix, CancellationToken cancellationToken)
        => ChangeAsync(entries =>
        {
            foreach (var key in entries.Keys.Where(key => key.StartsWith(prefix, StringComparison.Ordinal)).ToList())
            {
                DeleteContent(entries[key]);
                entries.Remove(key);
            }
        }, cancellationToken);

    public Task RenameAsync(string sourceKey, string destinationKey, CancellationToken cancellationToken)
        => ChangeAsync(entries => Move(entries, sourceKey, destinationKey), cancellationToken);

    public Task RenamePrefixAsync(string sourcePrefix, string destinationPrefix, CancellationToken cancellationToken)
        => ChangeAsync(entries =>
        {
            foreach (var key in entries.Keys.Where(key => key.StartsWith(sourcePrefix, StringComparison.Ordinal)).ToList())
                Move(entries, key, destinationPrefix + key[sourcePrefix.Length..]);
        }, cancellationToken);

    public async Task<IReadOnlyList<CachedObject>> GetDirtyAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            return Load().Values.Where(entry => entry.IsDirty).ToList();
        }
        finally
        {
            _gate.Release();
        }
    }

    public string CreateTemporaryPath()
    {
        var directory = Path.Combine(_directory, TemporaryDirectoryName);
        Directory.CreateDirectory(directory);
        return Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
    }

    public Task TrimAsync(IReadOnlySet<string> pinnedKeys, CancellationToken cancellationToken)
        => ChangeAsync(entries =>
        {
            var total = entries.Values.Sum(ContentLength);
            // Least recently used first; pinned (open) and dirty entries always stay.
            foreach (var entry in entries.Values.OrderBy(entry => entry.LastAccess).ToList())
            {
                if (total <= _maxBytes)
                    break;
                if (entry.IsDirty || pinnedKeys.Contains(entry.ObjectKey))
                    continue;

                total -= ContentLength(entry);
                DeleteContent(entry);
                entries.Remove(entry.ObjectKey);
            }
        }, cancellationToken);

    public Task ClearCleanAsync(CancellationToken cancellationToken)
        => ChangeAsync(entries =>
        {
            foreach (var entry in entries.Values.Where(entry => !entry.IsDirty).ToList())
            {
                DeleteContent(entry);
                entries.Remove(entry.ObjectKey);
            }

            var temporary = Path.Combine(_directory, TemporaryDirectoryName);
            if (Directory.Exists(temporary))
                Directory.Delete(temporary, recursive: true);
        }, cancellationToken);

    private async Task ChangeAsync(Action<Dictionary<string, CachedObject>> change, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            change(Load());
            Save();
        }
        finally
        {
            _gate.Release();
        }
    }

    private void Move(Dictionary<string, CachedObject> entries, string sourceKey, string destinationKey)
    {
        if (!entries.Remove(sourceKey, out var entry))
            return;
        if (entries.Remove(destinationKey, out var replaced))
            DeleteContent(replaced);

        entry.ObjectKey = destinationKey;
        entries[destinationKey] = entry;
    }

    private long ContentLength(CachedObject entry)
    {
        var file = new FileInfo(GetContentPath(entry));
        return file.Exists ? file.Length : 0;
    }

    private void DeleteContent(CachedObject entry)
    {
        try
        {
            File.Delete(GetContentPath(entry));
        }
        catch (IOException)
        {
            // Still open elsewhere; the file is left for a later trim.
        }
    }

    /// <summary>Reads the index once; a missing or unreadable index starts empty.</summary>
    private Dictionary<string, CachedObject> Load()
    {
        if (_entries is not null)
            return _entries;

        Directory.CreateDirectory(_directory);
        _entries = new Dictionary<string, CachedObject>(StringComparer.Ordinal);
        var indexPath = Path.Combine(_directory, IndexFileName);
        try
        {
            if (File.Exists(indexPath)
                && JsonSerializer.Deserialize<ContentCacheIndexFile>(File.ReadAllText(indexPath), JsonOptions) is { SchemaVersion: 1 } index)
            {
                foreach (var entry in index.Objects)
                    _entries[entry.ObjectKey] = entry;
            }
        }
        catch (JsonException)
        {
            // An unreadable index is dropped; the content files are then unused and trimmed away.
        }

        return _entries;
    }

    private void Save()
    {
        var indexPath = Path.Combine(_directory, IndexFileName);
        var temporary = indexPath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(new ContentCacheIndexFile { Objects = _entries!.Values.ToList() }, JsonOptions));
        File.Move(temporary, indexPath, overwrite: true);
    }
}
