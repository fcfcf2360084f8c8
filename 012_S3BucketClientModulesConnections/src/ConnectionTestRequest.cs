namespace S3BucketClient.Modules.Connections.Contracts;

/// <summary>Input for testing a connection: the endpoint plus URL resolution rules.</summary>
/// <param name="Endpoint">The connection under test.</param>
/// <param name="ResolveServiceUrl">Resolves secret-reference URLs (${ENV:VAR}) to literal values.</param>
public sealed record ConnectionTestRequest(
    BucketEndpoint Endpoint,
    Func<string, string> ResolveServiceUrl)
{
    /// <summary>How to ask about rejected server certificates; defaults to the shared trust store.</summary>
    public IServerTrustPrompt? TrustPrompt { get; init; }
}
