namespace S3BucketClient.Modules.FileSystem.Contracts;

/// <summary>
/// How to open a file, in the same vocabulary as the .NET <c>System.IO.FileMode</c>.
/// </summary>
public enum FileOpenMode
{
    /// <summary>Open an existing file; fail when it does not exist.</summary>
    Open,
    /// <summary>Create a new file; fail when it already exists.</summary>
    CreateNew,
    /// <summary>Open, or create when it does not exist.</summary>
    OpenOrCreate,
    /// <summary>Open an existing file and discard its contents; fail when it does not exist.</summary>
    Truncate,
    /// <summary>Create the file, replacing any file that is already there.</summary>
    CreateOrTruncate
}
