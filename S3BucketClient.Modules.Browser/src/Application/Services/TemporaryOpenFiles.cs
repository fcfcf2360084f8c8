using System.Collections.Concurrent;

namespace S3BucketClient.Modules.Browser.Application.Services;

// Temp folders for the files that "Open with ..." hands to other apps, with just enough bookkeeping
// to take them back down: each one is tagged with the connection that owns it, and when that
// connection is removed its files go with it, instead of waiting for the next launch's sweep.
public static class TemporaryOpenFiles
{
    private static readonly ConcurrentDictionary<string, string> Owners =
        new(StringComparer.Ordinal);

    public static string Root { get; set; } = Path.Combine(Path.GetTempPath(), "S3BucketClient", "open");

    public static string Create(string name, string owner)
    {
        // Eight hex characters of a fresh GUID give every open its own folder, so two files with
        // the same name never overwrite each other's copy (for example
        // "…/open/3f2a9c1e/report.pdf").
        var folder = Path.Combine(Root, Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(folder);
        Owners[folder] = owner ?? "";

        return Path.Combine(folder, name);
    }

    // Drops the owner's folders. Whatever the viewer still has locked is given up for now and
    // tried next time around; it's only ever a copy of a file that's already out in its own folder.
    public static int Release(string owner)
    {
        var removed = 0;
        // The loop works on a snapshot, so removing entries while it runs is allowed, and so are
        // Create calls from other threads.
        foreach (var (folder, folderOwner) in Owners.ToArray())
        {
            if (folderOwner != owner)
            {
                continue;
            }

            if (TryDelete(folder))
            {
                // The entry is forgotten only once the folder is gone. A locked folder stays on
                // the books, so a later Release or DeleteAll tries it again.
                Owners.TryRemove(folder, out _);
                removed++;
            }
        }

        return removed;
    }

    // Everything the app made, for the start of a run.
    public static void DeleteAll()
    {
        foreach (var folder in Owners.Keys.ToArray())
        {
            if (TryDelete(folder))
            {
                Owners.TryRemove(folder, out _);
            }
        }

        DeleteLeftovers();
    }

    // Folders from before this bookkeeping existed, or from a run that ended without saying goodbye.
    public static void DeleteLeftovers()
    {
        if (!Directory.Exists(Root))
        {
            return;
        }

        foreach (var folder in Directory.EnumerateDirectories(Root))
        {
            // Tracked folders are skipped here. After DeleteAll, these are only the ones that were
            // still locked.
            if (!Owners.ContainsKey(folder))
            {
                TryDelete(folder);
            }
        }
    }

    // A folder the viewer still has open can't be removed; partway is fine.
    private static bool TryDelete(string folder)
    {
        try
        {
            // A folder that is already missing counts as deleted, so its entry is still dropped.
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }

            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
