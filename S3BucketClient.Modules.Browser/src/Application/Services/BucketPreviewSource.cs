/*
 * Adapts one bucket file-system entry to a preview source. The name and length come from the
 * entry, and each range read is forwarded to the file system by path.
 */
using S3BucketClient.Modules.FileSystem.Contracts;

namespace S3BucketClient.Modules.Browser.Application.Services;

public sealed class BucketPreviewSource(IBucketFileSystem fileSystem, FileSystemEntry entry) : IPreviewSource
{
    public string Name => entry.Name;
    public long Length => entry.Size;

    public Task<int> ReadAsync(long offset, Memory<byte> buffer, CancellationToken cancellationToken) =>
        fileSystem.ReadRangeAsync(entry.Path, offset, buffer, cancellationToken);
}
