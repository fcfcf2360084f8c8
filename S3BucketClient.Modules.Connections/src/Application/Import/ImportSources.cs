using S3BucketClient.Modules.Connections.Contracts;

namespace S3BucketClient.Modules.Connections.Application.Import;

/// <summary>One connection we might be able to import: what it is, where it was found, and what it asks for.</summary>
public sealed record ImportCandidate(
    ImportSourceKind Source,
    string SourcePath,
    string Name,
    StorageProvider Provider,
    string? ServiceUrl,
    string? Region,
    string? BucketName,
    string? RootPrefix,
    bool? ForcePathStyle,
    string? AccessKeyId,
    string? SecretAccessKey,
    string? Note = null,
    bool KeysEncrypted = false)
{
    public ImportedServer? Server { get; init; }

    public ImportedEncryption? Encryption { get; init; }

    /// <summary>
    /// Derived on every read from Server, the keys and KeysEncrypted, so nothing is stored.
    /// </summary>
    public ImportCredentials Credentials
    {
        get
        {
            var server = Server;
            if (server is null)
            {
                // A key id with a null or empty secret gives SecretMissing, so a half-filled pair
                // never counts as usable.
                if (AccessKeyId is not null)
                {
                    return string.IsNullOrEmpty(SecretAccessKey)
                        ? ImportCredentials.SecretMissing
                        : ImportCredentials.AccessKey;
                }

                // With no key id, encrypted keys mean they exist but could not be read; otherwise
                // the default chain applies.
                return KeysEncrypted ? ImportCredentials.KeysMissing : ImportCredentials.DefaultChain;
            }

            // With a server set, the password travels in SecretAccessKey and AccessKeyId is
            // ignored.
            if (server.NeedsPassword(Provider))
            {
                return string.IsNullOrEmpty(SecretAccessKey)
                    ? ImportCredentials.PasswordMissing
                    : ImportCredentials.Password;
            }

            return ImportCredentials.NoPassword;
        }
    }

    public bool AlreadyAdded { get; init; }
}

/// <summary>The outcome of scanning one source: where it was found, where it was looked, and the candidates.</summary>
public sealed record ImportScan(
    ImportSourceKind Source,
    IReadOnlyList<string> SearchedPaths,
    IReadOnlyList<string> FoundPaths,
    IReadOnlyList<ImportCandidate> Candidates,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Found depends on paths alone, even when no candidates came out.
    /// </summary>
    public bool Found => FoundPaths.Count > 0;

    /// <summary>
    /// Kinds without a label fall back to the enum name.
    /// </summary>
    public static string DisplayName(ImportSourceKind source) => source switch
    {
        ImportSourceKind.AwsCli => "AWS CLI",
        ImportSourceKind.Rclone => "rclone",
        ImportSourceKind.Cyberduck => "Cyberduck",
        ImportSourceKind.S3Browser => "S3 Browser",
        ImportSourceKind.FileZilla => "FileZilla",
        _ => source.ToString(),
    };
}

/// <summary>One connection we could not import, and why.</summary>
public sealed record ImportFailure(ImportCandidate Candidate, string Error);

/// <summary>The connections that were imported, and those that could not be.</summary>
public sealed record ImportResult(IReadOnlyList<ImportCandidate> Imported, IReadOnlyList<ImportFailure> Failures);
