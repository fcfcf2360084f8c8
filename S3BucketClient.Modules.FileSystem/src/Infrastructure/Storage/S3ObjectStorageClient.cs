/*
 * Adapts an IAmazonS3 client bound to one bucket to the application's object storage interface. It
 * covers listing, metadata reads, whole and ranged downloads, single-request and multipart
 * uploads, copies, deletes, ACLs, user metadata, presigned links, and bucket versioning with its
 * lifecycle expiry rule. Each call puts the bucket name fixed at construction into its SDK request
 * and maps the response into the application's DTOs, with ETags unquoted and timestamps turned
 * into UTC offsets. SDK errors become shared exception types: not-found becomes
 * ObjectNotFoundException, and ACL or versioning refusals become access, unsupported or argument
 * exceptions through TranslateAclError and TranslateVersioningError. For Google Cloud Storage,
 * version-addressed calls and lifecycle writes are refused before any request is sent.
 */
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using S3BucketClient.Modules.FileSystem.Application.Abstractions;
using S3BucketClient.Modules.FileSystem.Application.DTO;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.FileSystem.Resources;
using System.Net;
namespace S3BucketClient.Modules.FileSystem.Infrastructure.Storage;
/// <summary>
/// Disposing this client disposes the IAmazonS3 passed to the constructor, so the caller hands over
/// ownership of that SDK client.
/// </summary>
public sealed class S3ObjectStorageClient : IObjectStorageClient, IDisposable
{
    /// <summary>
    /// Lower bound for each multipart part, 16,777,216 bytes; parts grow beyond this only when the
    /// object would otherwise need more than MaximumPartCount parts.
    /// </summary>
    private const long MinimumPartSizeBytes = 16L * 1024 * 1024;

    /// <summary>
    /// Ceiling on parts per multipart upload; the part size is chosen to stay within it, so at the
    /// 16 MiB minimum objects up to 167,772,160,000 bytes (about 156 GiB) keep the minimum part
    /// size.
    /// </summary>
    private const int MaximumPartCount = 10000;

    /// <summary>A single CopyObject call is limited to 5 GB; larger objects would need multipart copy.</summary>
    private const long MaximumCopyObjectSizeBytes = 5L * 1024 * 1024 * 1024;

    /// <summary>Identifier of the lifecycle rule this application manages.</summary>
    private const string NoncurrentVersionsRuleId = "s3bucketclient-noncurrent-versions";

    /// <summary>The version id S3 reports for an object written while versioning was disabled or suspended. It is the only unique identifier such an object has.</summary>
    private const string NullVersionId = "null";

    /// <summary>
    /// The SDK client every call goes through; owned by this instance and released in Dispose.
    /// </summary>
    private readonly IAmazonS3 _s3;

    private readonly string _bucketName;

    /// <summary>
    /// Streams shorter than this go up in one PutObject; those of this length or longer use
    /// multipart upload.
    /// </summary>
    private readonly long _multipartThresholdBytes;

    /// <summary>
    /// Copied into UseChunkEncoding on every PutObject and UploadPart request, so the connection
    /// decides whether the SDK's chunked payload encoding is used.
    /// </summary>
    private readonly bool _useChunkEncoding;

    /// <summary>
    /// Decides whether version-addressed calls and lifecycle writes are refused up front, whether
    /// the lifecycle expiry is read at all, and how a 400 from an ACL call is interpreted.
    /// </summary>
    private readonly bool _isGoogleCloudStorage;

    public S3ObjectStorageClient(IAmazonS3 s3, string bucketName, long multipartThresholdBytes, bool useChunkEncoding, StorageProvider provider = StorageProvider.S3Compatible)
    {
        this._s3 = s3;
        this._bucketName = bucketName;
        this._multipartThresholdBytes = multipartThresholdBytes;
        this._useChunkEncoding = useChunkEncoding;
        // The provider is reduced to this one flag; every provider other than GoogleCloudStorage
        // behaves the same.
        this._isGoogleCloudStorage = provider == StorageProvider.GoogleCloudStorage;
    }

    /// <summary>
    /// Returns one page under prefix; with a delimiter such as "/", keys past the next delimiter
    /// are folded into CommonPrefixes instead of being listed as objects, and a null continuation
    /// token starts from the first page.
    /// </summary>
    public async Task<ObjectListing> ListAsync(string prefix, string delimiter, string continuationToken, CancellationToken cancellationToken)
    {
        ListObjectsV2Response response = await this._s3.ListObjectsV2Async(new ListObjectsV2Request
        {
            BucketName = this._bucketName,
            Prefix = prefix,
            Delimiter = delimiter,
            ContinuationToken = continuationToken
        }, cancellationToken);
        // Null collections from the SDK become empty lists and a missing size becomes 0; the
        // continuation token is passed on only when the response is truncated, so a null token
        // marks the last page.
        return new ObjectListing(response.S3Objects?.Select((S3Object item) => new ObjectInfo(item.Key, item.Size ?? 0, ToOffset(item.LastModified), NormalizeETag(item.ETag))).ToList() ?? new List<ObjectInfo>(), response.CommonPrefixes ?? new List<string>(), response.IsTruncated == true ? response.NextContinuationToken : null);
    }

    /// <summary>
    /// Unlike the other reads, a missing key yields null instead of ObjectNotFoundException; the
    /// upload, metadata and restore paths check that null and raise their own error.
    /// </summary>
    public async Task<ObjectInfo> HeadAsync(string key, CancellationToken cancellationToken)
    {
        try
        {
            GetObjectMetadataResponse response = await this._s3.GetObjectMetadataAsync(this._bucketName, key, cancellationToken);
            return new ObjectInfo(key, response.ContentLength, ToOffset(response.LastModified), NormalizeETag(response.ETag));
        }
        catch (AmazonS3Exception ex) when (IsNotFound(ex))
        {
            return null;
        }
    }

    public async Task<ObjectInfo> DownloadAsync(string key, string destinationPath, CancellationToken cancellationToken)
    {
        // The file is created or truncated before the request is sent, so a missing object still
        // leaves an empty file at destinationPath; the file is closed whether the download
        // succeeds or throws.
        await using var file = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous);
        return await DownloadAsync(key, file, cancellationToken);
    }

    /// <summary>
    /// Copies the whole body into destination at its current position and leaves destination open;
    /// the returned size and date come from the response headers, not from counting the copied
    /// bytes.
    /// </summary>
    public async Task<ObjectInfo> DownloadAsync(string key, Stream destination, CancellationToken cancellationToken)
    {
        try
        {
            using GetObjectResponse response = await this._s3.GetObjectAsync(this._bucketName, key, cancellationToken);
            await response.ResponseStream.CopyToAsync(destination, cancellationToken);
            return new ObjectInfo(key, response.ContentLength, ToOffset(response.LastModified), NormalizeETag(response.ETag));
        }
        catch (AmazonS3Exception ex) when (IsNotFound(ex))
        {
            throw new ObjectNotFoundException(key);
        }
    }

    /// <summary>
    /// Fetches bytes starting at offset through an HTTP Range GET and returns how many were placed
    /// in buffer; a count below buffer.Length means the object ended first.
    /// </summary>
    public async Task<int> ReadRangeAsync(string key, long offset, Memory<byte> buffer, CancellationToken cancellationToken)
    {
        // An empty buffer would make the inclusive range offset..offset-1, which is not a valid
        // range, so it returns 0 without sending a request.
        if (buffer.Length == 0)
            return 0;

        try
        {
            using GetObjectResponse response = await this._s3.GetObjectAsync(new GetObjectRequest
            {
                BucketName = this._bucketName,
                Key = key,
                ByteRange = new ByteRange(offset, offset + buffer.Length - 1L)
            }, cancellationToken);
            // A single ReadAsync may return fewer bytes than asked, so reading loops until the
            // buffer is full or the stream ends. Example: offset 100 with a 50-byte buffer asks
            // for bytes 100 to 149; on a 120-byte object the server sends 20, the next read
            // returns 0, and 20 is returned.
            int total = 0;
            while (total < buffer.Length)
            {
                int read = await response.ResponseStream.ReadAsync(buffer[total..], cancellationToken);
                if (read == 0)
                    break;
                total += read;
            }

            return total;
        }
        catch (AmazonS3Exception ex) when (IsNotFound(ex))
        {
            throw new ObjectNotFoundException(key);
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable || ex.ErrorCode == "InvalidRange")
        {
            // Asking for a range starting at or past the end of the object yields 416 or
            // InvalidRange, which is reported as zero bytes read, the same as end of file.
            return 0;
        }
    }

    public async Task<ObjectInfo> UploadAsync(string key, string sourcePath, CancellationToken cancellationToken)
    {
        // ReadWrite and Delete sharing let other processes keep the file open for writing, or
        // delete it, while the upload reads it.
        FileStream stream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 81920, FileOptions.Asynchronous | FileOptions.SequentialScan);
        await using (stream)
        {
            // A null content type leaves ContentType unset on both the single and the multipart
            // request.
            return await UploadAsync(key, stream, null, cancellationToken);
        }
    }

    /// <summary>
    /// The stream must be seekable: Length is read and Position reset to 0, so the whole stream is
    /// sent wherever it was positioned, and AutoCloseStream is false on the single request so the
    /// caller still owns it.
    /// </summary>
    public async Task<ObjectInfo> UploadAsync(string key, Stream stream, string contentType, CancellationToken cancellationToken)
    {
        long length = stream.Length;
        stream.Position = 0L;
        // Example: with a 100 MiB threshold, a stream of exactly 100 MiB goes multipart, while one
        // a byte shorter is sent with a single PutObject.
        if (length < this._multipartThresholdBytes)
        {
            PutObjectRequest request = new PutObjectRequest
            {
                BucketName = this._bucketName,
                Key = key,
                InputStream = stream,
                AutoCloseStream = false,
                UseChunkEncoding = this._useChunkEncoding
            };
            if (contentType is not null)
                request.ContentType = contentType;
            PutObjectResponse response = await this._s3.PutObjectAsync(request, cancellationToken);
            // The size reported is the stream length and the time is the local clock at
            // completion, not a value read back from the server.
            return new ObjectInfo(key, length, DateTimeOffset.UtcNow, NormalizeETag(response.ETag));
        }

        await UploadMultipartAsync(key, stream, length, contentType, cancellationToken);
        // The object is read back with HeadAsync to report the server's size, date and ETag; a
        // null there means the key was gone right after completion, which is raised as an
        // InvalidOperationException.
        return await HeadAsync(key, cancellationToken) ?? throw new InvalidOperationException(string.Format(Strings.ObjectMissingAfterUpload, key));
    }

    /// <summary>
    /// Uploads consecutive slices of the stream as parts numbered from 1, one after another, then
    /// completes the upload with every part's ETag in order; on any failure the upload is aborted
    /// so the server drops the stored parts.
    /// </summary>
    private async Task UploadMultipartAsync(string key, Stream stream, long length, string contentType, CancellationToken cancellationToken)
    {
        // Ceiling division gives the smallest size that keeps the count within MaximumPartCount,
        // floored at the minimum. Example: 214,748,364,800 bytes (200 GiB) gives 21,474,837 bytes
        // and 10,000 parts; 1 GiB gives 107,375 bytes, so 16 MiB parts are used and 64 parts
        // result.
        long partSize = Math.Max(MinimumPartSizeBytes, (length + MaximumPartCount - 1) / MaximumPartCount);
        InitiateMultipartUploadRequest request = new InitiateMultipartUploadRequest
        {
            BucketName = this._bucketName,
            Key = key
        };
        // The content type can only be given when the upload is initiated, since the part requests
        // carry none.
        if (contentType is not null)
            request.ContentType = contentType;
        InitiateMultipartUploadResponse initiated = await this._s3.InitiateMultipartUploadAsync(request, cancellationToken);
        try
        {
            List<PartETag> parts = new List<PartETag>();
            int partNumber = 1;
            long position = 0L;
            while (position < length)
            {
                // Every part request reads from the same stream, so the position is set to the
                // part's start before each call instead of relying on where the previous request
                // left it.
                stream.Position = position;
                UploadPartResponse response = await this._s3.UploadPartAsync(new UploadPartRequest
                {
                    BucketName = this._bucketName,
                    Key = key,
                    UploadId = initiated.UploadId,
                    PartNumber = partNumber,
                    PartSize = Math.Min(partSize, length - position),
                    InputStream = stream,
                    UseChunkEncoding = this._useChunkEncoding
                }, cancellationToken);
                // Each PartETag keeps this part's number and ETag; CompleteMultipartUpload needs
                // the full list.
                parts.Add(new PartETag(response));
                // Advancing by the whole part size is also right after the shorter last part,
                // since the loop stops once position reaches or passes length. Example: 40 MiB
                // with 16 MiB parts sends 16, 16 and 8 MiB as parts 1 to 3.
                position += partSize;
                partNumber++;
            }

            await this._s3.CompleteMultipartUploadAsync(new CompleteMultipartUploadRequest
            {
                BucketName = this._bucketName,
                Key = key,
                UploadId = initiated.UploadId,
                PartETags = parts
            }, cancellationToken);
        }
        catch
        {
            try
            {
                // CancellationToken.None lets a cancelled upload still ask the server to discard
                // its parts, and a failed abort is swallowed so the original exception is the one
                // that surfaces.
                await this._s3.AbortMultipartUploadAsync(this._bucketName, key, initiated.UploadId, CancellationToken.None);
            }
            catch (Exception)
            {
            }

            // A bare throw keeps the original exception and its stack trace, including
            // OperationCanceledException on cancellation.
            throw;
        }
    }

    /// <summary>
    /// Writes a zero-byte object at key, replacing any content already there; size 0 and the local
    /// time are reported without reading the object back.
    /// </summary>
    public async Task<ObjectInfo> PutEmptyAsync(string key, CancellationToken cancellationToken)
    {
        var response = await _s3.PutObjectAsync(
            new PutObjectRequest { BucketName = _bucketName, Key = key, ContentBody = "", UseChunkEncoding = _useChunkEncoding },
            cancellationToken);
        return new ObjectInfo(key, 0, DateTimeOffset.UtcNow, NormalizeETag(response.ETag));
    }

    /// <summary>
    /// Server-side copy inside the same bucket, so the bytes never pass through this process; a
    /// missing source is reported as ObjectNotFoundException naming the source key, not the
    /// destination.
    /// </summary>
    public async Task CopyAsync(string sourceKey, string destinationKey, CancellationToken cancellationToken)
    {
        try
        {
            await _s3.CopyObjectAsync(new CopyObjectRequest
            {
                SourceBucket = _bucketName,
                SourceKey = sourceKey,
                DestinationBucket = _bucketName,
                DestinationKey = destinationKey
            }, cancellationToken);
        }
        catch (AmazonS3Exception ex) when (IsNotFound(ex))
        {
            throw new ObjectNotFoundException(sourceKey);
        }
    }

    /// <summary>
    /// Errors are passed through untranslated. On a versioned bucket a plain delete adds a delete
    /// marker instead of removing data.
    /// </summary>
    public Task DeleteAsync(string key, CancellationToken cancellationToken)
        => _s3.DeleteObjectAsync(_bucketName, key, cancellationToken);

    /// <summary>
    /// Reads the object ACL and converts owner and grants through S3AccessControlMapper; any S3
    /// error goes through TranslateAclError, so not-found, disabled ACLs and unsupported calls
    /// surface as the shared types.
    /// </summary>
    public async Task<ObjectAccessControl> GetAccessControlAsync(string key, CancellationToken cancellationToken)
    {
        try
        {
            var response = await _s3.GetObjectAclAsync(new GetObjectAclRequest
            {
                BucketName = _bucketName,
                Key = key
            }, cancellationToken);

            return S3AccessControlMapper.ToAccessControl(response.Owner, response.Grants);
        }
        catch (AmazonS3Exception ex)
        {
            throw TranslateAclError(ex, key, _isGoogleCloudStorage);
        }
    }

    /// <summary>
    /// Replaces the object's whole ACL with the one given, so any grant not present in
    /// accessControl is removed.
    /// </summary>
    public async Task SetAccessControlAsync(string key, ObjectAccessControl accessControl, CancellationToken cancellationToken)
    {
        try
        {
            await _s3.PutObjectAclAsync(new PutObjectAclRequest
            {
                BucketName = _bucketName,
                Key = key,
                AccessControlPolicy = S3AccessControlMapper.ToS3AccessControlList(accessControl)
            }, cancellationToken);
        }
        catch (AmazonS3Exception ex)
        {
            throw TranslateAclError(ex, key, _isGoogleCloudStorage);
        }
    }

    /// <summary>
    /// Returns user metadata only, keyed by ObjectMetadata.NormalizeKey and compared ordinally,
    /// with null values turned into empty strings.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>> GetMetadataAsync(string key, CancellationToken cancellationToken)
    {
        try
        {
            GetObjectMetadataResponse response = await _s3.GetObjectMetadataAsync(_bucketName, key, cancellationToken);
            return ReadMetadata(response.Metadata);
        }
        catch (AmazonS3Exception ex) when (IsNotFound(ex))
        {
            throw new ObjectNotFoundException(key);
        }
    }

    /// <summary>
    /// Replaces user metadata by copying the object onto itself with REPLACE. It restates the
    /// standard headers, storage class and KMS settings read from a HEAD, guards the copy with that
    /// HEAD's ETag, restores any custom ACL, then reads the result back. The given dictionary is
    /// the complete new set, so keys absent from it are dropped.
    /// </summary>
    public async Task<ObjectInfo> SetMetadataAsync(string key, IReadOnlyDictionary<string, string> metadata, CancellationToken cancellationToken)
    {
        GetObjectMetadataResponse current;
        try
        {
            current = await _s3.GetObjectMetadataAsync(_bucketName, key, cancellationToken);
        }
        catch (AmazonS3Exception ex) when (IsNotFound(ex))
        {
            throw new ObjectNotFoundException(key);
        }

        // The self-copy goes through a single CopyObject, so objects past its 5 GB limit are
        // refused before anything is changed.
        if (current.ContentLength > MaximumCopyObjectSizeBytes)
            throw new NotSupportedException(Strings.MetadataSizeLimit);

        // A self-copy with REPLACE discards the object's ACL along with its existing
        // headers, so the ACL is read first and written back once the copy succeeds.
        ObjectAccessControl accessControl = await TryGetCustomAccessControlAsync(key, cancellationToken);

        // ETagToMatch makes the copy conditional on the object still being the one that was read;
        // if it changed in between, the server answers PreconditionFailed and the object is left
        // as it is.
        CopyObjectRequest request = new CopyObjectRequest
        {
            SourceBucket = _bucketName,
            SourceKey = key,
            DestinationBucket = _bucketName,
            DestinationKey = key,
            ETagToMatch = current.ETag,
            MetadataDirective = S3MetadataDirective.REPLACE,
            ContentType = current.Headers.ContentType,
            WebsiteRedirectLocation = current.WebsiteRedirectLocation
        };

        // With REPLACE these headers would otherwise be cleared, so each is carried over from the
        // HEAD response; a null value leaves that header unset.
        request.Headers.CacheControl = current.Headers.CacheControl;
        request.Headers.ContentDisposition = current.Headers.ContentDisposition;
        request.Headers.ContentEncoding = current.Headers.ContentEncoding;
        request.Headers.ContentLanguage = current.Headers.ContentLanguage;

        S3StorageClass storageClass = current.StorageClass;
        // STANDARD is what an unset storage class means, so only another class is restated on the
        // copy.
        if (storageClass is not null && storageClass != S3StorageClass.Standard)
            request.StorageClass = storageClass;

        // The CMK encryption context is not carried over.
        if (current.ServerSideEncryptionMethod == ServerSideEncryptionMethod.AWSKMS || current.ServerSideEncryptionMethod == ServerSideEncryptionMethod.AWSKMSDSSE)
        {
            // Only the two KMS methods are restated, together with their key id; no other
            // encryption method is set on the request.
            request.ServerSideEncryptionMethod = current.ServerSideEncryptionMethod;
            request.ServerSideEncryptionKeyManagementServiceKeyId = current.ServerSideEncryptionKeyManagementServiceKeyId;
        }

        // An empty dictionary leaves the object with no user metadata at all.
        foreach (KeyValuePair<string, string> entry in metadata)
            request.Metadata.Add(entry.Key, entry.Value);

        try
        {
            await _s3.CopyObjectAsync(request, cancellationToken);
        }
        catch (AmazonS3Exception ex) when (ex.ErrorCode == "PreconditionFailed")
        {
            // Only the failed ETag condition is translated; every other copy error propagates
            // unchanged.
            throw new InvalidOperationException(Strings.ChangedWhileSaving, ex);
        }

        // The metadata change is already in place when the ACL is written back, so a failure here
        // is wrapped to say the ACL was not restored, while cancellation passes through unwrapped.
        if (accessControl is not null)
        {
            try
            {
                await SetAccessControlAsync(key, accessControl, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                throw new InvalidOperationException(string.Format(Strings.AclRestoreFailed, ex.Message), ex);
            }
        }

        // Read back so the caller gets the new ETag and timestamp the copy produced.
        return await HeadAsync(key, cancellationToken) ?? throw new ObjectNotFoundException(key);
    }

    /// <summary>
    /// Signs a PUT URL for upload links and a GET URL for download links, valid until expiresAt
    /// converted to UTC.
    /// </summary>
    public async Task<Uri> CreatePresignedUrlAsync(string key, ShareLinkRequest request, DateTimeOffset expiresAt, CancellationToken cancellationToken)
    {
        // GetPreSignedURLAsync takes no cancellation token, so cancellation is only
        // honored before signing starts.
        cancellationToken.ThrowIfCancellationRequested();

        string serviceUrl = _s3.Config.ServiceURL;
        bool overHttp = serviceUrl is not null && serviceUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase);

        GetPreSignedUrlRequest signingRequest = new GetPreSignedUrlRequest
        {
            BucketName = _bucketName,
            Key = key,
            Verb = request.Kind == ShareLinkKind.Upload ? HttpVerb.PUT : HttpVerb.GET,
            Expires = expiresAt.UtcDateTime,

            // A presigned URL names the host it was signed against. Against a plain HTTP
            // endpoint - MinIO, or S3 over http - the default HTTPS scheme signs a URL that
            // can never be fetched from the configured address, so match the endpoint.
            Protocol = overHttp ? Amazon.S3.Protocol.HTTP : Amazon.S3.Protocol.HTTPS
        };

        // Response headers can only be signed into a download URL; an upload link's response
        // is never seen by a person, and signing a disposition onto it would do nothing.
        if (request.Kind == ShareLinkKind.Download && !string.IsNullOrWhiteSpace(request.DownloadFileName))
            signingRequest.ResponseHeaderOverrides.ContentDisposition = ShareLinks.BuildContentDisposition(request.DownloadFileName);

        // A download name's Content-Disposition override becomes part of the signed query string,
        // so removing it from the link breaks the signature.
        string url = await _s3.GetPreSignedURLAsync(signingRequest);
        return new Uri(url);
    }

    /// <summary>
    /// Maps the bucket's versioning state and attaches the whole-bucket noncurrent-version expiry;
    /// a failure while reading the expiry never fails this call.
    /// </summary>
    public async Task<BucketVersioning> GetVersioningAsync(CancellationToken cancellationToken)
    {
        GetBucketVersioningResponse response;
        try
        {
            response = await _s3.GetBucketVersioningAsync(new GetBucketVersioningRequest { BucketName = _bucketName }, cancellationToken);
        }
        catch (AmazonS3Exception ex)
        {
            throw TranslateVersioningError(ex, _bucketName, "s3:GetBucketVersioning");
        }

        VersionStatus status = response.VersioningConfig?.Status;
        // No configuration or any status other than Enabled and Suspended, such as Off on a bucket
        // that never had versioning, maps to Unversioned.
        BucketVersioningStatus mapped = status == VersionStatus.Enabled
            ? BucketVersioningStatus.Enabled
            : status == VersionStatus.Suspended
                ? BucketVersioningStatus.Suspended
                : BucketVersioningStatus.Unversioned;
        return new BucketVersioning(mapped, await TryGetNoncurrentVersionExpirationAsync(cancellationToken));
    }

    /// <summary>
    /// Disabling sends Suspended, since a bucket that has had versioning cannot return to
    /// unversioned; existing versions stay.
    /// </summary>
    public async Task SetVersioningAsync(bool enabled, CancellationToken cancellationToken)
    {
        try
        {
            await _s3.PutBucketVersioningAsync(new PutBucketVersioningRequest
            {
                BucketName = _bucketName,
                VersioningConfig = new S3BucketVersioningConfig { Status = enabled ? VersionStatus.Enabled : VersionStatus.Suspended }
            }, cancellationToken);
        }
        catch (AmazonS3Exception ex)
        {
            throw TranslateVersioningError(ex, _bucketName, "s3:PutBucketVersioning");
        }
    }

    /// <summary>
    /// Sets or clears this application's whole-bucket expiry rule while keeping every other
    /// lifecycle rule. Example: a bucket with one other rule and days 30 is written with two rules;
    /// days null leaves just the other rule.
    /// </summary>
    public async Task SetNoncurrentVersionExpirationAsync(int? days, CancellationToken cancellationToken)
    {
        if (_isGoogleCloudStorage)
            throw new VersioningNotSupportedException(Strings.GcsLifecycleNotSupported);

        try
        {
            // PutLifecycleConfiguration replaces the whole configuration, so the existing rules
            // are read first and only the rule with this class's id is dropped from them.
            List<LifecycleRule> rules = (await GetLifecycleRulesAsync(cancellationToken)).Where(rule => rule.Id != NoncurrentVersionsRuleId).ToList();

            // days is sent as given; a value the server rejects comes back as InvalidArgument or
            // MalformedXML and is translated to ArgumentException.
            if (days is int value)
            {
                // An empty prefix filter matches every object and version in the bucket.
                rules.Add(new LifecycleRule
                {
                    Id = NoncurrentVersionsRuleId,
                    Status = LifecycleRuleStatus.Enabled,
                    Filter = new LifecycleFilter { Prefix = "" },
                    NoncurrentVersionExpiration = new LifecycleRuleNoncurrentVersionExpiration { NoncurrentDays = value }
                });
            }

            if (rules.Count == 0)
            {
                // Deleting the configuration outright would clobber any other rule the
                // bucket already has, so an empty list is the one case it is deleted.
                await _s3.DeleteLifecycleConfigurationAsync(new DeleteLifecycleConfigurationRequest { BucketName = _bucketName }, cancellationToken);
                return;
            }

            await _s3.PutLifecycleConfigurationAsync(new PutLifecycleConfigurationRequest
            {
                BucketName = _bucketName,
                Configuration = new LifecycleConfiguration { Rules = rules }
            }, cancellationToken);
        }
        catch (AmazonS3Exception ex)
        {
            throw TranslateVersioningError(ex, _bucketName, "s3:PutLifecycleConfiguration");
        }
    }

    /// <summary>
    /// Lists one page of versions and delete markers; token carries the key and version-id markers
    /// from the previous page, and null starts at the first one.
    /// </summary>
    public async Task<ObjectVersionListing> ListVersionsAsync(string prefix, string delimiter, VersionPageToken token, CancellationToken cancellationToken)
    {
        RequireVersionAddressing();
        ListVersionsResponse response;
        try
        {
            response = await _s3.ListVersionsAsync(new ListVersionsRequest
            {
                BucketName = _bucketName,
                Prefix = prefix,
                Delimiter = delimiter,
                KeyMarker = token?.KeyMarker,
                VersionIdMarker = token?.VersionIdMarker
            }, cancellationToken);
        }
        catch (AmazonS3Exception ex)
        {
            throw TranslateVersioningError(ex, prefix, "s3:ListBucketVersions");
        }

        // Missing version ids become NullVersionId so every entry can be addressed again, and
        // delete markers get a null ETag. Sorting happens within this page only: key ordinal, then
        // the latest entry, then newest date first. Example: a delete marker flagged latest but
        // listed after two versions of its key moves ahead of them.
        List<ObjectVersionInfo> versions = (response.Versions ?? new List<S3ObjectVersion>()).Select(version => new ObjectVersionInfo(
            version.Key,
            version.VersionId ?? NullVersionId,
            version.IsLatest == true,
            version.IsDeleteMarker == true,
            version.Size ?? 0L,
            ToOffset(version.LastModified),
            version.IsDeleteMarker == true ? null : NormalizeETag(version.ETag)))
            // Callers read each key's versions newest first, as S3 lists them; servers that list
            // delete markers after all versions (moto) are put in that order here.
            .OrderBy(version => version.Key, StringComparer.Ordinal)
            .ThenByDescending(version => version.IsLatest)
            .ThenByDescending(version => version.LastModified)
            .ToList();

        // A truncated response without NextKeyMarker gets no next token, so it is treated as the
        // last page.
        VersionPageToken nextToken = response.IsTruncated == true && response.NextKeyMarker is not null
            ? new VersionPageToken(response.NextKeyMarker, response.NextVersionIdMarker)
            : null;
        return new ObjectVersionListing(versions, response.CommonPrefixes ?? new List<string>(), nextToken);
    }

    public async Task<ObjectInfo> DownloadVersionAsync(string key, string versionId, string destinationPath, CancellationToken cancellationToken)
    {
        // The file is created before the request, so a missing version still leaves an empty file
        // at destinationPath.
        await using var file = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous);
        return await DownloadVersionAsync(key, versionId, file, cancellationToken);
    }

    /// <summary>
    /// Every S3 error goes through TranslateVersioningError; a missing key or NoSuchVersion becomes
    /// ObjectNotFoundException naming the key.
    /// </summary>
    public async Task<ObjectInfo> DownloadVersionAsync(string key, string versionId, Stream destination, CancellationToken cancellationToken)
    {
        RequireVersionAddressing();
        try
        {
            using GetObjectResponse response = await _s3.GetObjectAsync(new GetObjectRequest
            {
                BucketName = _bucketName,
                Key = key,
                VersionId = versionId
            }, cancellationToken);
            await response.ResponseStream.CopyToAsync(destination, cancellationToken);
            return new ObjectInfo(key, response.ContentLength, ToOffset(response.LastModified), NormalizeETag(response.ETag));
        }
        catch (AmazonS3Exception ex)
        {
            throw TranslateVersioningError(ex, key, "s3:GetObjectVersion");
        }
    }

    /// <summary>
    /// Makes an older version current by copying it onto its own key, which on a versioned bucket
    /// adds a new latest version and keeps the source version.
    /// </summary>
    public async Task<ObjectInfo> RestoreVersionAsync(string key, string versionId, CancellationToken cancellationToken)
    {
        RequireVersionAddressing();
        try
        {
            // The HEAD of that exact version checks that it exists and gives its size for the
            // single-copy limit before anything is written.
            GetObjectMetadataResponse metadata = await _s3.GetObjectMetadataAsync(new GetObjectMetadataRequest { BucketName = _bucketName, Key = key, VersionId = versionId }, cancellationToken);
            if (metadata.ContentLength > MaximumCopyObjectSizeBytes)
                throw new NotSupportedException(Strings.RestoreSizeLimit);

            await _s3.CopyObjectAsync(new CopyObjectRequest
            {
                SourceBucket = _bucketName,
                SourceKey = key,
                SourceVersionId = versionId,
                DestinationBucket = _bucketName,
                DestinationKey = key
            }, cancellationToken);
        }
        catch (AmazonS3Exception ex)
        {
            throw TranslateVersioningError(ex, key, "s3:GetObjectVersion");
        }

        // Read back so the caller gets the restored object's new ETag and timestamp.
        return await HeadAsync(key, cancellationToken) ?? throw new ObjectNotFoundException(key);
    }

    /// <summary>
    /// Removes one version or delete marker for good; removing the latest delete marker makes the
    /// previous version current again.
    /// </summary>
    public async Task DeleteVersionAsync(string key, string versionId, CancellationToken cancellationToken)
    {
        RequireVersionAddressing();
        try
        {
            await _s3.DeleteObjectAsync(new DeleteObjectRequest
            {
                BucketName = _bucketName,
                Key = key,
                VersionId = versionId
            }, cancellationToken);
        }
        catch (AmazonS3Exception ex)
        {
            throw TranslateVersioningError(ex, key, "s3:DeleteObjectVersion");
        }
    }

    public void Dispose()
    {
        this._s3.Dispose();
    }

    /// <summary>
    /// Guard at the start of each version-addressed call, raising before any request is made.
    /// </summary>
    private void RequireVersionAddressing()
    {
        if (_isGoogleCloudStorage)
            throw new VersioningNotSupportedException(Strings.GcsVersionsNotSupported);
    }

    /// <summary>
    /// The smallest usable expiration among the bucket's enabled noncurrent-version rules, or
    /// null when archived versions are not lapsing. Only a rule that applies to the whole
    /// bucket is considered: one scoped to another prefix cannot say anything about this
    /// connection's objects, and reporting its figure would be worse than reporting nothing.
    /// </summary>
    private async Task<int?> TryGetNoncurrentVersionExpirationAsync(CancellationToken cancellationToken)
    {
        // Lifecycle rules are not read on Google Cloud Storage, so no expiry is reported.
        if (_isGoogleCloudStorage)
            return null;

        try
        {
            // Disabled rules, prefix- or filter-scoped rules, rules without a noncurrent expiry
            // and non-positive days are dropped; Min over nullable ints returns null for an empty
            // sequence. Example: whole-bucket rules of 30 and 7 days give 7.
            return (await GetLifecycleRulesAsync(cancellationToken))
                .Where(rule => rule.Status == LifecycleRuleStatus.Enabled && AppliesToWholeBucket(rule))
                .Select(rule => rule.NoncurrentVersionExpiration?.NoncurrentDays)
                .Where(days => days.HasValue && days.Value > 0)
                .Min();
        }
        catch (AmazonS3Exception)
        {
            // Any S3 error here, including access denied, is reported as no expiry instead of
            // failing GetVersioningAsync.
            return null;
        }
    }

    private async Task<List<LifecycleRule>> GetLifecycleRulesAsync(CancellationToken cancellationToken)
    {
        try
        {
            var response = await _s3.GetLifecycleConfigurationAsync(new GetLifecycleConfigurationRequest { BucketName = _bucketName }, cancellationToken);
            // A bucket without a lifecycle configuration answers NoSuchLifecycleConfiguration or
            // 404, read here as an empty list so callers can add to it.
            return response.Configuration?.Rules ?? new List<LifecycleRule>();
        }
        catch (AmazonS3Exception ex) when (ex.ErrorCode == "NoSuchLifecycleConfiguration" || ex.StatusCode == HttpStatusCode.NotFound)
        {
            return new List<LifecycleRule>();
        }
    }

    private static bool AppliesToWholeBucket(LifecycleRule rule)
    {
        // True only when neither the legacy Prefix nor any filter element narrows the rule; an
        // empty prefix counts as whole bucket, matching the rule
        // SetNoncurrentVersionExpirationAsync writes.
        return string.IsNullOrEmpty(rule.Prefix)
            && string.IsNullOrEmpty(rule.Filter?.Prefix)
            && rule.Filter?.Tag is null
            && rule.Filter?.And is null
            && rule.Filter?.ObjectSizeGreaterThan is null
            && rule.Filter?.ObjectSizeLessThan is null;
    }

    /// <summary>
    /// Turns a failed versioning or lifecycle call into one of the shared exception types, so
    /// the console can tell "this storage does not do that" apart from the failures that are
    /// worth telling the person about.
    /// </summary>
    private static Exception TranslateVersioningError(AmazonS3Exception ex, string key, string permission)
    {
        // key only names the subject of ObjectNotFoundException; bucket-level calls pass the
        // bucket name and listing passes the prefix.
        if (IsNotFound(ex) || ex.ErrorCode == "NoSuchVersion")
            return new ObjectNotFoundException(key);

        // Matching the text as well as the code, since providers word the same refusal differently.
        string detail = ex.Message ?? "";
        // Lock refusals are checked before the error-code switch, so one reported as AccessDenied
        // still reads as locked instead of as a missing permission.
        if (ex.ErrorCode == "ObjectLocked" || detail.Contains("object lock", StringComparison.OrdinalIgnoreCase) || detail.Contains("retention", StringComparison.OrdinalIgnoreCase))
            return new UnauthorizedAccessException(Strings.VersionLocked, ex);

        // MFA is matched case-sensitively, as the acronym.
        if (detail.Contains("MFA", StringComparison.Ordinal))
            return new UnauthorizedAccessException(Strings.MfaDeleteRequired, ex);

        // permission names the IAM action the call needed, for the access-denied message;
        // unrecognised errors return the original exception for the caller to throw, except that a
        // 501 status still counts as unsupported.
        return ex.ErrorCode switch
        {
            "NotImplemented" or "MethodNotAllowed" or "UnsupportedOperation" => new VersioningNotSupportedException(Strings.VersioningNotSupported),
            "AccessDenied" => new UnauthorizedAccessException(string.Format(Strings.VersioningAccessDenied, permission), ex),
            "InvalidArgument" or "MalformedXML" => new ArgumentException(string.Format(Strings.VersioningRejected, detail), ex),
            _ => ex.StatusCode == HttpStatusCode.NotImplemented ? new VersioningNotSupportedException(Strings.VersioningNotSupported) : (Exception)ex,
        };
    }

    /// <summary>
    /// An unsupported ACL read is not a failure: metadata operations must still work
    /// when the bucket disallows ACLs.
    /// </summary>
    private async Task<ObjectAccessControl> TryGetCustomAccessControlAsync(string key, CancellationToken cancellationToken)
    {
        try
        {
            // ACL errors arrive here already translated by GetAccessControlAsync, so only the
            // shared types are caught below.
            ObjectAccessControl accessControl = await GetAccessControlAsync(key, cancellationToken);

            // An object that grants nothing beyond its owner's full control is what every
            // bucket gets by default, and writing it back would be the same as writing nothing.
            bool ownerOnly = accessControl.Grants.All(grant => grant is not null && grant.Kind == GranteeKind.CanonicalUser && grant.Permission == ObjectPermission.FullControl && grant.Identifier == accessControl.OwnerId);

            return ownerOnly ? null : accessControl;
        }
        catch (Exception ex) when (ex is AccessControlNotSupportedException or UnauthorizedAccessException or AmazonS3Exception)
        {
            // ObjectNotFoundException is not in this list, so a missing object still propagates.
            return null;
        }
    }

    /// <summary>
    /// Each SDK key is mapped through ObjectMetadata.NormalizeKey; two names that normalize to the
    /// same key would make ToDictionary throw.
    /// </summary>
    private static Dictionary<string, string> ReadMetadata(MetadataCollection metadata) => metadata.Keys.ToDictionary(ObjectMetadata.NormalizeKey, name => metadata[name] ?? "", StringComparer.Ordinal);

    private static Exception TranslateAclError(AmazonS3Exception ex, string key, bool isGoogleCloudStorage)
    {
        if (IsNotFound(ex))
            return new ObjectNotFoundException(key);

        // On Google Cloud Storage a 400 from an ACL call is read as uniform bucket-level access,
        // checked before the error-code switch.
        if (isGoogleCloudStorage && ex.StatusCode == HttpStatusCode.BadRequest)
            return new AccessControlNotSupportedException(Strings.GcsUniformAccess);

        return ex.ErrorCode switch
        {
            "AccessControlListNotSupported" => new AccessControlNotSupportedException(Strings.AclsDisabled),
            "NotImplemented" or "MethodNotAllowed" => new AccessControlNotSupportedException(Strings.AclsNotSupported),
            "AccessDenied" => new UnauthorizedAccessException(Strings.AclAccessDenied, ex),
            "UnresolvableGrantByEmailAddress" => new ArgumentException(Strings.NoAccountForEmail, ex),
            "InvalidArgument" or "MalformedACLError" => new ArgumentException(string.Format(Strings.AclRejected, ex.Message), ex),
            _ => ex.StatusCode == HttpStatusCode.NotImplemented ? new AccessControlNotSupportedException(Strings.AclsNotSupported) : (Exception)ex
        };
    }

    /// <summary>
    /// Checks status as well as code because a HEAD response has no body, so a missing key on HEAD
    /// shows only as a 404 status.
    /// </summary>
    private static bool IsNotFound(AmazonS3Exception ex) => ex.StatusCode == HttpStatusCode.NotFound || ex.ErrorCode is "NoSuchKey" or "NotFound";

    /// <summary>
    /// S3 returns ETags wrapped in double quotes; they are stripped so values compare equal across
    /// calls, and null becomes an empty string.
    /// </summary>
    private static string NormalizeETag(string eTag) => (eTag ?? "").Trim('"');

    private static DateTimeOffset ToOffset(DateTime? value)
    {
        // A missing timestamp becomes the Unix epoch instead of failing the mapping.
        if (!value.HasValue)
            return DateTimeOffset.UnixEpoch;

        // ToUniversalTime treats an Unspecified kind as local time, so a value that is already UTC
        // must arrive marked as Utc to stay unchanged.
        return new DateTimeOffset(DateTime.SpecifyKind(value.Value.ToUniversalTime(), DateTimeKind.Utc));
    }
}
