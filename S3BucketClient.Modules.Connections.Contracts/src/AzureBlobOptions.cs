namespace S3BucketClient.Modules.Connections.Contracts;

/// <summary>Azure Blob specific connection settings beyond the endpoint URL.</summary>
/// <param name="AccountName">The storage account name.</param>
/// <param name="AuthMode">How the Secret is interpreted.</param>
/// <param name="Secret">SharedKey/SAS auth: the account key or SAS token (query string without the leading ?). Default: null. Stored encrypted at rest.</param>
public sealed record AzureBlobOptions(string AccountName, AzureAuthMode AuthMode, string? Secret)
{
    /// <summary>Short display name for UI lists.</summary>
    public override string ToString() => $"{AccountName} ({AuthMode})";
}
