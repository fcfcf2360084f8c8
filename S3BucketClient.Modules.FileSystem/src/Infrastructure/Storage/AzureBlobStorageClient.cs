using Azure;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Sas;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.FileSystem.Application.Abstractions;
using S3BucketClient.Modules.FileSystem.Application.DTO;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.FileSystem.Resources;

namespace S3BucketClient.Modules.FileSystem.Infrastructure.Storage;

/// <summary>
/// <see cref="IObjectStorageClient"/> over one Azure Blob container, on the data plane: authenticated
/// with the shared key, a SAS token, or the signed-in Microsoft identity through a user-delegation SAS.
/// It contains no UI code.
///
/// Versioning is an account setting here, switched in the Azure portal; SetVersioningAsync reports that.
/// A missing blob is the Azure SDK's <see cref="RequestFailedException"/> with status 404, and
/// <see cref="Translate"/> converts that into <see cref="ObjectNotFoundException"/>.
///
/// Uploads select the block size per file and run a bounded number of concurrent transfers.
/// </summary>
public sealed class AzureBlobStorageClient : IObjectStorageClient
{
    /// <summary>Marks a blob standing for a folder - the client places it when creating one, so exactly the
    /// blobs it writes are the ones it reports as folders.</summary>
    internal const string FolderMetadataKey = "hdi_isfolder";
    /// <summary>
    /// Synthetic version id for the entry ListVersionsAsync adds when a name has versions but no
    /// current blob. DeleteVersionAsync treats it as a request to restore the newest version.
    /// </summary>
    internal const string DeleteMarkerVersionId = "deleted";

    // REST marks the current version of a blob stored before versioning with this id; the SDK hands the id
    // to WithVersion unbuilt, so a GET by it would address a version that doesn't exist.
    private const string UnversionedVersionId = "null";

    private const long MinimumBlockSizeBytes = 8L * 1024 * 1024;
    /// <summary>
    /// A block blob holds at most 50,000 committed blocks, so TransferOptionsFor raises the block
    /// size for large files to stay within that count.
    /// </summary>
    private const long MaximumBlockCount = 50_000;
    private const int TransferConcurrency = 4;

    private readonly BlobServiceClient _service;
    private readonly BlobContainerClient _container;
    private readonly AzureAuthMode _authMode;
    private readonly string? _sasToken;
    private readonly long _multipartThresholdBytes;
    // A Data Lake (HNS) account keeps no blob versions, so versioning is reported off there.
    private readonly Lazy<Task<bool>> _isHierarchical;

    public AzureBlobStorageClient(BlobServiceClient service, string containerName, AzureAuthMode authMode,
        string? sasToken, long multipartThresholdBytes)
    {
        _service = service;
        _container = service.GetBlobContainerClient(containerName);
        _authMode = authMode;
        // A blank token becomes null, and a leading "?" is dropped so SourceUri can join it with
        // "&". For example, " ?a=1 " becomes "a=1".
        _sasToken = string.IsNullOrWhiteSpace(sasToken) ? null : sasToken.Trim().TrimStart('?');
        _multipartThresholdBytes = multipartThresholdBytes;
        // The detection runs at most once, on the first GetVersioningAsync call; concurrent
        // callers await the same task, and a false result from a failed probe stays cached.
        _isHierarchical = new Lazy<Task<bool>>(DetectHierarchicalNamespaceAsync);
    }

    public string ContainerName => _container.Name;

    /// <summary>
    /// Every page from continuationToken onward is read in this one call, and nextToken keeps the
    /// last page's token.
    /// </summary>
    public async Task<ObjectListing> ListAsync(string? prefix, string? delimiter, string? continuationToken,
        CancellationToken cancellationToken)
    {
        try
        {
            var keys = new List<ObjectInfo>();
            var prefixes = new List<string>();
            string? nextToken = null;

            // A marker (blob plus "/") opens the folder exactly as a real key's trailing slash does.
            if (continuationToken is null && prefix is not null && IsMarkerKey(prefix))
            {
                // Only on the first page, with no continuation token, so later pages do not repeat
                // the folder's own entry.
                var head = await FolderBlobAsync(prefix, cancellationToken);
                if (head is not null)
                    keys.Add(head);
            }

            if (delimiter is null)
            {
                // Without a delimiter every blob under the prefix is returned. Folder blobs take a
                // trailing "/" and size 0 to match their marker key.
                var listing = _container.GetBlobsAsync(BlobTraits.Metadata, BlobStates.None,
                    NullIfEmpty(prefix), cancellationToken).AsPages(continuationToken);
                await foreach (var page in listing)
                {
                    foreach (var blob in page.Values)
                        keys.Add(IsFolderBlob(blob.Metadata)
                            ? new ObjectInfo($"{blob.Name}/", 0, ToOffset(blob.Properties.LastModified),
                                NormalizeETag(blob.Properties.ETag))
                            : ToObjectInfo(blob));
                    nextToken = NullIfEmpty(page.ContinuationToken);
                }
            }
            else
            {
                var listing = _container.GetBlobsByHierarchyAsync(BlobTraits.Metadata, BlobStates.None, delimiter,
                    NullIfEmpty(prefix), cancellationToken).AsPages(continuationToken);
                await foreach (var page in listing)
                {
                    foreach (var item in page.Values)
                    {
                        if (item.IsPrefix)
                            prefixes.Add(item.Prefix);
                        else if (IsFolderBlob(item.Blob.Metadata))
                            // A flat account has a real blob standing for the folder; it is listed
                            // as a "/"-terminated prefix like any other folder.
                            prefixes.Add($"{item.Blob.Name}{delimiter}");
                        else
                            keys.Add(ToObjectInfo(item.Blob));
                    }
                    nextToken = NullIfEmpty(page.ContinuationToken);
                }
            }

            // A folder blob and a blob named with the trailing slash both surface as the same "x/"
            // key. The first one seen is kept, so the folder head added above wins.
            return new ObjectListing(
                keys.DistinctBy(item => item.Key, StringComparer.Ordinal).ToList(),
                prefixes.Distinct(StringComparer.Ordinal).ToList(),
                nextToken);
        }
        catch (RequestFailedException ex)
        {
            throw Translate(ex, prefix!);
        }
    }

    public async Task<ObjectInfo?> HeadAsync(string key, CancellationToken cancellationToken)
    {
        try
        {
            // For a folder key, the metadata-marked blob wins over the legacy blob named with the
            // slash.
            if (IsMarkerKey(key))
                return await FolderBlobAsync(key, cancellationToken) ?? await LegacyMarkerAsync(key, cancellationToken);

            var properties = await Blob(key).GetPropertiesAsync(cancellationToken: cancellationToken);
            // A plain key that names a folder blob reads as missing rather than as an empty file.
            return IsFolderBlob(properties.Value.Metadata) ? null
                : new ObjectInfo(key, properties.Value.ContentLength, properties.Value.LastModified,
                    NormalizeETag(properties.Value.ETag));
        }
        catch (RequestFailedException ex) when (IsBlobNotFound(ex))
        {
            // Only a missing blob means null; a missing container or account still throws through
            // Translate.
            return null;
        }
        catch (RequestFailedException ex)
        {
            throw Translate(ex, key);
        }
    }

    /// <inheritdoc />
    public async Task<ObjectInfo> DownloadAsync(string key, string destinationPath, CancellationToken cancellationToken)
        => await DownloadToFileAsync(Blob(key), key, destinationPath, cancellationToken);

    /// <inheritdoc />
    public async Task<ObjectInfo> DownloadAsync(string key, Stream destination, CancellationToken cancellationToken)
        => await DownloadToStreamAsync(Blob(key), key, destination, cancellationToken);

    /// <inheritdoc />
    public async Task<int> ReadRangeAsync(string key, long offset, Memory<byte> buffer, CancellationToken cancellationToken)
    {
        // An empty buffer returns without a request.
        if (buffer.Length == 0)
            return 0;
        try
        {
            var response = await Blob(key).DownloadStreamingAsync(new BlobDownloadOptions
            {
                Range = new HttpRange(offset, buffer.Length)
            }, cancellationToken);
            await using var content = response.Value.Content;
            var total = 0;
            // A read can return fewer bytes than asked, so reads repeat until the buffer is full
            // or the stream ends. The count falls short only when the range runs past the end of
            // the blob.
            while (total < buffer.Length)
            {
                var chunk = await content.ReadAsync(buffer[total..], cancellationToken);
                if (chunk == 0)
                    break;
                total += chunk;
            }
            return total;
        }
        catch (RequestFailedException notFound) when (IsBlobNotFound(notFound))
        {
            throw new ObjectNotFoundException(key);
        }
        catch (RequestFailedException ex) when (ex.Status == 416 || ex.ErrorCode == "InvalidRange")
        {
            // A range starting at or past the end of the blob reads as zero bytes, like the end of
            // a stream.
            return 0;
        }
        catch (RequestFailedException ex)
        {
            throw Translate(ex, key);
        }
    }

    /// <inheritdoc />
    public async Task<ObjectInfo> UploadAsync(string key, string sourcePath, CancellationToken cancellationToken)
    {
        // Other processes may keep writing to or deleting the source while it is uploaded.
        await using var stream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete, 81920,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        return await UploadAsync(key, stream, null, cancellationToken);
    }

    public async Task<ObjectInfo> UploadAsync(string key, Stream stream, string? contentType, CancellationToken cancellationToken)
    {
        // The stream must be seekable. The length reported is the one read here, and rewinding
        // uploads the whole stream even if it was already read.
        var length = stream.Length;
        stream.Position = 0;
        try
        {
            var blob = Blob(key);
            // The block size and request concurrency come from TransferOptionsFor.
            var response = await blob.UploadAsync(stream, new BlobUploadOptions
            {
                TransferOptions = TransferOptionsFor(length),
                HttpHeaders = contentType is null ? null : new BlobHttpHeaders { ContentType = contentType }
            }, cancellationToken);
            return new ObjectInfo(key, length, response.Value.LastModified, NormalizeETag(response.Value.ETag));
        }
        catch (RequestFailedException ex)
        {
            throw Translate(ex, key);
        }
    }

    /// <summary>Provides bounded transfer options for an upload.</summary>
    internal StorageTransferOptions TransferOptionsFor(long length)
    {
        // The block size is a ceiling division of the length by the block limit, never below 8
        // MiB. A 1 TiB file (1,099,511,627,776 bytes) needs 21,990,233-byte blocks; a 100 GiB file
        // would need 2,147,484, so it uses 8,388,608.
        var requiredBlockSize = Math.Max(MinimumBlockSizeBytes, (length + MaximumBlockCount - 1) / MaximumBlockCount);
        return new StorageTransferOptions
        {
            InitialTransferSize = _multipartThresholdBytes,
            MaximumTransferSize = requiredBlockSize,
            MaximumConcurrency = TransferConcurrency
        };
    }

    public async Task<ObjectInfo> PutEmptyAsync(string key, CancellationToken cancellationToken)
    {
        try
        {
            if (IsMarkerKey(key))
            {
                // A folder is stored as a metadata-marked blob named without the trailing slash.
                var folder = await Blob(key.TrimEnd('/')).UploadAsync(BinaryData.Empty,
                    new BlobUploadOptions { Metadata = new Dictionary<string, string> { [FolderMetadataKey] = "true" } }, cancellationToken);
                return new ObjectInfo(key, 0, folder.Value.LastModified, NormalizeETag(folder.Value.ETag));
            }

            // An existing blob at the key is replaced by empty content.
            var response = await Blob(key).UploadAsync(BinaryData.Empty, overwrite: true, cancellationToken: cancellationToken);
            return new ObjectInfo(key, 0, response.Value.LastModified, NormalizeETag(response.Value.ETag));
        }
        catch (RequestFailedException ex)
        {
            throw Translate(ex, key);
        }
    }

    public async Task CopyAsync(string sourceKey, string destinationKey, CancellationToken cancellationToken)
    {
        try
        {
            await CopyFromAsync(Blob(sourceKey), Blob(destinationKey), cancellationToken);
        }
        catch (RequestFailedException ex) when (IsBlobNotFound(ex))
        {
            // Any missing-blob 404 is reported against the source key.
            throw new ObjectNotFoundException(sourceKey);
        }
        catch (RequestFailedException ex)
        {
            throw Translate(ex, sourceKey);
        }
    }

    public async Task DeleteAsync(string key, CancellationToken cancellationToken)
    {
        try
        {
            // A plain key deletes only that blob and its snapshots; a missing blob is not an
            // error.
            if (!IsMarkerKey(key))
            {
                await Blob(key).DeleteIfExistsAsync(DeleteSnapshotsOption.IncludeSnapshots, cancellationToken: cancellationToken);
                return;
            }

            // Delete the folder's blob first, conditionally on the ETag FolderBlobAsync read.
            var folder = await FolderBlobAsync(key, cancellationToken);
            if (folder is not null)
            {
                // The IfMatch condition fails with 412 if the blob changed after FolderBlobAsync
                // read it, and that failure passes through Translate unchanged.
                await Blob(key.TrimEnd('/')).DeleteIfExistsAsync(
                    DeleteSnapshotsOption.IncludeSnapshots,
                    new BlobRequestConditions { IfMatch = new ETag(folder.ETag) },
                    cancellationToken);
            }

            // A folder may exist in both forms, and each is removed. Only the marker blobs are
            // deleted here, never the blobs under the folder.
            if (await LegacyMarkerAsync(key, cancellationToken) is not null)
                await Blob(key).DeleteIfExistsAsync(DeleteSnapshotsOption.IncludeSnapshots, cancellationToken: cancellationToken);
        }
        catch (RequestFailedException ex)
        {
            throw Translate(ex, key);
        }
    }

    // Azure Blob authorises with the account key rather than per-principal object grants, so there is no
    // per-object access control list to read or change.
    public Task<ObjectAccessControl> GetAccessControlAsync(string key, CancellationToken cancellationToken)
        => Task.FromException<ObjectAccessControl>(new AccessControlNotSupportedException(Strings.AzureAclNotSupported));

    public Task SetAccessControlAsync(string key, ObjectAccessControl accessControl, CancellationToken cancellationToken)
        => Task.FromException(new AccessControlNotSupportedException(Strings.AzureAclNotSupported));

    public async Task<IReadOnlyDictionary<string, string>> GetMetadataAsync(string key, CancellationToken cancellationToken)
    {
        try
        {
            var properties = await Blob(key).GetPropertiesAsync(cancellationToken: cancellationToken);
            // The client's own folder marker is bookkeeping, not the object's metadata - it would otherwise
            // appear as a user entry and be written back as one.
            return properties.Value.Metadata
                .Where(pair => !string.Equals(pair.Key, FolderMetadataKey, StringComparison.OrdinalIgnoreCase))
                .ToDictionary(pair => ObjectMetadata.NormalizeKey(pair.Key), pair => pair.Value ?? "",
                    StringComparer.Ordinal);
        }
        catch (RequestFailedException ex) when (IsBlobNotFound(ex))
        {
            throw new ObjectNotFoundException(key);
        }
        catch (RequestFailedException ex)
        {
            throw Translate(ex, key);
        }
    }

    public async Task<ObjectInfo> SetMetadataAsync(string key, IReadOnlyDictionary<string, string> metadata,
        CancellationToken cancellationToken)
    {
        // Every name is checked before any request, so one invalid name means nothing is written.
        foreach (var name in metadata.Keys)
        {
            if (!IsValidMetadataName(name))
                throw new ArgumentException(string.Format(Strings.AzureMetadataKeyInvalid, name));
        }

        var blob = Blob(key);
        try
        {
            // SetMetadataAsync replaces the whole dictionary; names are matched without regard to case,
            // and the write is conditional on the ETag just read.
            var current = await blob.GetPropertiesAsync(cancellationToken: cancellationToken);
            // Two names differing only in case make ToDictionary throw ArgumentException before
            // any write.
            var replacement = metadata.ToDictionary(pair => pair.Key, pair => pair.Value,
                StringComparer.OrdinalIgnoreCase);
            // If another writer changed the blob since the read, the service answers 412, which is
            // reported as ChangedWhileSaving.
            var response = await blob.SetMetadataAsync(replacement,
                new BlobRequestConditions { IfMatch = current.Value.ETag }, cancellationToken);
            return new ObjectInfo(key, current.Value.ContentLength, response.Value.LastModified,
                NormalizeETag(response.Value.ETag));
        }
        catch (RequestFailedException ex) when (IsBlobNotFound(ex))
        {
            throw new ObjectNotFoundException(key);
        }
        catch (RequestFailedException ex) when (ex.Status == 412)
        {
            throw new InvalidOperationException(Strings.ChangedWhileSaving, ex);
        }
        catch (RequestFailedException ex)
        {
            throw Translate(ex, key);
        }
    }

    public async Task<Uri> CreatePresignedUrlAsync(string key, ShareLinkRequest request, DateTimeOffset expiresAt,
        CancellationToken cancellationToken)
    {
        var blob = Blob(key);
        var builder = new BlobSasBuilder
        {
            BlobContainerName = _container.Name,
            BlobName = key,
            Resource = "b",
            ExpiresOn = expiresAt
        };
        // An upload link may only create and write the blob; a download link may only read it.
        builder.SetPermissions(request.Kind == ShareLinkKind.Upload ? BlobSasPermissions.Create | BlobSasPermissions.Write : BlobSasPermissions.Read);
        if (request.Kind == ShareLinkKind.Download && !string.IsNullOrWhiteSpace(request.DownloadFileName))
        {
            // One convention for every protocol: content-disposition travels
            // pre-built, so this provider never reinterprets a DownloadKind.
            builder.ContentDisposition = ShareLinks.BuildContentDisposition(request.DownloadFileName!);
        }
        // A connection authorised by a SAS token has no key to sign a new one with, so it cannot
        // create share links.
        if (_authMode == AzureAuthMode.SasToken)
            throw new NotSupportedException(Strings.AzureSasCannotShare);

        // A signed-in identity signs with a user-delegation key minted from the service client.
        if (_authMode == AzureAuthMode.Default)
        {
            try
            {
                // Starting five minutes back keeps a small clock difference from making the key
                // not yet valid. Its expiry matches the link, so the link never outlives the key.
                var delegationKey = await _service.GetUserDelegationKeyAsync(
                    DateTimeOffset.UtcNow.AddMinutes(-5), expiresAt, cancellationToken);
                var uriBuilder = new BlobUriBuilder(blob.Uri)
                {
                    Sas = builder.ToSasQueryParameters(delegationKey.Value, _service.AccountName)
                };
                return uriBuilder.ToUri();
            }
            catch (RequestFailedException ex)
            {
                throw Translate(ex, key);
            }
        }

        // Generating a SAS URI here needs the shared-key credential the client was built with.
        if (!blob.CanGenerateSasUri)
            throw new NotSupportedException(Strings.AzureCannotSign);
        return blob.GenerateSasUri(builder);
    }

    public async Task<BucketVersioning> GetVersioningAsync(CancellationToken cancellationToken)
    {
        if (await _isHierarchical.Value)
            return new BucketVersioning(BucketVersioningStatus.Unversioned, null);
        try
        {
            // Versioning is an account setting; the container is reported Versioned when a blob on the
            // first listing page carries a version id.
            await foreach (var page in _container.GetBlobsAsync(BlobTraits.None, BlobStates.Version, null,
                cancellationToken).AsPages(pageSizeHint: 100))
            {
                // Only the first page is inspected. An empty container, where the loop never runs,
                // falls through to Unversioned, even on an account with versioning on.
                return new BucketVersioning(page.Values.Any(blob => blob.VersionId is not null)
                    ? BucketVersioningStatus.Enabled
                    : BucketVersioningStatus.Unversioned, null);
            }
        }
        catch (RequestFailedException ex)
        {
            throw TranslateVersioning(ex, _container.Name);
        }
        return new BucketVersioning(BucketVersioningStatus.Unversioned, null);
    }

    public Task SetVersioningAsync(bool enabled, CancellationToken cancellationToken)
        => Task.FromException(new VersioningNotSupportedException(Strings.AzureVersioningInPortal));

    public Task SetNoncurrentVersionExpirationAsync(int? days, CancellationToken cancellationToken)
        => Task.FromException(new VersioningNotSupportedException(Strings.AzureLifecycleInPortal));

    public async Task<ObjectVersionListing> ListVersionsAsync(string? prefix, string? delimiter,
        VersionPageToken? token, CancellationToken cancellationToken)
    {
        try
        {
            var blobs = new List<BlobItem>();
            var prefixes = new List<string>();
            string? next = null;
            if (delimiter is null)
            {
                await foreach (var page in _container.GetBlobsAsync(BlobTraits.Metadata, BlobStates.Version,
                    NullIfEmpty(prefix), cancellationToken).AsPages(token?.KeyMarker))
                {
                    blobs.AddRange(page.Values);
                    next = NullIfEmpty(page.ContinuationToken);
                }
            }
            else
            {
                await foreach (var page in _container.GetBlobsByHierarchyAsync(BlobTraits.Metadata, BlobStates.Version,
                    delimiter, NullIfEmpty(prefix), cancellationToken).AsPages(token?.KeyMarker))
                {
                    foreach (var item in page.Values)
                    {
                        if (item.IsPrefix)
                            prefixes.Add(item.Prefix);
                        else
                            blobs.Add(item.Blob);
                    }
                    next = NullIfEmpty(page.ContinuationToken);
                }
            }

            // Azure's version ids are timestamps, so the descending ordinal order is newest first.
            var values = new List<ObjectVersionInfo>();
            foreach (var group in blobs.Where(blob => !IsFolderBlob(blob.Metadata)).GroupBy(blob => blob.Name, StringComparer.Ordinal))
            {
                // "~" sorts after every ASCII letter and digit in ordinal order, so an entry with
                // no version id (a blob stored before versioning) comes first, ahead of the
                // timestamped versions.
                var versions = group.OrderByDescending(blob => blob.VersionId ?? "~", StringComparer.Ordinal)
                    .Select(blob => new ObjectVersionInfo(blob.Name, blob.VersionId ?? UnversionedVersionId,
                        blob.IsLatestVersion ?? (blob.VersionId is null),
                        false,
                        blob.Properties.ContentLength ?? 0, ToOffset(blob.Properties.LastModified),
                        NormalizeETag(blob.Properties.ETag))).ToList();
                // A name whose versions include none marked latest has no current blob, so a
                // delete-marker entry goes first in its group, dated by the newest version. For
                // example, "a.txt" with only non-current v2 and v1 lists as: marker, v2, v1.
                if (versions.Count > 0 && !versions.Any(version => version.IsLatest))
                    values.Add(new ObjectVersionInfo(group.Key, DeleteMarkerVersionId, true, true, 0, versions[0].LastModified, null));
                values.AddRange(versions);
            }

            return new ObjectVersionListing(values, prefixes.Distinct(StringComparer.Ordinal).ToList(),
                next is null ? null : new VersionPageToken(next, null));
        }
        catch (RequestFailedException ex)
        {
            throw TranslateVersioning(ex, prefix!);
        }
    }

    public async Task<ObjectInfo> DownloadVersionAsync(string key, string versionId, string destinationPath,
        CancellationToken cancellationToken)
        => await DownloadToFileAsync(VersionBlob(key, versionId), key, destinationPath, cancellationToken);

    public async Task<ObjectInfo> DownloadVersionAsync(string key, string versionId, Stream destination,
        CancellationToken cancellationToken)
        => await DownloadToStreamAsync(VersionBlob(key, versionId), key, destination, cancellationToken);

    public async Task<ObjectInfo> RestoreVersionAsync(string key, string versionId, CancellationToken cancellationToken)
    {
        try
        {
            // Restoring copies the chosen version over the current blob.
            await CopyFromAsync(VersionBlob(key, versionId), Blob(key), cancellationToken);
        }
        catch (RequestFailedException ex)
        {
            throw TranslateVersioning(ex, key);
        }

        // The restore writes a new current blob, so its details are read back afterwards.
        return await HeadAsync(key, cancellationToken) ?? throw new ObjectNotFoundException(key);
    }

    public async Task DeleteVersionAsync(string key, string versionId, CancellationToken cancellationToken)
    {
        try
        {
            // A real version id deletes just that version; the "null" id resolves to the base blob
            // through VersionBlob, so it deletes the current blob.
            if (versionId != DeleteMarkerVersionId)
            {
                await VersionBlob(key, versionId).DeleteAsync(cancellationToken: cancellationToken);
                return;
            }

            // Deleting the delete-marker entry undeletes the blob: the newest version is copied
            // back as the current blob. If no version exists, ObjectNotFoundException is thrown
            // directly, since it is not a RequestFailedException.
            var newest = await NewestVersionIdAsync(key, cancellationToken)
                ?? throw new ObjectNotFoundException(key);
            await CopyFromAsync(VersionBlob(key, newest), Blob(key), cancellationToken);
        }
        catch (RequestFailedException ex)
        {
            throw TranslateVersioning(ex, key);
        }
    }

    public void Dispose()
    {
        // The service client holds no native resources; nothing to release.
    }

    /// <summary>
    /// Surrounding quotes are stripped so ETags compare alike whether quoted or not: "\"abc\""
    /// becomes "abc", and null becomes "".
    /// </summary>
    internal static string NormalizeETag(ETag? eTag) => (eTag?.ToString() ?? "").Trim('"');

    private async Task<ObjectInfo> DownloadToFileAsync(BlobClient blob, string key, string destinationPath,
        CancellationToken cancellationToken)
    {
        // Stream to a file rather than BlobClient.DownloadTo().
        await using var file = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None,
            81920, FileOptions.Asynchronous);
        return await DownloadToStreamAsync(blob, key, file, cancellationToken);
    }

    private async Task<ObjectInfo> DownloadToStreamAsync(BlobClient blob, string key, Stream destination,
        CancellationToken cancellationToken)
    {
        try
        {
            var response = await blob.DownloadStreamingAsync(cancellationToken: cancellationToken);
            await using (var content = response.Value.Content)
            {
                await content.CopyToAsync(destination, cancellationToken);
            }

            // The details come from the response headers, so they remain readable after the
            // content stream is disposed.
            var details = response.Value.Details;
            return new ObjectInfo(key, details.ContentLength, details.LastModified, NormalizeETag(details.ETag));
        }
        catch (RequestFailedException ex) when (IsBlobNotFound(ex))
        {
            throw new ObjectNotFoundException(key);
        }
        catch (RequestFailedException ex)
        {
            throw Translate(ex, key);
        }
    }

    // Server-side copy; a SAS-authed connection carries its token on the source URL.
    private async Task CopyFromAsync(BlobClient source, BlobClient destination, CancellationToken cancellationToken)
    {
        // A server-side copy can still be pending when the start call returns; waiting makes the
        // destination complete before the caller continues.
        var copy = await destination.StartCopyFromUriAsync(SourceUri(source), cancellationToken: cancellationToken);
        await copy.WaitForCompletionAsync(cancellationToken);
    }

    // The source URL of a copy, with the connection's SAS token appended when it has one.
    private Uri SourceUri(BlobClient source)
    {
        if (_sasToken is null)
            return source.Uri;
        var builder = new UriBuilder(source.Uri);
        // UriBuilder.Query includes the leading "?". An existing query "versionid=v1" and token
        // "t=1" give "versionid=v1&t=1".
        builder.Query = string.IsNullOrEmpty(builder.Query) ? _sasToken : $"{builder.Query.TrimStart('?')}&{_sasToken}";
        return builder.Uri;
    }

    private async Task<string?> NewestVersionIdAsync(string key, CancellationToken cancellationToken)
    {
        string? newest = null;
        // A prefix listing also returns longer names that start with key; the exact-name check
        // drops them. The ordinally greatest id is the newest, because version ids are timestamps.
        await foreach (var blob in _container.GetBlobsAsync(BlobTraits.None, BlobStates.Version, key,
            cancellationToken))
        {
            if (blob.Name == key && blob.VersionId is { } id && (newest is null || string.CompareOrdinal(id, newest) > 0))
                newest = id;
        }
        return newest;
    }

    /// <summary>
    /// A lone "/" (the root) is never a folder marker.
    /// </summary>
    private static bool IsMarkerKey(string key) => key.Length > 1 && key.EndsWith('/');

    /// <summary>The folder blob standing for a marker key: the blob named without the trailing slash,
    /// counted as a folder only when it carries the folder metadata marker.</summary>
    private async Task<ObjectInfo?> FolderBlobAsync(string markerKey, CancellationToken cancellationToken)
    {
        try
        {
            // A blob of that name without the folder metadata is a file, not a folder, so the
            // result is null.
            var properties = await Blob(markerKey.TrimEnd('/')).GetPropertiesAsync(cancellationToken: cancellationToken);
            return IsFolderBlob(properties.Value.Metadata)
                ? new ObjectInfo(markerKey, 0, properties.Value.LastModified,
                    NormalizeETag(properties.Value.ETag))
                : null;
        }
        catch (RequestFailedException ex) when (IsBlobNotFound(ex))
        {
            return null;
        }
    }

    /// <summary>One listing at "marker/" for a blob named exactly as the marker, trailing slash included -
    /// the form folders written before the folder-metadata marker take.</summary>
    private async Task<ObjectInfo?> LegacyMarkerAsync(string markerKey, CancellationToken cancellationToken)
    {
        // Listing is in name order and "marker/" is the shortest name under that prefix, so a page
        // of one holds it first whenever it exists.
        await foreach (var page in _container.GetBlobsAsync(BlobTraits.None, BlobStates.None, markerKey,
            cancellationToken).AsPages(pageSizeHint: 1))
        {
            var first = page.Values.FirstOrDefault();
            return first is { } blob && blob.Name == markerKey ? ToObjectInfo(blob) : null;
        }
        return null;
    }

    // The account information tells whether the account has a hierarchical namespace; a failure
    // counts as a flat account.
    private async Task<bool> DetectHierarchicalNamespaceAsync()
    {
        try
        {
            return (await _container.GetBlobClient("probe").GetAccountInfoAsync()).Value.IsHierarchicalNamespaceEnabled;
        }
        catch (RequestFailedException)
        {
            // Because the Lazy caches this result, a failed probe keeps the account reported as
            // flat for the client's lifetime.
            return false;
        }
    }

    private BlobClient Blob(string key) => _container.GetBlobClient(key);

    // "null" (REST's spelling of a blob stored before versioning) addresses the current version, which the
    // SDK's WithVersion cannot express - it would build "?versionid=null".
    private BlobClient VersionBlob(string key, string versionId)
        => versionId is UnversionedVersionId ? Blob(key) : Blob(key).WithVersion(versionId);

    /// <summary>
    /// Both name and value compare without regard to case, so "HDI_ISFOLDER" = "True" counts.
    /// </summary>
    private static bool IsFolderBlob(IDictionary<string, string>? metadata)
        => metadata is not null && metadata.Any(pair =>
            string.Equals(pair.Key, FolderMetadataKey, StringComparison.OrdinalIgnoreCase)
            && string.Equals(pair.Value, "true", StringComparison.OrdinalIgnoreCase));

    private static ObjectInfo ToObjectInfo(BlobItem blob)
        => new(blob.Name, blob.Properties.ContentLength ?? 0, ToOffset(blob.Properties.LastModified),
            NormalizeETag(blob.Properties.ETag));

    /// <summary>The SDK's spelling of a missing blob, as opposed to a missing container, resource or account.</summary>
    private static bool IsBlobNotFound(RequestFailedException ex)
        => ex.Status == 404 && ex.ErrorCode is not ("ContainerNotFound" or "ResourceNotFound" or "AccountNotFound");

    /// <summary>
    /// An empty prefix becomes null, meaning the whole container.
    /// </summary>
    private static string? NullIfEmpty(string? value) => string.IsNullOrEmpty(value) ? null : value;

    /// <summary>
    /// A missing timestamp reads as the Unix epoch.
    /// </summary>
    private static DateTimeOffset ToOffset(DateTimeOffset? value) => value ?? DateTimeOffset.UnixEpoch;

    /// <summary>A metadata name must start with an ASCII letter or underscore and hold only ASCII letters,
    /// digits and underscores.</summary>
    internal static bool IsValidMetadataName(string name)
        => name.Length > 0 && (char.IsAsciiLetter(name[0]) || name[0] == '_')
            && name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');

    /// <summary>Maps a data-plane failure onto the provider contract's explicit outcomes.</summary>
    internal static Exception Translate(RequestFailedException ex, string key) => ex.Status switch
    {
        _ when IsBlobNotFound(ex) => new ObjectNotFoundException(key),
        403 => new UnauthorizedAccessException(FirstLine(ex.Message), ex),
        _ => ex
    };

    /// <summary>
    /// Versioning-specific codes map to the contract's outcomes; any other code goes through
    /// Translate.
    /// </summary>
    private static Exception TranslateVersioning(RequestFailedException ex, string key)
        => ex.ErrorCode switch
        {
            "FeatureNotSupportedForAccount" or "FeatureNotYetSupportedForHierarchicalNamespaceAccounts" or "NotImplemented"
                => new VersioningNotSupportedException(Strings.AzureVersioningInPortal),
            "OperationNotAllowedOnRootBlob" or "CannotDeleteCurrentVersion"
                => new InvalidOperationException(Strings.AzureCannotDeleteCurrentVersion, ex),
            "BlobImmutableDueToPolicy" or "BlobImmutableDueToLegalHold"
                => new UnauthorizedAccessException(Strings.VersionLocked, ex),
            _ => Translate(ex, key)
        };

    /// <summary>Azure composes the 403 reason with CRLF separators followed by request id and time; only the
    /// first line, the human reason, is kept.</summary>
    private static string FirstLine(string message)
    {
        // For example, "Not authorized.\r\nRequestId:x" keeps "Not authorized.".
        var lineEnd = message.IndexOfAny(['\r', '\n']);
        return lineEnd >= 0 ? message[..lineEnd] : message;
    }

}
