using S3BucketClient.Modules.FileSystem.Application;
using S3BucketClient.Modules.FileSystem.Domain.ValueObjects;

namespace S3BucketClient.Modules.FileSystem.Domain.Entities;

/// <summary>
/// An in-memory open-file session: sharing handles, a per-file async lock, and a local content file with dirty/clean and delete state.
/// </summary>
public sealed class OpenFile(VirtualPath path, string objectKey, bool existsRemotely, string? remoteETag, long size, DateTimeOffset lastModified)
{
    /// <summary>Gets the lock guarding access to this file.</summary>
    public SemaphoreSlim Lock { get; } = new(1, 1);

    /// <summary>Gets the current virtual path (changes on rename).</summary>
    public VirtualPath Path { get; private set; } = path;

    /// <summary>Gets the current object key (changes on rename).</summary>
    public string ObjectKey { get; private set; } = objectKey;

    /// <summary>Gets or sets whether an object currently exists at the key (false for a new file awaiting upload).</summary>
    public bool ExistsRemotely { get; set; } = existsRemotely;

    /// <summary>Gets or sets the remote eTag (null for a new file).</summary>
    public string? RemoteETag { get; set; } = remoteETag;

    /// <summary>Gets or sets the logical file size in bytes.</summary>
    public long Size { get; set; } = size;

    /// <summary>Gets or sets the last modified time.</summary>
    public DateTimeOffset LastModified { get; set; } = lastModified;

    /// <summary>Gets the number of open handles sharing this entry.</summary>
    public int HandleCount { get; set; }

    /// <summary>Gets whether the content was modified and not yet uploaded.</summary>
    public bool IsDirty { get; private set; }

    /// <summary>Gets whether the file was deleted while open.</summary>
    public bool IsDeleted { get; private set; }

    /// <summary>Gets or sets the local content file stream.</summary>
    public FileStream? Content { get; set; }

    /// <summary>Records a local modification.</summary>
    public void MarkDirty(DateTimeOffset now)
    {
        IsDirty = true;
        // Size is left unchanged here, so callers must update it themselves when content length
        // changes.
        LastModified = now;
    }

    /// <summary>Records a confirmed upload, making the content clean and version-current.</summary>
    public void MarkClean(string eTag, long size, DateTimeOffset lastModified)
    {
        IsDirty = false;
        // After a confirmed upload an object exists at the key, so a new file stops counting as
        // awaiting upload.
        ExistsRemotely = true;
        RemoteETag = eTag;
        Size = size;
        LastModified = lastModified;
    }

    /// <summary>Records a remote or local deletion; the content must not be uploaded.</summary>
    public void MarkDeleted()
    {
        IsDeleted = true;
        // Clearing the dirty flag means an upload that is gated on IsDirty skips this file.
        // Nothing in this class ever resets IsDeleted.
        IsDirty = false;
    }

    /// <summary>Re-keys an open file after a rename so it keeps serving the same content through its handles.</summary>
    public void MoveTo(VirtualPath path, string objectKey)
    {
        // The lock, Content stream and HandleCount stay the same, so handles that are already open
        // keep working after the rename.
        Path = path;
        ObjectKey = objectKey;
    }
}
