using S3BucketClient.Modules.Connections.Contracts;

namespace S3BucketClient.Tests.Shared;

/// <summary>Saved connections for the tests: the catalog the Connections module provides in the program.</summary>
public sealed class TestCatalog : IBucketConnectionCatalog
{
    private readonly Dictionary<BucketConnectionId, BucketEndpoint> _endpoints = new();

    public BucketConnectionId Add(BucketEndpoint endpoint)
    {
        var id = BucketConnectionId.New();
        _endpoints[id] = endpoint;
        return id;
    }

    public Task<IReadOnlyList<BucketConnectionSummary>> GetSummariesAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<BucketConnectionSummary>>(_endpoints.Select(pair => Summary(pair.Key, pair.Value)).ToList());

    public Task<BucketConnectionSummary?> FindAsync(string idOrName, CancellationToken cancellationToken) =>
        Task.FromResult(_endpoints.Where(pair => pair.Key.ToString() == idOrName || pair.Value.ConnectionName == idOrName)
            .Select(pair => Summary(pair.Key, pair.Value)).FirstOrDefault());

    public Task<BucketEndpoint> ResolveEndpointAsync(BucketConnectionId id, CancellationToken cancellationToken) =>
        Task.FromResult(_endpoints[id]);

    private static BucketConnectionSummary Summary(BucketConnectionId id, BucketEndpoint endpoint) =>
        new(id, endpoint.ConnectionName, endpoint.Provider, endpoint.BucketName, endpoint.RootPrefix, endpoint.ServiceUrl ?? "");
}
