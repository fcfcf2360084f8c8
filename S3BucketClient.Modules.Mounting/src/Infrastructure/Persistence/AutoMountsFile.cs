using S3BucketClient.Modules.Mounting.Domain.Entities;

namespace S3BucketClient.Modules.Mounting.Infrastructure.Persistence;

/// <summary>
/// The shape of the auto mounts JSON file.
/// </summary>
public sealed class AutoMountsFile
{
    /// <summary>
    /// Gets or sets the schema version.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;

    /// <summary>
    /// Gets or sets the entries, in display order.
    /// </summary>
    public List<AutoMount> AutoMounts { get; set; } = new();
}
