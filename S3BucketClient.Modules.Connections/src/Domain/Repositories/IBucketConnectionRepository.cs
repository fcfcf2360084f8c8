using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.Connections.Domain.Entities;

namespace S3BucketClient.Modules.Connections.Domain.Repositories;

/// <summary>Where saved connections are kept.</summary>
public interface IBucketConnectionRepository
{
    Task<IReadOnlyList<BucketConnection>> GetAllAsync(CancellationToken cancellationToken);

    Task<BucketConnection?> GetByIdAsync(BucketConnectionId id, CancellationToken cancellationToken);

    Task AddAsync(BucketConnection connection, CancellationToken cancellationToken);

    Task UpdateAsync(BucketConnection connection, CancellationToken cancellationToken);

    Task DeleteAsync(BucketConnectionId id, CancellationToken cancellationToken);
}
