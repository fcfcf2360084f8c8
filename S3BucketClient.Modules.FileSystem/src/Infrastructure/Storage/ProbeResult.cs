namespace S3BucketClient.Modules.FileSystem.Infrastructure.Storage;

/// <summary>
/// Normalised outcome of probing a credential pair for the account behind it,
/// whether the protocol was S3 or Azure Blob.
/// </summary>
/// <param name="BucketCount">How many buckets/containers the account can see.</param>
/// <param name="HasObjects">Whether the first bucket had an object at the time — informational only.</param>
/// <param name="Read">
/// Outcome of the protocol's cheapest authenticated request. Defaults to <see cref="ReadCheck.NotChecked"/>.
/// </param>
internal sealed record ProbeResult(int? BucketCount = null, bool HasObjects = false, ReadCheck Read = ReadCheck.NotChecked)
{
    /// <summary>Whether the storage account has a hierarchical namespace.</summary>
    public bool IsHierarchicalNamespace { get; init; }
}
