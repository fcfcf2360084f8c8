using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.Sync.Application.Abstractions;
using S3BucketClient.Modules.Sync.Domain.ValueObjects;

namespace S3BucketClient.Modules.Sync.Application.Services;

/// <summary>
/// The sync's two addresses: LOCAL is a real folder, REMOTE is a prefix in the open bucket.
/// Both are flattened into <see cref="TreeEntry"/> values identified by their relative path —
/// the diff and the actions never need to know which side is which.
/// </summary>
public sealed class LocalSide(ILocalFileTree tree) : ISyncSide
{
    public Task<bool> RootExistsAsync(CancellationToken cancellationToken)
        => tree.RootExistsAsync(cancellationToken);

    public Task<IReadOnlyList<TreeEntry>> ListAsync(string relativeDirectory, CancellationToken cancellationToken)
        => tree.ListAsync(relativeDirectory, cancellationToken);

    public Task<TreeEntry?> StatAsync(string relativePath, CancellationToken cancellationToken)
        => tree.StatAsync(relativePath, cancellationToken);
}

public sealed class RemoteSide(IBucketFileSystem fileSystem, string rootPath) : ISyncSide
{
    /// <summary>The absolute root prefix of this side, with a leading slash.</summary>
    public string Root { get; } = Normalize(rootPath);

    /// <summary>The underlying bucket file system (used for version access and deletes).</summary>
    public IBucketFileSystem FileSystem => fileSystem;

    /// <summary>The absolute remote path of a relative path.</summary>
    public string Absolute(string relativePath)
        => relativePath.Length == 0 ? Root : Root == "/" ? "/" + relativePath : Root + "/" + relativePath;

    public async Task<bool> RootExistsAsync(CancellationToken cancellationToken)
    {
        var entry = await fileSystem.GetEntryAsync(Root, cancellationToken);
        // The root counts as present only when it is a directory. A file at that path yields
        // false.
        return entry is { IsDirectory: true };
    }

    public async Task<IReadOnlyList<TreeEntry>> ListAsync(string relativeDirectory, CancellationToken cancellationToken)
    {
        var remote = await fileSystem.ListDirectoryAsync(Absolute(relativeDirectory), cancellationToken);
        var result = new List<TreeEntry>(remote.Count);
        foreach (var entry in remote)
        {
            // Unreadable entries are left out, so the tree treats them as absent.
            if (entry.IsUnreadable)
                continue;
            // Root-level entries use the bare name, giving for example "docs/a.txt" rather than
            // "/docs/a.txt".
            var relative = relativeDirectory.Length == 0 ? entry.Name : relativeDirectory + "/" + entry.Name;
            result.Add(ToTree(relative, entry));
        }

        return result;
    }

    public async Task<TreeEntry?> StatAsync(string relativePath, CancellationToken cancellationToken)
    {
        var entry = await fileSystem.GetEntryAsync(Absolute(relativePath), cancellationToken);
        // An unreadable entry is reported the same as a missing one.
        return entry is null || entry.IsUnreadable ? null : ToTree(relativePath, entry);
    }

    /// <summary>The comparison token of a remote file: its ETag without quotes, or
    /// <c>size-timestamp</c> when the server provides no ETag.</summary>
    public static string Token(FileSystemEntry entry)
    {
        // Surrounding quotes are stripped so the token compares the raw ETag value.
        var etag = entry.ETag?.Trim('"');
        if (!string.IsNullOrEmpty(etag))
            return etag;
        // The fallback changes whenever size or modification time changes. For example, a
        // 1024-byte file gives "1024-" followed by its UTC ticks.
        return $"{entry.Size}-{entry.LastModified.UtcTicks}";
    }

    /// <summary>
    /// Directories carry size 0 and no token, so only files are compared by content. A leading dot
    /// marks an entry hidden.
    /// </summary>
    public static TreeEntry ToTree(string relativePath, FileSystemEntry entry) => new(
        Path: relativePath,
        IsDirectory: entry.IsDirectory,
        Size: entry.IsDirectory ? 0 : entry.Size,
        Modified: entry.LastModified,
        Token: entry.IsDirectory ? null : Token(entry),
        IsHidden: entry.Name.StartsWith('.'));

    public static string Normalize(string path)
    {
        var segments = path.Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Backslashes and repeated or trailing slashes collapse. "a\\b//c/" becomes "/a/b/c", and
        // an empty path becomes "/".
        return segments.Length == 0 ? "/" : "/" + string.Join('/', segments);
    }
}
