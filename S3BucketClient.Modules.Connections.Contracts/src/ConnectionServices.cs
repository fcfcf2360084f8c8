namespace S3BucketClient.Modules.Connections.Contracts;

/// <summary>The saved connections, as other modules see them.</summary>
public interface IBucketConnectionCatalog
{
    /// <summary>Every saved connection, sorted by name.</summary>
    Task<IReadOnlyList<BucketConnectionSummary>> GetSummariesAsync(CancellationToken cancellationToken = default);

    /// <summary>The connection with this id (as text) or, failing that, this name; null when there is none.</summary>
    Task<BucketConnectionSummary?> FindAsync(string idOrName, CancellationToken cancellationToken);

    /// <summary>The connection's endpoint with its secrets and encryption options filled in.</summary>
    Task<BucketEndpoint> ResolveEndpointAsync(BucketConnectionId id, CancellationToken cancellationToken);
}

/// <summary>Tests a connection step by step.</summary>
public interface IConnectionTester
{
    Task<ConnectionTestReport> TestAsync(ConnectionTestRequest request, CancellationToken cancellationToken);
}

/// <summary>Lists the buckets (or Azure containers) an endpoint's credentials can see.</summary>
public interface IBucketLister
{
    Task<IReadOnlyList<string>> ListBucketNamesAsync(BucketEndpoint endpoint, CancellationToken cancellationToken);
}

/// <summary>Asks the user whether to trust a server's unknown SSH host key or TLS certificate.</summary>
public interface IServerTrustPrompt
{
    /// <summary>True when the user trusts the server.</summary>
    Task<bool> ConfirmAsync(ServerIdentity identity, CancellationToken cancellationToken);
}

/// <summary>Asks the user for an encrypted connection's password (and salt).</summary>
public interface IEncryptionPasswordPrompt
{
    /// <summary>The passwords entered, or null when the user cancelled.</summary>
    Task<EncryptionPasswords?> AskAsync(EncryptionPasswordRequest request, CancellationToken cancellationToken);
}

/// <summary>What identifies a server: an SSH host key or a TLS certificate.</summary>
public enum ServerIdentityKind
{
    SshHostKey,
    Certificate
}

/// <summary>A server's key or certificate as shown to the user for a trust decision.</summary>
/// <param name="Algorithm">The key type, such as ssh-ed25519 or RSA.</param>
/// <param name="Fingerprint">The SHA-256 fingerprint, prefixed "SHA256:".</param>
/// <param name="Subject">The certificate subject; null for an SSH host key.</param>
/// <param name="Detail">The key size, or why the certificate was not accepted.</param>
public sealed record ServerIdentity(
    ServerIdentityKind Kind,
    string Host,
    int Port,
    string Algorithm,
    string Fingerprint,
    string? Subject,
    string? Detail)
{
    /// <summary>host:port, with an IPv6 host in brackets.</summary>
    public string HostAndPort => Host.Contains(':') ? $"[{Host}]:{Port}" : $"{Host}:{Port}";
}
