namespace S3BucketClient.Shared.Security;

/// <summary>Per-user storage of secrets (passwords, keys) kept apart from the settings files.</summary>
public interface ISecretStore
{
    /// <summary>The stored value, or null when the key has none.</summary>
    Task<string?> GetAsync(string key, CancellationToken ct);

    /// <summary>Stores the value, replacing any earlier one.</summary>
    Task SetAsync(string key, string value, CancellationToken ct);

    /// <summary>Removes the value; a key without one is no error.</summary>
    Task DeleteAsync(string key, CancellationToken ct);
}
