namespace S3BucketClient.Modules.Browser.Application.Services;

/// <summary>
/// The filter-relevant facts of one entry as plain data: relative path, name,
/// kind, size and modification time. Lets the same filter definition apply to
/// browse tree entries and to recursive-search results alike.
/// </summary>
public readonly record struct EntryFacts(
    string Name,
    string RelativePath,
    bool IsDirectory,
    long Size,
    DateTimeOffset LastModified);
