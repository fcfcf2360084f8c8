namespace Evnolix.Licensing.Persistence;

/// <summary>
/// The key and the last server-signed token. Nothing here is trusted by itself: the token is
/// verified on every read.
/// </summary>
public sealed class StoredLicense
{
    public LicenseKey Key { get; init; }

    public string? Token { get; set; }

    public DateTimeOffset? LastValidatedAt { get; set; }

    /// <summary>Why the server last rejected this license, if it did.</summary>
    public string? RejectionMessage { get; set; }
}
