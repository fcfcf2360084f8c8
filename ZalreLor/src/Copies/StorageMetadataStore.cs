/*
 * Persistent store of the storage metadata the copy catalog needs without reading tape: the part
 * list of each multi-part descriptor, and the parsed footer (.fo4), session (.se4) and transaction
 * (.tr4) resources, keyed by tape basename. Entries are appended as JSON lines; on open the last
 * line of each key wins.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using NLog;

namespace ZalreLor.Copies;

public class StorageMetadataStore
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    private readonly ConcurrentDictionary<string, StorageMetadataEntry> _entries = new(StringComparer.Ordinal);
    private readonly object _writeLock = new();
    private readonly string _file;

    public StorageMetadataStore(DirectoryInfo directory)
    {
        directory.Create();
        _file = Path.Combine(directory.FullName, "entries.jsonl");
        Load();
    }

    public int Count => _entries.Count;

    /// <summary>Re-reads the persisted entries.</summary>
    public void Load()
    {
        if (!File.Exists(_file))
            return;
        foreach (var line in File.ReadLines(_file))
        {
            if (string.IsNullOrWhiteSpace(line))
                continue;
            try
            {
                if (JsonSerializer.Deserialize<StorageMetadataEntry>(line) is { } entry)
                    _entries[entry.Key] = entry;
            }
            catch (JsonException ex)
            {
                Log.Warn(ex, "StorageMetadataStore: skipping an unreadable line of {File}", _file);
            }
        }
    }

    /// <summary>The metadata kind a logical path needs, or null for files the catalog never parses.</summary>
    public static string? NeededKind(string logicalPath) =>
        Path.GetExtension(logicalPath).ToLowerInvariant() switch
        {
            ".fo4" => "Footer",
            ".se4" => "Session",
            ".tr4" => "Transaction",
            _ => null
        };

    public static StorageMetadataEntry? Parse(string key, string logicalPath, bool isPartialDescriptor, byte[] content)
    {
        try
        {
            if (isPartialDescriptor)
            {
                var parts = JsonSerializer.Deserialize<List<ZalreLor.PartInfo>>(content);
                return parts is null ? null : new StorageMetadataEntry { Key = key, Parts = parts.Select(p => p.Path).ToList() };
            }

            return NeededKind(logicalPath) switch
            {
                "Footer" => JsonSerializer.Deserialize<FooterInfo>(content) is { } f ? new StorageMetadataEntry { Key = key, Footer = f } : null,
                "Session" => JsonSerializer.Deserialize<SessionInfo>(content) is { } s ? new StorageMetadataEntry { Key = key, Session = s } : null,
                "Transaction" => JsonSerializer.Deserialize<TransactionInfo>(content) is { } t ? new StorageMetadataEntry { Key = key, Transaction = t } : null,
                _ => null
            };
        }
        catch (JsonException ex)
        {
            Log.Debug(ex, "StorageMetadataStore.Parse: {Path} ({Key}) is not parseable metadata", logicalPath, key);
            return null;
        }
    }

    public void Put(StorageMetadataEntry entry)
    {
        _entries[entry.Key] = entry;
        lock (_writeLock)
            File.AppendAllText(_file, JsonSerializer.Serialize(entry) + "\n");
    }

    public StorageMetadataEntry? Get(string key) => _entries.GetValueOrDefault(key);
}

public class StorageMetadataEntry
{
    public string Key { get; set; } = string.Empty;
    public IReadOnlyList<string>? Parts { get; set; }
    public FooterInfo? Footer { get; set; }
    public SessionInfo? Session { get; set; }
    public TransactionInfo? Transaction { get; set; }
}
