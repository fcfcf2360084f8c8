/*
 * Persistent reclamation state per tape label (draining, drained, failed, formatting), kept so a
 * restart still treats a tape under reclamation as draining. One JSON file, rewritten on change.
 */
using System.Text.Json;
using NLog;

namespace ZalreLor.Reclamation;

public class ReclamationStateStore
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    private readonly object _lock = new();
    private readonly string _file;
    private readonly Dictionary<string, ReclamationStateEntry> _entries;

    public ReclamationStateStore(DirectoryInfo directory)
    {
        directory.Create();
        _file = Path.Combine(directory.FullName, "reclamation.json");
        _entries = new Dictionary<string, ReclamationStateEntry>(StringComparer.Ordinal);
        if (!File.Exists(_file))
            return;
        try
        {
            foreach (var entry in JsonSerializer.Deserialize<List<ReclamationStateEntry>>(File.ReadAllBytes(_file)) ?? [])
                _entries[entry.Label] = entry;
        }
        catch (Exception ex)
        {
            Log.Warn(ex, "ReclamationStateStore: {File} is unreadable — starting empty", _file);
        }
    }

    public ReclamationStateEntry? Get(string label)
    {
        lock (_lock)
            return _entries.GetValueOrDefault(label);
    }

    public void Set(string label, EReclamationStatus status, string? message)
    {
        lock (_lock)
        {
            _entries[label] = new ReclamationStateEntry(label, status, message, DateTime.UtcNow);
            save();
        }
    }

    public void Remove(string label)
    {
        lock (_lock)
        {
            if (_entries.Remove(label))
                save();
        }
    }

    public IReadOnlyDictionary<string, ReclamationStateEntry> Snapshot()
    {
        lock (_lock)
            return new Dictionary<string, ReclamationStateEntry>(_entries, StringComparer.Ordinal);
    }

    private void save()
    {
        var temp = _file + ".tmp";
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(_entries.Values.ToList()));
        File.Move(temp, _file, overwrite: true);
    }
}

public sealed record ReclamationStateEntry(string Label, EReclamationStatus Status, string? Message, DateTime UpdatedUtc);
