/*
 * Manages saved storage connections. It checks drafts, writes connection records through the
 * repository, and keeps each connection's secret and its optional encryption password and salt in
 * the secret store, under keys built from the connection id. SaveAsync sends file-server providers
 * to SaveFileServerAsync and handles bucket providers itself. Both paths check everything first,
 * then write the record, then the secret, then call SaveEncryptionSecretsAsync. PrepareTestAsync
 * builds an endpoint from an unsaved draft and fills empty secret fields from the store only when
 * the SecretKind strings match. ResolveEndpointAsync builds the same endpoint shape from a saved
 * record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using S3BucketClient.Modules.Connections.Application.DTO;
using S3BucketClient.Modules.Connections.Application.Export;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.Connections.Domain.Entities;
using S3BucketClient.Modules.Connections.Domain.Repositories;
using S3BucketClient.Modules.Connections.Domain.Services;
using S3BucketClient.Modules.Connections.Resources;
using S3BucketClient.Shared.Security;

namespace S3BucketClient.Modules.Connections.Application.Interactors;

/// <summary>Persists bucket connections and keeps their secrets in the store.</summary>
public class BucketConnectionsInteractor(
    IBucketConnectionRepository connectionRepository,
    ISecretStore secretStore
) : IBucketConnectionCatalog
{
    /// <summary>
    /// Holds the connection records. This class writes secret values only to _secretStore, never
    /// into the BucketConnection it builds.
    /// </summary>
    private readonly IBucketConnectionRepository _connectionRepository = connectionRepository;
    private readonly ISecretStore _secretStore = secretStore;

    /// <inheritdoc />
    public Task<IReadOnlyList<BucketConnection>> GetAllAsync(CancellationToken cancellationToken) =>
        _connectionRepository.GetAllAsync(cancellationToken);

    /// <inheritdoc />
    public Task<BucketConnection?> GetByIdAsync(
        BucketConnectionId id,
        CancellationToken cancellationToken
    ) => _connectionRepository.GetByIdAsync(id, cancellationToken);

    /// <summary>
    /// Saves a draft, inserting a new connection when the draft has no id and updating an
    /// existing one otherwise. An empty secret on update keeps the stored secret.
    /// </summary>
    public async Task<BucketConnection> SaveAsync(
        BucketConnectionDraft draft,
        CancellationToken cancellationToken,
        bool allowMissingSecret = false
    )
    {
        // The name is trimmed before both the empty check and the duplicate check. So ' a ' is
        // stored as 'a', and it clashes with an existing 'A' under the case-insensitive comparison
        // below.
        var name = draft.Name.Trim();
        if (name.Length == 0)
        {
            throw new ArgumentException("The connection name is required.", nameof(draft));
        }

        // File-server providers leave here before any service-URL checks. The trimmed name is
        // passed along so the same value is stored.
        if (StorageProviderPresets.IsFileServer(draft.Provider))
        {
            return await SaveFileServerAsync(draft, name, allowMissingSecret, cancellationToken);
        }

        // This only checks that a URL is present. The format check below runs for any provider
        // that supplied a URL, even one that does not require it.
        if (
            StorageProviderPresets.RequiresServiceUrl(draft.Provider)
            && string.IsNullOrWhiteSpace(draft.ServiceUrl)
        )
        {
            throw new ArgumentException(
                $"Provider {draft.Provider} requires a service URL.",
                nameof(draft)
            );
        }

        // Only absolute URIs pass, so a bare host name with no scheme is rejected.
        if (
            !string.IsNullOrWhiteSpace(draft.ServiceUrl)
            && !Uri.TryCreate(draft.ServiceUrl, UriKind.Absolute, out _)
        )
        {
            throw new ArgumentException(
                $"'{draft.ServiceUrl}' is not a valid URL.",
                nameof(draft)
            );
        }

        // For Azure, a null AzureAuthMode becomes the enum's zero value, and the access key id is
        // dropped whatever the draft holds.
        var isAzure = StorageProviderPresets.IsAzure(draft.Provider);
        AzureAuthMode? draftAzureMode = isAzure ? draft.AzureAuthMode.GetValueOrDefault() : null;
        var accessKeyId = isAzure || string.IsNullOrWhiteSpace(draft.AccessKeyId)
            ? null
            : draft.AccessKeyId.Trim();
        // Azure needs a secret in every mode except Default. Other providers need one exactly when
        // a key id was given. For example, an S3 draft with a blank key id needs none, and any
        // stored secret is deleted near the end.
        var needsSecret = isAzure ? draftAzureMode != AzureAuthMode.Default : accessKeyId is not null;

        // The full list is loaded once. It serves both the duplicate-name check and the lookup of
        // the record being edited.
        var existing = await GetAllAsync(cancellationToken);

        // The draft's own id is excluded, so renaming a connection to a different casing of its
        // own name is allowed.
        if (existing.Any(c => c.Id != draft.Id && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException(string.Format(Strings.NameTaken, name));
        }

        // This is null for a new draft. It is also null when the draft's id is not in the list,
        // and then no stored secret is kept.
        var existingConnection =
            draft.Id is { } existingId ? existing.FirstOrDefault(c => c.Id == existingId) : null;
        // Keep a stored secret only while the kind is unchanged: a connection-string
        // or managed-identity draft never carries the access-key secret over.
        var keepSecret =
            existingConnection is { HasSecret: true }
            && SecretKind(existingConnection)
                == SecretKind(draft.Provider, draftAzureMode, null);

        // Azure may leave the field empty only when a stored secret of the same kind is kept.
        // Other providers may leave it empty on any existing draft, but a new draft must supply
        // it. allowMissingSecret switches the whole check off.
        if (
            needsSecret
            && !allowMissingSecret
            && string.IsNullOrEmpty(draft.PlainSecretAccessKey)
            && (isAzure ? !keepSecret : draft.Id is null)
        )
        {
            // draftAzureMode is set whenever isAzure is true, so reading its Value cannot hit null
            // on this branch.
            throw new ArgumentException(
                isAzure
                    ? AzureSecretRequired(draftAzureMode!.Value)
                    : "A secret access key is required together with the access key id.",
                nameof(draft)
            );
        }

        // A typed account name must pass the format check. In ConnectionString mode with no name,
        // the name is parsed from the draft's secret and can come back null. Any other mode
        // without a name throws.
        var accountName = isAzure
            ? ResolveAccountName(draft, draftAzureMode!.Value, allowMissingSecret || keepSecret)
            : null;
        // A kept connection-string secret is not in the draft, so the account name falls back to
        // the one saved on the existing record.
        if (isAzure && accountName is null && keepSecret)
        {
            accountName = existingConnection!.AzureAccountName;
        }

        // This runs before anything is written. An encryption error therefore leaves the
        // repository and the secret store untouched.
        await ValidateEncryptionAsync(draft, allowMissingSecret, cancellationToken);

        // A new connection gets a fresh id here. That same id then keys the record and every
        // secret-store entry written below.
        var id = draft.Id ?? BucketConnectionId.New();
        var bucketName = draft.BucketName?.Trim() ?? "";
        // Azure stores an empty region, and other providers fall back to the provider's default
        // region. A blank bucket name also blanks the root prefix. ForcePathStyle and ProjectId
        // are stored only for providers that use them and are null otherwise.
        var connection = new BucketConnection
        {
            Id = id,
            Name = name,
            Provider = draft.Provider,
            ServiceUrl = string.IsNullOrWhiteSpace(draft.ServiceUrl)
                ? null
                : draft.ServiceUrl.Trim(),
            Region = isAzure
                ? ""
                : (
                    string.IsNullOrWhiteSpace(draft.Region)
                        ? StorageProviderPresets.DefaultRegion(draft.Provider)
                        : draft.Region.Trim()
                ),
            BucketName = bucketName,
            RootPrefix = bucketName.Length == 0
                ? ""
                : StorageProviderPresets.NormalizeRootPrefix(draft.RootPrefix),
            ForcePathStyle = StorageProviderPresets.UsesPathStyle(draft.Provider)
                ? draft.ForcePathStyle
                : null,
            AccessKeyId = accessKeyId,
            ProjectId =
                draft.Provider == StorageProvider.GoogleCloudStorage
                && !string.IsNullOrWhiteSpace(draft.ProjectId)
                    ? draft.ProjectId.Trim()
                    : null,
            AzureAccountName = accountName,
            AzureAuthMode = draftAzureMode,
            Encryption = ToEntity(draft.Encryption),
        };

        // The draft's id decides add or update, whether or not a record with that id was found
        // above.
        if (draft.Id is null)
        {
            await _connectionRepository.AddAsync(connection, cancellationToken);
        }
        else
        {
            await _connectionRepository.UpdateAsync(connection, cancellationToken);
        }

        // If no secret is needed, any old one is removed. A typed value overwrites it, and an
        // empty field leaves the stored one as it is. Azure secrets are trimmed, while access keys
        // are stored exactly as typed.
        if (!needsSecret)
        {
            await _secretStore.DeleteAsync(SecretKey(id), cancellationToken);
        }
        else if (!string.IsNullOrEmpty(draft.PlainSecretAccessKey))
        {
            await _secretStore.SetAsync(
                SecretKey(id),
                isAzure ? draft.PlainSecretAccessKey.Trim() : draft.PlainSecretAccessKey,
                cancellationToken
            );
        }

        // This runs on every save, so turning off RememberPassword also clears the stored
        // encryption password and salt.
        await SaveEncryptionSecretsAsync(id, draft.Encryption, cancellationToken);

        return connection;
    }

    /// <summary>
    /// Prepares a connection-test request from the unsaved draft: the endpoint the client
    /// fields describe plus the secret — the draft's plain secret, or the stored one when
    /// the draft keeps the saved kind and leaves the secret field empty.
    /// </summary>
    /// <exception cref="ArgumentException">The draft is incomplete or invalid.</exception>
    public async Task<ConnectionTestRequest> PrepareTestAsync(
        BucketConnectionDraft draft,
        CancellationToken cancellationToken
    )
    {
        // This follows the same branching as SaveAsync, but nothing is written and the errors use
        // the resource strings.
        if (StorageProviderPresets.IsFileServer(draft.Provider))
        {
            var settings = ValidateFileServer(draft);
            // No Azure mode is passed for file servers. The draft's SFTP auth mode takes part in
            // the kind comparison inside SecretForTestAsync.
            var fileSecret = await SecretForTestAsync(draft, draft.Provider, null, cancellationToken);
            // With no typed secret and no reusable stored one, a provider that needs a password
            // fails before any endpoint is built.
            if (fileSecret is null && RequiresPassword(draft.Provider, settings))
            {
                throw new ArgumentException(Strings.EnterPasswordFirst);
            }

            // An unnamed draft is tested under the placeholder name from the resources.
            var fileServerName = string.IsNullOrWhiteSpace(draft.Name)
                ? Strings.TestConnectionName
                : draft.Name.Trim();
            // The endpoint is copied with the test encryption options. These may take the password
            // and salt from the store when the draft's fields are empty.
            var fileServerEndpoint =
                BuildFileServerEndpoint(fileServerName, draft.Provider, settings, fileSecret)
                with
                {
                    Encryption = await EncryptionForTestAsync(draft, cancellationToken),
                };
            // The lambda maps a region to a service URL. For file servers it ignores the region
            // and returns the fixed address.
            return new ConnectionTestRequest(
                fileServerEndpoint,
                _ => fileServerEndpoint.ServiceUrl
            );
        }

        var serviceUrlForHost = string.IsNullOrWhiteSpace(draft.ServiceUrl)
            ? null
            : draft.ServiceUrl.Trim();
        // The same presence and absolute-URI checks as SaveAsync, but run on the trimmed value.
        if (StorageProviderPresets.RequiresServiceUrl(draft.Provider) && serviceUrlForHost is null)
        {
            throw new ArgumentException(Strings.EnterServiceUrlFirst);
        }

        if (serviceUrlForHost is not null && !Uri.TryCreate(serviceUrlForHost, UriKind.Absolute, out _))
        {
            throw new ArgumentException(string.Format(Strings.InvalidUrl, serviceUrlForHost));
        }

        var connectionNameForHost = string.IsNullOrWhiteSpace(draft.Name)
            ? Strings.TestConnectionName
            : draft.Name.Trim();
        // A blank bucket blanks the root prefix here too, so the test endpoint matches what
        // SaveAsync would store.
        var bucketNameForHost = draft.BucketName?.Trim() ?? "";
        var rootPrefixForHost = bucketNameForHost.Length == 0
            ? ""
            : StorageProviderPresets.NormalizeRootPrefix(draft.RootPrefix);

        if (StorageProviderPresets.IsAzure(draft.Provider))
        {
            // Default mode needs no secret. Every other mode must get one from the draft or from a
            // stored secret of the same kind, or the mode's message is thrown.
            var mode = draft.AzureAuthMode.GetValueOrDefault();
            var secret = mode is AzureAuthMode.Default
                ? null
                : await SecretForTestAsync(draft, draft.Provider, mode, cancellationToken)
                    ?? throw new ArgumentException(AzureSecretRequired(mode));
            // The resolved secret, which may be the stored one, goes into a copy of the draft.
            // This lets a connection-string account name be parsed from it.
            var azureDraft = draft with { PlainSecretAccessKey = secret };
            // If no account name can be found, for example from a connection string that yields
            // none, an empty string is used so the test can still go ahead.
            var account = ResolveAccountName(azureDraft, mode, allowUnknown: true) ?? "";
            var azureEndpoint = new BucketEndpoint(
                connectionNameForHost,
                draft.Provider,
                StorageProviderPresets.ResolveAzureServiceUrl(serviceUrlForHost, account, mode),
                "",
                bucketNameForHost,
                rootPrefixForHost
            )
            {
                Azure = new AzureBlobOptions(account, mode, secret),
                Encryption = await EncryptionForTestAsync(draft, cancellationToken),
            };
            return new ConnectionTestRequest(
                azureEndpoint,
                _ => azureEndpoint.ServiceUrl
            );
        }

        // Same region defaulting as SaveAsync, without the Azure case, which returned above.
        var region = string.IsNullOrWhiteSpace(draft.Region)
            ? StorageProviderPresets.DefaultRegion(draft.Provider)
            : draft.Region.Trim();
        var accessKeyId = string.IsNullOrWhiteSpace(draft.AccessKeyId)
            ? null
            : draft.AccessKeyId.Trim();
        // A key id with no secret fails early. A blank key id means anonymous access, and no
        // secret is looked up.
        var secretAccessKey = accessKeyId is null
            ? null
            : await SecretForTestAsync(draft, draft.Provider, null, cancellationToken)
                ?? throw new ArgumentException(Strings.EnterSecretFirst);

        // Providers that use path style take the draft's setting, or the provider default when it
        // is unset. All other providers always get the default.
        var endpoint = new BucketEndpoint(
            connectionNameForHost,
            draft.Provider,
            StorageProviderPresets.ResolveServiceUrl(
                draft.Provider,
                serviceUrlForHost,
                region
            ),
            region,
            bucketNameForHost,
            rootPrefixForHost,
            StorageProviderPresets.UsesPathStyle(draft.Provider)
                ? (
                    draft.ForcePathStyle
                    ?? StorageProviderPresets.DefaultForcePathStyle(draft.Provider)
                )
                : StorageProviderPresets.DefaultForcePathStyle(draft.Provider),
            accessKeyId,
            secretAccessKey
        )
        {
            // ProjectId is set only for Google Cloud Storage with a non-blank value.
            ProjectId =
                draft.Provider == StorageProvider.GoogleCloudStorage
                && !string.IsNullOrWhiteSpace(draft.ProjectId)
                    ? draft.ProjectId.Trim()
                    : null,
            Encryption = await EncryptionForTestAsync(draft, cancellationToken),
        };
        // Unlike the file-server and Azure cases, this lambda recomputes the URL for whatever
        // region it receives, using the draft's service URL.
        return new ConnectionTestRequest(
            endpoint,
            rawRegion => StorageProviderPresets.ResolveServiceUrl(
                draft.Provider,
                serviceUrlForHost,
                rawRegion
            )
        );
    }

    /// <inheritdoc />
    public async Task<bool> HasSecretAsync(
        BucketConnectionId id,
        CancellationToken cancellationToken
    ) =>
        !string.IsNullOrEmpty(await _secretStore.GetAsync(SecretKey(id), cancellationToken));

    /// <inheritdoc />
    public async Task DeleteAsync(BucketConnectionId id, CancellationToken cancellationToken)
    {
        // The record is deleted first, then all three secret-store keys. They are removed whether
        // or not this connection ever used encryption.
        await _connectionRepository.DeleteAsync(id, cancellationToken);
        await _secretStore.DeleteAsync(SecretKey(id), cancellationToken);
        await _secretStore.DeleteAsync(EncryptionPasswordKey(id), cancellationToken);
        await _secretStore.DeleteAsync(EncryptionSaltKey(id), cancellationToken);
    }

    /// <summary>
    /// Resolves the connection the draft describes into its endpoint and renders it as an
    /// rclone config section.
    /// </summary>
    /// <exception cref="ArgumentException">The draft is incomplete or invalid.</exception>
    public async Task<string> ExportRcloneConfigAsync(
        BucketConnectionDraft draft,
        CancellationToken cancellationToken
    )
    {
        // Export reuses the test path, so the same checks apply. An empty secret field may pull
        // the stored secret and encryption values into the exported text.
        var request = await PrepareTestAsync(draft, cancellationToken);
        return RcloneConfigExporter.Export(draft.Name, request.Endpoint);
    }

    /// <inheritdoc />
    public async Task<bool> HasEncryptionPasswordAsync(
        BucketConnectionId id,
        CancellationToken cancellationToken
    ) =>
        !string.IsNullOrEmpty(
            await _secretStore.GetAsync(EncryptionPasswordKey(id), cancellationToken)
        );

    /// <inheritdoc />
    public async Task<bool> HasEncryptionSaltAsync(
        BucketConnectionId id,
        CancellationToken cancellationToken
    ) =>
        !string.IsNullOrEmpty(
            await _secretStore.GetAsync(EncryptionSaltKey(id), cancellationToken)
        );

    /// <inheritdoc />
    public async Task<IReadOnlyList<BucketConnectionSummary>> GetSummariesAsync(
        CancellationToken cancellationToken
    ) =>
        (await GetAllAsync(cancellationToken))
            .OrderBy(connection => connection.Name, StringComparer.OrdinalIgnoreCase)
            .Select(ToSummary)
            .ToList();

    /// <inheritdoc />
    public async Task<BucketConnectionSummary?> FindAsync(
        string idOrName,
        CancellationToken cancellationToken
    )
    {
        var all = await GetAllAsync(cancellationToken);
        // A string that parses as a GUID is matched only against ids, never names. The first match
        // in repository order wins.
        var match = Guid.TryParse(idOrName, out var guid)
            ? all.FirstOrDefault(connection => connection.Id.Value == guid)
            : all.FirstOrDefault(connection =>
                string.Equals(connection.Name, idOrName, StringComparison.OrdinalIgnoreCase)
            );
        return match is null ? null : ToSummary(match);
    }

    /// <inheritdoc />
    public async Task<BucketEndpoint> ResolveEndpointAsync(
        BucketConnectionId id,
        CancellationToken cancellationToken
    )
    {
        // A missing record raises InvalidOperationException, whereas problems in a draft raise
        // ArgumentException.
        var connection =
            await _connectionRepository.GetByIdAsync(id, cancellationToken)
            ?? throw new InvalidOperationException(string.Format(Strings.ConnectionIdGone, id));

        if (connection.IsFileServer)
        {
            var settings = FileServerSettings.From(connection);
            // The store is read only when the record says a secret exists. An empty stored value
            // then counts as no password.
            var fileSecret = connection.HasSecret
                ? await _secretStore.GetAsync(SecretKey(id), cancellationToken)
                : null;
            // Anonymous FTP, WebDAV without a user name and SFTP with a private key can resolve
            // without a secret.
            if (string.IsNullOrEmpty(fileSecret) && RequiresPassword(connection.Provider, settings))
            {
                throw new InvalidOperationException(
                    string.Format(Strings.PasswordMissingFor, connection.Name)
                );
            }

            var fileEndpoint =
                BuildFileServerEndpoint(
                    connection.Name,
                    connection.Provider,
                    settings,
                    string.IsNullOrEmpty(fileSecret) ? null : fileSecret
                )
                with
                {
                    Encryption =
                        await ResolveEncryptionAsync(connection, cancellationToken),
                };
            return fileEndpoint;
        }

        // For bucket providers, only a null result from the store counts as missing when the
        // record claims a secret.
        var secret = connection.HasSecret
            ? await _secretStore.GetAsync(SecretKey(id), cancellationToken)
            : null;
        if (connection.HasSecret && secret is null)
        {
            throw new InvalidOperationException(
                string.Format(
                    connection.IsAzure ? Strings.AzureSecretMissingFor : Strings.SecretMissingFor,
                    connection.Name
                )
            );
        }

        if (connection.IsAzure)
        {
            var mode = connection.EffectiveAzureAuthMode;
            // The account name is taken in order from the saved name, then a name parsed from a
            // connection-string secret, then an empty string.
            var accountName = connection.AzureAccountName
                ?? (
                    mode is AzureAuthMode.ConnectionString
                        ? StorageProviderPresets.AccountNameFromConnectionString(secret)
                        : null
                )
                ?? "";
            var azureEndpoint = new BucketEndpoint(
                connection.Name,
                connection.Provider,
                StorageProviderPresets.ResolveAzureServiceUrl(
                    connection.ServiceUrl,
                    accountName,
                    mode
                ),
                "",
                connection.BucketName,
                connection.RootPrefix
            )
            {
                Azure = new AzureBlobOptions(accountName, mode, secret),
                Encryption = await ResolveEncryptionAsync(connection, cancellationToken),
            };
            return azureEndpoint;
        }

        // The S3-style endpoint uses the record's effective path-style setting and key id, with
        // the secret read above or null for anonymous access.
        return new BucketEndpoint(
            connection.Name,
            connection.Provider,
            StorageProviderPresets.ResolveServiceUrl(
                connection.Provider,
                connection.ServiceUrl,
                connection.Region
            ),
            connection.Region,
            connection.BucketName,
            connection.RootPrefix,
            connection.EffectiveForcePathStyle,
            connection.AccessKeyId,
            secret
        )
        {
            ProjectId = connection.ProjectId,
            Encryption = await ResolveEncryptionAsync(connection, cancellationToken),
        };
    }

    /// <summary>
    /// Maps the stored encryption settings and the secrets onto endpoint options. Suffix comes from
    /// EffectiveSuffix rather than the raw stored field.
    /// </summary>
    internal static EncryptionOptions ToOptions(
        ConnectionEncryption encryption,
        string? password,
        string? salt
    ) =>
        new(
            encryption.NameMode,
            encryption.NameEncoding,
            encryption.EncryptDirectoryNames,
            password,
            salt
        )
        {
            UsesSalt = encryption.UsesSalt,
            Suffix = encryption.EffectiveSuffix,
            ClearCacheOnDisconnect = encryption.ClearCacheOnDisconnect,
        };

    // Test endpoints take the secrets from the unsaved draft, falling back to
    // the stored values for secrets the draft leaves empty.
    internal async Task<EncryptionOptions?> EncryptionForTestAsync(
        BucketConnectionDraft draft,
        CancellationToken cancellationToken
    )
    {
        var encryption = draft.Encryption;
        if (encryption is null)
        {
            return null;
        }

        // Empty strings count as not typed, so the store fallback below can fill them.
        var password = string.IsNullOrEmpty(encryption.Password) ? null : encryption.Password;
        var salt = string.IsNullOrEmpty(encryption.Salt) ? null : encryption.Salt;
        // Only a saved draft has store keys to fall back on. This fallback ignores
        // RememberPassword, unlike ResolveEncryptionAsync.
        if (draft.Id is { } id)
        {
            password ??=
                await _secretStore.GetAsync(EncryptionPasswordKey(id), cancellationToken) is { Length: > 0 } stored
                    ? stored
                    : null;
            salt ??=
                await _secretStore.GetAsync(EncryptionSaltKey(id), cancellationToken) is { Length: > 0 } storedSalt
                    ? storedSalt
                    : null;
        }

        // The salt is dropped when UsesSalt is off, even if one was typed or stored. ToEntity
        // returns non-null here because encryption was checked above.
        return ToOptions(ToEntity(encryption)!, password, encryption.UsesSalt ? salt : null);
    }

    private async Task<EncryptionOptions?> ResolveEncryptionAsync(
        BucketConnection connection,
        CancellationToken cancellationToken
    )
    {
        var encryption = connection.Encryption;
        if (encryption is null)
        {
            return null;
        }

        // The store is not read unless RememberPassword is set. Otherwise the endpoint carries a
        // null password and salt.
        string? password = null;
        string? salt = null;
        if (encryption.RememberPassword)
        {
            password = await _secretStore.GetAsync(
                    EncryptionPasswordKey(connection.Id),
                    cancellationToken
                )
                is { Length: > 0 } stored
                ? stored
                : null;
            // The salt is read only when the connection uses one, and an empty stored value
            // becomes null.
            if (encryption.UsesSalt)
            {
                var storedSalt = await _secretStore.GetAsync(
                    EncryptionSaltKey(connection.Id),
                    cancellationToken
                );
                salt = storedSalt is { Length: > 0 } ? storedSalt : null;
            }
        }

        return ToOptions(encryption, password, salt);
    }

    /// <summary>
    /// A blank suffix, or exactly '.bin', is saved as null. Any other suffix is trimmed, so ' .enc
    /// ' becomes '.enc'.
    /// </summary>
    private static ConnectionEncryption? ToEntity(EncryptionDraft? draft) =>
        draft is null
            ? null
            : new ConnectionEncryption
            {
                NameMode = draft.NameMode,
                NameEncoding = draft.NameEncoding,
                EncryptDirectoryNames = draft.EncryptDirectoryNames,
                Suffix =
                    string.IsNullOrWhiteSpace(draft.Suffix) || draft.Suffix == ".bin"
                        ? null
                        : draft.Suffix.Trim(),
                UsesSalt = draft.UsesSalt,
                RememberPassword = draft.RememberPassword,
                ClearCacheOnDisconnect = draft.ClearCacheOnDisconnect,
            };

    private async Task ValidateEncryptionAsync(
        BucketConnectionDraft draft,
        bool allowMissingSecret,
        CancellationToken cancellationToken
    )
    {
        var encryption = draft.Encryption;
        // Encryption secrets are required only when they are to be remembered, and
        // allowMissingSecret skips the check.
        if (encryption is not { RememberPassword: true } || allowMissingSecret)
        {
            return;
        }

        // An empty password field passes only for a saved draft that already has a stored
        // password.
        if (
            string.IsNullOrEmpty(encryption.Password)
            && (
                draft.Id is not { } passwordId
                || !await HasEncryptionPasswordAsync(passwordId, cancellationToken)
            )
        )
        {
            throw new ArgumentException(Strings.EncryptionPasswordRequired, nameof(draft));
        }

        // The same rule applies to the salt, and only when UsesSalt is on.
        if (
            encryption.UsesSalt
            && string.IsNullOrEmpty(encryption.Salt)
            && (
                draft.Id is not { } saltId
                || !await HasEncryptionSaltAsync(saltId, cancellationToken)
            )
        )
        {
            throw new ArgumentException(Strings.EncryptionSaltRequired, nameof(draft));
        }
    }

    private async Task SaveEncryptionSecretsAsync(
        BucketConnectionId id,
        EncryptionDraft? encryption,
        CancellationToken cancellationToken
    )
    {
        // When the secrets are not remembered, both stored values are cleared, even if the draft
        // typed them.
        if (encryption is not { RememberPassword: true })
        {
            await _secretStore.DeleteAsync(EncryptionPasswordKey(id), cancellationToken);
            await _secretStore.DeleteAsync(EncryptionSaltKey(id), cancellationToken);
            return;
        }

        // An empty password field leaves the stored password unchanged.
        if (!string.IsNullOrEmpty(encryption.Password))
        {
            await _secretStore.SetAsync(
                EncryptionPasswordKey(id),
                encryption.Password,
                cancellationToken
            );
        }

        // Salt turned off clears it. Salt on with an empty field keeps the stored one.
        if (!encryption.UsesSalt)
        {
            await _secretStore.DeleteAsync(EncryptionSaltKey(id), cancellationToken);
        }
        else if (!string.IsNullOrEmpty(encryption.Salt))
        {
            await _secretStore.SetAsync(EncryptionSaltKey(id), encryption.Salt, cancellationToken);
        }
    }

    /// <summary>
    /// Every mode other than SasToken and ConnectionString gets the AzureKeyRequired message.
    /// </summary>
    internal static string AzureSecretRequired(AzureAuthMode mode) =>
        mode switch
        {
            AzureAuthMode.SasToken => Strings.AzureSasRequired,
            AzureAuthMode.ConnectionString => Strings.AzureConnectionStringRequired,
            _ => Strings.AzureKeyRequired,
        };

    // The draft's plain secret, or the stored one when the draft keeps the saved
    // secret kind and leaves the secret field empty. A null result means no secret at all.
    private async Task<string?> SecretForTestAsync(
        BucketConnectionDraft draft,
        StorageProvider provider,
        AzureAuthMode? mode,
        CancellationToken cancellationToken
    )
    {
        // A typed secret wins. Azure values are trimmed and the others are returned as typed,
        // which matches how the save paths store them.
        if (!string.IsNullOrEmpty(draft.PlainSecretAccessKey))
        {
            return StorageProviderPresets.IsAzure(provider)
                ? draft.PlainSecretAccessKey.Trim()
                : draft.PlainSecretAccessKey;
        }

        // A stored secret is used only for a saved draft whose record still exists, has a secret
        // and has the same secret kind. For example, switching SFTP from Password to PrivateKey
        // compares 'sftp:PrivateKey' with 'sftp:Password' and returns null.
        if (
            draft.Id is not { } id
            || await _connectionRepository.GetByIdAsync(id, cancellationToken) is not { HasSecret: true } stored
            || SecretKind(stored) != SecretKind(provider, mode, draft.SftpAuthMode)
        )
        {
            return null;
        }

        var secret = await _secretStore.GetAsync(SecretKey(id), cancellationToken);
        return string.IsNullOrEmpty(secret) ? null : secret;
    }

    private static string? ResolveAccountName(
        BucketConnectionDraft draft,
        AzureAuthMode mode,
        bool allowUnknown
    )
    {
        // A typed account name is trimmed and must pass the format check below.
        var accountName = string.IsNullOrWhiteSpace(draft.AzureAccountName)
            ? null
            : draft.AzureAccountName.Trim();
        // This parse can return null. Callers handle that by falling back to a saved name or an
        // empty string.
        if (accountName is null && mode is AzureAuthMode.ConnectionString)
        {
            return StorageProviderPresets.AccountNameFromConnectionString(draft.PlainSecretAccessKey);
        }

        if (accountName is null)
        {
            if (allowUnknown && mode is AzureAuthMode.ConnectionString)
            {
                return null;
            }

            // Any mode other than ConnectionString must name an account.
            throw new ArgumentException(Strings.AzureAccountRequired);
        }

        if (!StorageProviderPresets.IsValidAzureAccountName(accountName))
        {
            throw new ArgumentException(string.Format(Strings.AzureAccountInvalid, accountName));
        }

        return accountName;
    }

    // Identifies the kind of secret a connection carries, so a stored secret is only
    // reused while the kind stays the same.
    internal static string SecretKind(BucketConnection connection) =>
        SecretKind(
            connection.Provider,
            connection.AzureAuthMode,
            connection.SftpAuthMode
        );

    /// <summary>
    /// A null Azure mode maps to the enum's zero value and a null SFTP mode maps to Password, so an
    /// unset mode equals its explicit default. Every provider not listed shares 's3', so switching
    /// between two of them keeps the stored secret.
    /// </summary>
    internal static string SecretKind(
        StorageProvider provider,
        AzureAuthMode? azureMode,
        SftpAuthMode? sftpMode
    ) =>
        provider switch
        {
            StorageProvider.AzureBlobStorage => $"azure:{azureMode.GetValueOrDefault()}",
            StorageProvider.Sftp => $"sftp:{sftpMode ?? SftpAuthMode.Password}",
            StorageProvider.Ftp => "ftp",
            StorageProvider.WebDav => "webdav",
            _ => "s3",
        };

    private async Task<BucketConnection> SaveFileServerAsync(
        BucketConnectionDraft draft,
        string name,
        bool allowMissingSecret,
        CancellationToken cancellationToken
    )
    {
        // Host, port and path checks run before the duplicate-name check, so their messages come
        // first.
        var settings = ValidateFileServer(draft);
        var existing = await GetAllAsync(cancellationToken);
        if (existing.Any(c => c.Id != draft.Id && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException(string.Format(Strings.NameTaken, name));
        }

        var existingConnection =
            draft.Id is { } existingId ? existing.FirstOrDefault(c => c.Id == existingId) : null;
        // Beyond a matching kind, an SFTP private-key record keeps its secret only when
        // PrivateKeyHasPassphrase is true. FTP, WebDAV and SFTP password logins need only the kind
        // match.
        var keepSecret =
            existingConnection is { HasSecret: true }
            && SecretKind(existingConnection)
                == SecretKind(draft.Provider, null, settings.SftpAuthMode)
            && (
                draft.Provider != StorageProvider.Sftp
                || settings.SftpAuthMode == SftpAuthMode.Password
                || existingConnection.PrivateKeyHasPassphrase == true
            );

        // The empty check here is IsNullOrEmpty and the value is never trimmed, so a password of
        // spaces is stored exactly as typed.
        var password = string.IsNullOrEmpty(draft.PlainSecretAccessKey)
            ? null
            : draft.PlainSecretAccessKey;
        var needsPassword = RequiresPassword(draft.Provider, settings);
        if (needsPassword && password is null && !keepSecret && !allowMissingSecret)
        {
            throw new ArgumentException(Strings.PasswordRequired, nameof(draft));
        }

        // This is true for any SFTP private-key draft. Whether a passphrase is involved is decided
        // by secretRequired.
        var privateKeyWithPassphrase =
            draft.Provider == StorageProvider.Sftp
            && settings.SftpAuthMode == SftpAuthMode.PrivateKey;
        // For a private key, a secret is kept only when a passphrase was typed or one is already
        // stored. For example, an empty field on a record saved without a passphrase gives false,
        // so the stored secret is deleted below.
        var secretRequired =
            needsPassword || (privateKeyWithPassphrase && (password is not null || keepSecret));

        await ValidateEncryptionAsync(draft, allowMissingSecret, cancellationToken);

        var id = draft.Id ?? BucketConnectionId.New();
        // WebDAV keeps its URL in ServiceUrl and has no port or root path. The bucket fields are
        // blank for every file server.
        var connection = new BucketConnection
        {
            Id = id,
            Name = name,
            Provider = draft.Provider,
            ServiceUrl = draft.Provider == StorageProvider.WebDav ? settings.Url : null,
            Region = "",
            BucketName = "",
            RootPrefix = "",
            Host = settings.Host,
            Port = draft.Provider == StorageProvider.WebDav ? null : settings.Port,
            UserName = settings.UserName,
            RootPath = draft.Provider == StorageProvider.WebDav ? null : settings.RootPath,
            SftpAuthMode = draft.Provider == StorageProvider.Sftp
                ? settings.SftpAuthMode
                : null,
            PrivateKeyPath = privateKeyWithPassphrase ? settings.PrivateKeyPath : null,
            PrivateKeyHasPassphrase = privateKeyWithPassphrase
                ? secretRequired
                : null,
            FtpEncryption = draft.Provider == StorageProvider.Ftp
                ? settings.Encryption
                : null,
            FtpPassiveMode = draft.Provider == StorageProvider.Ftp
                ? settings.PassiveMode
                : null,
            Encryption = ToEntity(draft.Encryption),
        };

        if (draft.Id is null)
        {
            await _connectionRepository.AddAsync(connection, cancellationToken);
        }
        else
        {
            await _connectionRepository.UpdateAsync(connection, cancellationToken);
        }

        // Same three-way rule as SaveAsync: delete when no secret is needed, overwrite when one
        // was typed, otherwise keep the stored one.
        if (!secretRequired)
        {
            await _secretStore.DeleteAsync(SecretKey(id), cancellationToken);
        }
        else if (password is not null)
        {
            await _secretStore.SetAsync(SecretKey(id), password, cancellationToken);
        }

        await SaveEncryptionSecretsAsync(id, draft.Encryption, cancellationToken);

        return connection;
    }

    internal static FileServerSettings ValidateFileServer(BucketConnectionDraft draft)
    {
        var provider = draft.Provider;
        var userName = string.IsNullOrWhiteSpace(draft.UserName)
            ? null
            : draft.UserName.Trim();
        // FTP encryption defaults to Explicit. It also feeds the default port below.
        var encryption = draft.FtpEncryption ?? FtpEncryption.Explicit;

        // WebDAV is described entirely by its URL. Host and port come from the parsed Uri, which
        // supplies the scheme's default port when none is written, such as 443 for https.
        if (provider == StorageProvider.WebDav)
        {
            var input = draft.ServiceUrl?.Trim();
            if (string.IsNullOrEmpty(input))
            {
                throw new ArgumentException(Strings.WebDavUrlRequired);
            }

            if (!StorageProviderPresets.IsValidWebDavUrl(input))
            {
                throw new ArgumentException(string.Format(Strings.WebDavUrlInvalid, input));
            }

            // The returned settings have an empty root path, Password auth, passive mode on, and
            // the Uri's string form as the URL.
            var url = new Uri(input);
            return new FileServerSettings(
                url.Host,
                url.Port,
                userName,
                "",
                SftpAuthMode.Password,
                null,
                encryption,
                true,
                url.ToString()
            );
        }

        // Host-based providers need a non-blank host that passes the format check.
        var host = draft.Host?.Trim();
        if (string.IsNullOrEmpty(host))
        {
            throw new ArgumentException(Strings.HostRequired);
        }

        if (!StorageProviderPresets.IsValidHost(host))
        {
            throw new ArgumentException(string.Format(Strings.HostInvalid, host));
        }

        // A missing port comes from the provider default and the FTP encryption. A typed port
        // outside 1 to 65535, such as 0 or 70000, is rejected.
        var port = draft.Port ?? FileServers.DefaultPort(provider, encryption);
        if (port is < 1 or > 65535)
        {
            throw new ArgumentException(Strings.PortInvalid);
        }

        // The auth mode defaults to Password for every provider, although only SFTP checks it.
        var authMode = draft.SftpAuthMode ?? SftpAuthMode.Password;
        string? privateKeyPath = null;
        if (provider == StorageProvider.Sftp)
        {
            if (userName is null)
            {
                throw new ArgumentException(Strings.UserRequired);
            }

            // Surrounding double quotes are stripped from the key path, so a path pasted in quotes
            // is stored without them.
            if (authMode == SftpAuthMode.PrivateKey)
            {
                privateKeyPath = string.IsNullOrWhiteSpace(draft.PrivateKeyPath)
                    ? null
                    : draft.PrivateKeyPath.Trim().Trim('"');
                if (privateKeyPath is null)
                {
                    throw new ArgumentException(Strings.PrivateKeyRequired);
                }
            }
        }

        return new FileServerSettings(
            host,
            port,
            userName,
            FileServers.NormalizeRootPath(draft.RootPath),
            authMode,
            privateKeyPath,
            encryption,
            draft.FtpPassiveMode ?? true,
            null
        );
    }

    /// <summary>
    /// SFTP needs a password only in Password mode, FTP unless the user name counts as anonymous,
    /// and WebDAV only when a user name is set.
    /// </summary>
    private static bool RequiresPassword(StorageProvider provider, FileServerSettings settings) =>
        provider switch
        {
            StorageProvider.Sftp => settings.SftpAuthMode == SftpAuthMode.Password,
            StorageProvider.Ftp => !FileServers.IsAnonymousFtpUser(settings.UserName),
            StorageProvider.WebDav => settings.UserName is not null,
            _ => false,
        };

    /// <summary>
    /// File servers reuse the bucket endpoint shape, with an empty region and bucket, the root path
    /// in the prefix slot, and no access key. The single secret goes to the SFTP password or
    /// passphrase slot depending on the auth mode, or to FTP or WebDAV as the password.
    /// </summary>
    private static BucketEndpoint BuildFileServerEndpoint(
        string name,
        StorageProvider provider,
        FileServerSettings settings,
        string? secret
    ) =>
        new(
            name,
            provider,
            provider == StorageProvider.WebDav
                ? settings.Url
                : StorageProviderPresets.FileServerAddress(
                    provider,
                    settings.Host,
                    settings.Port,
                    settings.UserName,
                    settings.RootPath,
                    settings.Encryption
                ),
            "",
            "",
            settings.RootPath,
            false,
            null,
            null
        )
        {
            Sftp = provider == StorageProvider.Sftp
                ? new SftpOptions(
                    settings.Host,
                    settings.Port,
                    settings.UserName,
                    settings.SftpAuthMode,
                    settings.SftpAuthMode == SftpAuthMode.Password ? secret : null,
                    settings.PrivateKeyPath,
                    settings.SftpAuthMode == SftpAuthMode.PrivateKey ? secret : null,
                    settings.RootPath
                )
                : null,
            Ftp =
                provider == StorageProvider.Ftp
                    ? new FtpOptions(
                        settings.Host,
                        settings.Port,
                        settings.UserName,
                        secret,
                        settings.Encryption,
                        settings.PassiveMode,
                        settings.RootPath
                    )
                    : null,
            WebDav =
                provider == StorageProvider.WebDav
                    ? new WebDavOptions(
                        new Uri(settings.Url),
                        settings.UserName,
                        secret
                    )
                    : null,
        };

    /// <summary>
    /// File servers show their root path, or an empty string, where bucket connections show the
    /// root prefix. IsEncrypted reflects only whether encryption settings exist.
    /// </summary>
    private static BucketConnectionSummary ToSummary(BucketConnection connection) =>
        new(
            connection.Id,
            connection.Name,
            connection.Provider,
            connection.BucketName,
            connection.IsFileServer ? connection.RootPath ?? "" : connection.RootPrefix,
            connection.EffectiveServiceUrl
        )
        {
            IsEncrypted = connection.Encryption is not null,
        };

    /// <summary>
    /// All three keys share the id-based prefix, so DeleteAsync can clear a connection's entries
    /// using only its id.
    /// </summary>
    private static string SecretKey(BucketConnectionId id) => $"bucket-connection:{id}";

    private static string EncryptionPasswordKey(BucketConnectionId id) =>
        $"bucket-connection:{id}:crypt-password";

    private static string EncryptionSaltKey(BucketConnectionId id) =>
        $"bucket-connection:{id}:crypt-salt";
}
