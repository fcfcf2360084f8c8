namespace S3BucketClient.Modules.Mounting.Domain.Entities;

/// <summary>
/// A bucket that gets mounted automatically when Connexor starts.
/// </summary>
public sealed class AutoMount
{
    /// <summary>
    /// Gets or sets the stable identifier.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Gets or sets the id of the connection to mount.
    /// </summary>
    public string ConnectionId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the mount point.
    /// </summary>
    public string MountPoint { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the adapter to mount through.
    /// </summary>
    public string? AdapterName { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the mount is read-only.
    /// </summary>
    public bool IsReadOnly { get; set; }
}
