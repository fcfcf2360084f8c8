using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.FileSystem.Domain.ValueObjects;

namespace S3BucketClient.Modules.FileSystem.Domain.Services;

/// <summary>
/// Maps virtual paths to S3 object keys under an optional root prefix. Files map to the key itself, directories to the key
/// with a trailing slash, inside the optional root prefix.
/// </summary>
public sealed class ObjectKeyMapper
{
    /// <summary>0x2F.</summary>
    public const char Delimiter = '/';

    /// <summary>Gets the normalized prefix always ending in a slash (empty when there is no root prefix).</summary>
    public string RootPrefix { get; }

    /// <summary>Creates a mapper for the given root prefix.</summary>
    public ObjectKeyMapper(string rootPrefix)
    {
        // Only leading and trailing separators are trimmed. "\data\" and "/data/" both become
        // "data/".
        string normalized = rootPrefix.Replace('\\', '/').Trim('/');
        RootPrefix = normalized.Length == 0 ? string.Empty : normalized + Delimiter;
    }

    /// <summary>Gets the object key of the file at the path; the root has no key.</summary>
    public string ToFileKey(VirtualPath path)
    {
        if (path.IsRoot)
            throw new ArgumentException("The root is not a file.", nameof(path));
        return RootPrefix + path.Relative;
    }

    /// <summary>Gets the listing prefix of the directory at the path.</summary>
    public string ToDirectoryPrefix(VirtualPath path) => path.IsRoot ? RootPrefix : RootPrefix + path.Relative + Delimiter;

    /// <summary>Gets the object key of the directory marker itself; the root has no marker.</summary>
    public string ToDirectoryMarkerKey(VirtualPath path)
    {
        if (path.IsRoot)
            throw new ArgumentException("The root has no marker.", nameof(path));
        // A marker key is the directory prefix itself, so root prefix "data/" and path "/docs"
        // give "data/docs/".
        return ToDirectoryPrefix(path);
    }

    /// <summary>Maps an object key back to its virtual path, returning null for a key outside the root prefix or invalid.</summary>
    public VirtualPath? FromKey(string key)
    {
        // The comparison is ordinal, so prefix matching is case-sensitive.
        if (!key.StartsWith(RootPrefix, StringComparison.Ordinal))
            return null;
        // Trailing slashes are removed so that a directory marker "data/docs/" maps to "/docs". A
        // key equal to the root prefix maps to the root.
        string relative = key[RootPrefix.Length..].TrimEnd(Delimiter);
        if (relative.Length == 0)
            return VirtualPath.Root;
        try
        {
            // Parse also collapses repeated slashes, so "data/a//b" maps to "/a/b". A key with a
            // "." or ".." segment returns null instead of throwing.
            return VirtualPath.Parse(relative);
        }
        catch (FileSystemException)
        {
            return null;
        }
    }

    /// <summary>Gets the immediate child name under a directory prefix, or null for a nested or invalid name.</summary>
    public static string? ChildName(string directoryPrefix, string keyOrPrefix)
    {
        if (!keyOrPrefix.StartsWith(directoryPrefix, StringComparison.Ordinal))
            return null;
        string name = keyOrPrefix[directoryPrefix.Length..].TrimEnd(Delimiter);
        // With prefix "docs/", the key "docs/a/" yields "a", while "docs/a/b" is nested and yields
        // null.
        if (name.Length == 0 || name == "." || name == ".." || name.Contains(Delimiter) || name.Contains('\\'))
            return null;
        return name;
    }
}
