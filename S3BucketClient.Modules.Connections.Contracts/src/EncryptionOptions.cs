/*
 * Describes the settings of a crypt connection, the password and salt pair it uses, and a request
 * asking for those passwords for a named connection.
 */
namespace S3BucketClient.Modules.Connections.Contracts;

public sealed record EncryptionOptions(
    EncryptionNameMode NameMode,
    EncryptionNameEncoding NameEncoding,
    bool EncryptDirectoryNames,
    string? Password,
    string? Salt)
{
    /// <summary>
    /// The standard suffix for encrypted file data when a crypt connection has no custom suffix configured.
    /// </summary>
    public const string DefaultSuffix = ".bin";

    public bool UsesSalt { get; init; } = false;
    public string Suffix { get; init; } = DefaultSuffix;
    public bool ClearCacheOnDisconnect { get; init; } = true;

    /// <summary>
    /// A password is enough on its own unless UsesSalt is true, in which case Salt must also be
    /// non-empty. For example, a non-empty Password with UsesSalt true and a null Salt gives false.
    /// </summary>
    public bool HasPassword => !string.IsNullOrEmpty(Password) && (!UsesSalt || !string.IsNullOrEmpty(Salt));

    public override string ToString() =>
        $"crypt ({NameMode}, {NameEncoding}, directories {(EncryptDirectoryNames ? "encrypted" : "plain")}, {(HasPassword ? "password set" : "no password")})";
}

public sealed record EncryptionPasswords(string Password, string Salt)
{
    /// <summary>
    /// This fixed text replaces the record's generated ToString, so the password and salt values
    /// are never printed.
    /// </summary>
    public override string ToString() => "(passwords)";
}

public sealed record EncryptionPasswordRequest(
    BucketConnectionId ConnectionId,
    string ConnectionName,
    bool UsesSalt,
    bool PreviousAttemptFailed);
