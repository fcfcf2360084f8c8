namespace S3BucketClient.Modules.Connections.Contracts;

/// <summary>Lightweight projection of a connection used for list views.</summary>
/// <param name="Id">The connection identifier.</param>
/// <param name="Name">Display name.</param>
/// <param name="Provider">Storage provider family.</param>
/// <param name="BucketName">Target bucket.</param>
/// <param name="RootPrefix">Optional working folder.</param>
/// <param name="Endpoint">Service endpoint URL, if any.</param>
public sealed record BucketConnectionSummary(
    BucketConnectionId Id,
    string Name,
    StorageProvider Provider,
    string BucketName,
    string RootPrefix,
    string Endpoint)
{
    /// <summary>True when the connection encrypts its data files.</summary>
    public bool IsEncrypted { get; init; }
}
