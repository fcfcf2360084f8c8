namespace S3BucketClient.Modules.FileSystem.Application.Services;

using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using S3BucketClient.Modules.FileSystem.Application.Abstractions;
using S3BucketClient.Modules.FileSystem.Domain.Entities;
using S3BucketClient.Modules.FileSystem.Domain.ValueObjects;

/// <summary>The state the two halves of <see cref="RemoteDirectoryFileSystem"/> share.</summary>
public sealed partial class RemoteDirectoryFileSystem
{
    private readonly bool _clearCacheOnDispose;
    private readonly IRemoteFileProtocol _protocol;
    private readonly IContentCache _cache;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<RemoteDirectoryFileSystem> _logger;
    private readonly DirectoryListingCache _listings;
    private readonly DateTimeOffset _mountedAt;
    private readonly Lock _openFilesLock = new();
    private readonly Dictionary<VirtualPath, OpenFile> _openFiles = new();
    private readonly ConcurrentDictionary<ulong, HandleState> _handles = new();
    private long _nextHandle;

    public string VolumeLabel { get; }

    public bool IsReadOnly { get; }
}
