using S3BucketClient.Modules.Connections.Contracts;

namespace S3BucketClient.Modules.FileSystem.Application.Abstractions;

/// <summary>A server identity the user has trusted, as stored in the known-servers file.</summary>
public sealed record KnownServer(
    ServerIdentityKind Kind,
    string Host,
    int Port,
    string Algorithm,
    string Fingerprint,
    DateTimeOffset TrustedAt);

/// <summary>How a presented identity compares with the stored one; <see cref="Known"/> is the stored record, if any.</summary>
public sealed record ServerTrustCheck(ServerTrustState State, KnownServer? Known);
