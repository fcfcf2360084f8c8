namespace S3BucketClient.Modules.Connections.Infrastructure.Persistence.Repositories;

/// <summary>
///     Data model representing the connection profiles file on disk.
/// </summary>
public sealed class BucketConnectionsFile
{
    /// <summary>
    /// Stays 1 when a new model is created or the JSON omits the field.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;
    public List<Domain.Entities.BucketConnection> Connections { get; set; } = [];
}
