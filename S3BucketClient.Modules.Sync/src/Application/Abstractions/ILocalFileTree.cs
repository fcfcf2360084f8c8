using S3BucketClient.Modules.Sync.Domain.ValueObjects;

namespace S3BucketClient.Modules.Sync.Application.Abstractions;

/// <summary>
/// Abstract access to the local side of a synchronisation job.
/// </summary>
/// <remarks>
/// Paths passed to every member are relative to <see cref="RootPath"/>.
/// </remarks>
public interface ILocalFileTree
{
    string RootPath { get; }

    /// <summary>
    /// Kept apart from listing because a missing root (LocalRootMissing) and an empty side
    /// (SideEmpty) are different refusals.
    /// </summary>
    Task<bool> RootExistsAsync(CancellationToken cancellationToken);

    /// <summary>Direct children of a directory, metadata only.</summary>
    Task<IReadOnlyList<TreeEntry>> ListAsync(string relativeDirectory, CancellationToken cancellationToken);

    Task<TreeEntry?> StatAsync(string relativePath, CancellationToken cancellationToken);

    /// <summary>
    /// Gives a readable path for the file to <paramref name="use"/> and returns its result.
    /// </summary>
    Task<T> WithReadableFileAsync<T>(string relativePath, Func<string, Task<T>> use, CancellationToken cancellationToken);

    /// <summary>
    /// Replaces the file's content with what <paramref name="fill"/> writes to a temporary path,
    /// stamped with <paramref name="modified"/>.
    /// </summary>
    Task ReplaceFromTemporaryAsync(string relativePath, Func<string, Task> fill, DateTimeOffset modified, CancellationToken cancellationToken);

    Task CreateDirectoryAsync(string relativePath, CancellationToken cancellationToken);

    /// <summary>
    /// The trash choice is made per call, not fixed for the whole tree.
    /// </summary>
    Task DeleteFileAsync(string relativePath, bool toTrash, CancellationToken cancellationToken);

    /// <summary>
    /// Takes only empty directories, so the files and subdirectories beneath must be deleted first.
    /// </summary>
    Task DeleteEmptyDirectoryAsync(string relativePath, bool toTrash, CancellationToken cancellationToken);

    /// <summary>Rename or move within the root.</summary>
    Task MoveAsync(string relativePath, string newRelativePath, CancellationToken cancellationToken);

    /// <summary>
    /// MD5 of the whole content.
    /// </summary>
    Task<string> ComputeMd5Async(string relativePath, CancellationToken cancellationToken);
}
