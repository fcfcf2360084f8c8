namespace S3BucketClient.Modules.Connections.Contracts;

/// <summary>Input for testing a connection: the endpoint plus URL resolution rules.</summary>
/// <param name="Endpoint">The connection under test.</param>
/// <param name="ResolveServiceUrl">The service URL for another region (null for Amazon S3's own endpoint), used when a test suggests a region fix; throws InvalidOperationException when none can be made.</param>
public sealed record ConnectionTestRequest(
    BucketEndpoint Endpoint,
    Func<string, string?> ResolveServiceUrl)
{
    /// <summary>How to ask about rejected server certificates; defaults to the shared trust store.</summary>
    public IServerTrustPrompt? TrustPrompt { get; init; }
}
