using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.FileSystem.Resources;

namespace S3BucketClient.Modules.FileSystem.Domain.ValueObjects;

/// <summary>
/// An absolute, normalized virtual path within the mounted bucket. The root is "/" and paths never end with a slash.
/// </summary>
public readonly record struct VirtualPath
{
    /// <summary>Gets the root path.</summary>
    public static VirtualPath Root { get; } = new("/");

    /// <summary>
    /// Only Parse and Combine build values, so Value always starts with "/" and has no trailing or
    /// empty segment.
    /// </summary>
    private VirtualPath(string value)
    {
        Value = value;
    }

    /// <summary>Gets the absolute path value.</summary>
    public string Value { get; }

    /// <summary>Gets whether this is the root.</summary>
    public bool IsRoot => Value == "/";

    /// <summary>Gets the final segment, or an empty string for the root.</summary>
    public string Name => IsRoot ? string.Empty : Value[(Value.LastIndexOf('/') + 1)..];

    /// <summary>Gets the parent path; the root's parent is the root itself.</summary>
    public VirtualPath Parent
    {
        get
        {
            if (IsRoot)
                return this;
            int separator = Value.LastIndexOf('/');
            // A separator at index 0 means the parent is the root, so "/a" gives "/" and "/a/b"
            // gives "/a".
            return separator == 0 ? Root : new VirtualPath(Value[..separator]);
        }
    }

    /// <summary>Gets the path relative to the bucket root without a leading slash (empty for the root).</summary>
    public string Relative => IsRoot ? string.Empty : Value[1..];

    /// <summary>Combines this path with a single name, raising <c>InvalidPath</c> for an invalid name.</summary>
    public VirtualPath Combine(string name)
    {
        // The bare name is passed as the full path so the error message shows the offending name.
        ValidateSegment(name, name);
        return new VirtualPath(IsRoot ? "/" + name : Value + "/" + name);
    }

    /// <summary>Checks whether this path is the given ancestor or is inside it.</summary>
    public bool IsSameOrDescendantOf(VirtualPath ancestor) =>
        ancestor.IsRoot || Value == ancestor.Value || Value.StartsWith(ancestor.Value + "/", StringComparison.Ordinal);

    /// <summary>Parses a path, raising a FileSystemException for a string with a relative or invalid segment.</summary>
    public static VirtualPath Parse(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        // Backslashes count as separators and empty segments are dropped, so "\a//b/" parses to
        // "/a/b".
        string[] segments = path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        // "", "/" and "///" all parse to the root.
        if (segments.Length == 0)
            return Root;
        foreach (string segment in segments)
            ValidateSegment(segment, path);
        return new VirtualPath("/" + string.Join('/', segments));
    }

    /// <inheritdoc />
    public override string ToString() => Value;

    private static void ValidateSegment(string segment, string fullPath)
    {
        // Rejecting "." and ".." stops a path from climbing above the root. NUL and separators
        // cannot appear inside a single name.
        if (segment.Length == 0 || segment == "." || segment == ".." || segment.Contains('/') || segment.Contains('\\') || segment.Contains('\0'))
            throw new FileSystemException(FileSystemError.InvalidPath, string.Format(Strings.InvalidPath, fullPath));
    }
}
