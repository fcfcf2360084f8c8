using S3BucketClient.Modules.FileSystem.Contracts;

namespace S3BucketClient.Tests.Shared;

/// <summary>A file system that only reports being closed: the tests that use it never touch its files.</summary>
internal sealed class FakeFileSystem(Action disposed) : IBucketFileSystem
{
    public string VolumeLabel => "fake";
    public bool IsReadOnly => false;

    public ValueTask DisposeAsync()
    {
        disposed();
        return ValueTask.CompletedTask;
    }

    public Task<FileSystemEntry?> GetEntryAsync(string path, CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task<IReadOnlyList<FileSystemEntry>> ListDirectoryAsync(string path, CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task<FileHandle> OpenFileAsync(string path, FileOpenOptions options, CancellationToken cancellationToken) => throw new NotSupportedException();
    public FileSystemEntry GetOpenFileEntry(FileHandle handle) => throw new NotSupportedException();
    public Task<int> ReadAsync(FileHandle handle, long offset, Memory<byte> buffer, CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task<int> WriteAsync(FileHandle handle, long offset, ReadOnlyMemory<byte> data, CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task SetLengthAsync(FileHandle handle, long length, CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task FlushAsync(FileHandle handle, CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task CloseAsync(FileHandle handle, CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task CreateDirectoryAsync(string path, CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task DeleteFileAsync(string path, CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task DeleteDirectoryAsync(string path, CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task MoveAsync(string sourcePath, string destinationPath, bool replaceExisting, CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task<ObjectAccessControl> GetAccessControlAsync(string path, CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task SetAccessControlAsync(string path, ObjectAccessControl accessControl, CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task<IReadOnlyDictionary<string, string>> GetMetadataAsync(string path, CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task SetMetadataAsync(string path, IReadOnlyDictionary<string, string> metadata, CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task<ShareLink> CreateShareLinkAsync(string path, ShareLinkRequest request, CancellationToken cancellationToken) => throw new NotSupportedException();
}
