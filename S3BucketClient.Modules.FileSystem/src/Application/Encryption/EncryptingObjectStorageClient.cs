/*
 * Presents an encrypted view of a bucket by sitting in front of another IObjectStorageClient.
 * Plain keys under the root prefix are turned into encrypted keys before each inner call, and the
 * keys and sizes that come back are turned into plain ones again. Listings decrypt each key and
 * common prefix, dropping entries outside the root and control files. Downloads pass the raw body
 * through a decrypting writer, and uploads wrap the caller's stream in an encrypting stream. Write
 * operations first check that the key's name can be decrypted. The nested probe target gives the
 * verifier raw access to names directly under the root, and NonClosingStream keeps caller streams
 * open.
 */
using S3BucketClient.Modules.FileSystem.Application.Abstractions;
using S3BucketClient.Modules.FileSystem.Application.DTO;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Shared.Cryptography;

using static S3BucketClient.Modules.FileSystem.Resources.Strings;

namespace S3BucketClient.Modules.FileSystem.Application.Encryption
{
    /// <summary>
    /// Wraps a provider client so every object stored under the root prefix is rclone crypt content, while callers keep
    /// using plain paths. Listings, downloads, heads and ranged reads decrypt, uploads encrypt. Directory and file names go through
    /// the crypt name encryption of the session; keys whose names cannot be decrypted refuse any change. Custom metadata and share
    /// links are not available in encrypted mode.
    /// </summary>
    public sealed class EncryptingObjectStorageClient : IObjectStorageClient
    {
        private readonly IObjectStorageClient _inner;
        /// <summary>
        /// Normalized root, either empty or ending in exactly one slash; every key mapping below
        /// compares against it with ordinal StartsWith.
        /// </summary>
        private readonly string _rootPrefix;
        private readonly EncryptionSession _session;
        /// <summary>
        /// Built once from the session's name encryption and shared by every key, prefix and
        /// unreadable-name check.
        /// </summary>
        private readonly CryptPathMapper _mapper;

        public EncryptingObjectStorageClient(IObjectStorageClient inner, string rootPrefix, EncryptionSession session)
        {
            _inner = inner;
            // Backslashes become slashes and outer slashes are removed, so "\\data\\vault\\"
            // becomes "data/vault/" and "/" becomes the empty root.
            var root = rootPrefix.Replace('\\', '/').Trim('/');
            _rootPrefix = root.Length == 0 ? "" : root + "/";
            _session = session;
            _mapper = new CryptPathMapper(session.Names);
        }

        /// <summary>The access client underneath, for work that must touch the raw provider.</summary>
        public IObjectStorageClient Inner => _inner;

        /// <summary>Whether this client encrypts content.</summary>
        public bool IsEncrypted => true;

        /// <summary>Prefix searches work only when the session's name encryption keeps partial name prefixes.</summary>
        public bool SupportsKeyPrefixSearch => _session.SupportsPartialNamePrefixes;

        /// <summary>
        /// A key outside the root gives null from Relative and counts as readable; otherwise the
        /// mapper decides on the part after the root.
        /// </summary>
        public bool IsUnreadableKey(string key) => Relative(key) is { } relative && _mapper.IsUnreadable(relative);

        public async Task<ObjectListing> ListAsync(string? prefix, string? delimiter, string? continuationToken, CancellationToken cancellationToken)
        {
            // The continuation token is passed through untouched in both directions, so it always
            // belongs to the inner listing.
            var listing = await _inner.ListAsync(EncryptPrefix(prefix), delimiter, continuationToken, cancellationToken);
            var objects = new List<ObjectInfo>(listing.Objects.Count);

            // Objects that DecryptInfo rejects are skipped, so a page can hold fewer items than
            // the inner page did.
            foreach (var item in listing.Objects)
            {
                var decrypted = DecryptInfo(item);
                if (decrypted is not null)
                {
                    objects.Add(decrypted);
                }
            }

            // Each common prefix is decrypted; those outside the root or naming a control file
            // become null and are removed by OfType.
            var prefixes = listing.CommonPrefixes
                .Select(commonPrefix => DecryptKey(commonPrefix) is var ok && ok is not null ? ok.Value.Key : null)
                .OfType<string>()
                .ToList();
            return new ObjectListing(objects, prefixes, listing.NextContinuationToken);
        }

        public async Task<ObjectInfo?> HeadAsync(string key, CancellationToken cancellationToken)
        {
            var head = await _inner.HeadAsync(EncryptKey(key), cancellationToken);
            // A missing object stays null; otherwise the plain key is restored and, for files, the
            // size is converted.
            return head is null ? null : WithPlainSize(head, key);
        }

        public async Task<ObjectInfo?> DownloadAsync(string key, string destinationPath, CancellationToken cancellationToken)
        {
            // FileMode.Create truncates an existing file; the stream is disposed once the stream
            // overload returns.
            await using var target = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
            return await DownloadAsync(key, target, cancellationToken);
        }

        public Task<ObjectInfo?> DownloadAsync(string key, Stream destination, CancellationToken cancellationToken)
            => DecryptDownloadAsync(key, destination, stream => _inner.DownloadAsync(EncryptKey(key), stream, cancellationToken), cancellationToken);

        public Task<int> ReadRangeAsync(string key, long offset, Memory<byte> buffer, CancellationToken cancellationToken)
        {
            // Encrypted once up front, because the callback below can be invoked for several
            // ranges chosen by CryptContent.
            var encryptedKey = EncryptKey(key);
            return CryptContent.ReadRangeAsync(_session, (cipherOffset, cipherBuffer, token) => _inner.ReadRangeAsync(encryptedKey, cipherOffset, cipherBuffer, token), DisplayPath(key), offset, buffer, cancellationToken);
        }

        public async Task<ObjectInfo> UploadAsync(string key, string sourcePath, CancellationToken cancellationToken)
        {
            await using var source = CryptContent.OpenSource(sourcePath);
            // The stored bytes are ciphertext, so the content type is always fixed to
            // octet-stream.
            return await UploadAsync(key, source, "application/octet-stream", cancellationToken);
        }

        public async Task<ObjectInfo> UploadAsync(string key, Stream content, string? contentType, CancellationToken cancellationToken)
        {
            // Checked before the source length is read or any bytes are sent.
            RequireWritable(key);

            // Requires a stream whose Length is available; the value is reported back as the
            // object's size.
            var plainLength = content.Length;
            // Each upload gets a fresh nonce.
            var nonce = RcloneContentCipher.NewNonce();
            // The NonClosingStream wrapper means disposing the encrypting stream below leaves the
            // caller's stream open.
            var encrypting = CryptContent.Encrypt(_session, new NonClosingStream(content), plainLength, nonce);

            try
            {
                // The inner result describes the encrypted object, so Key and Size are replaced
                // with the plain key and plain length.
                return await _inner.UploadAsync(EncryptKey(key), encrypting, "application/octet-stream", cancellationToken) with { Key = key, Size = plainLength };
            }
            finally
            {
                // Runs on failure as well as success.
                await encrypting.DisposeAsync();
            }
        }

        public async Task<ObjectInfo> PutEmptyAsync(string key, CancellationToken cancellationToken)
        {
            RequireWritable(key);

            // A folder marker is the bare encrypted prefix: empty content, kept as a zero length object so it tags as a directory in listings.
            if (key.EndsWith('/'))
            {
                // Only the key is restored; the size is left as the inner client reports it.
                return await _inner.PutEmptyAsync(EncryptKey(key), cancellationToken) with { Key = key };
            }

            await using var empty = new MemoryStream();
            // A file key goes through a full upload, so even an empty file is stored as an
            // encrypted envelope rather than a zero-length object.
            return await UploadAsync(key, empty, "application/octet-stream", cancellationToken);
        }

        public Task CopyAsync(string sourceKey, string destinationKey, CancellationToken cancellationToken)
        {
            // Both names are checked; the copy then runs on the encrypted keys, without decrypting
            // or re-encrypting the content.
            RequireWritable(sourceKey);
            RequireWritable(destinationKey);
            return _inner.CopyAsync(EncryptKey(sourceKey), EncryptKey(destinationKey), cancellationToken);
        }

        public Task DeleteAsync(string key, CancellationToken cancellationToken)
        {
            RequireWritable(key);
            return _inner.DeleteAsync(EncryptKey(key), cancellationToken);
        }

        /// <summary>
        /// Unlike the setter, this read is not guarded by RequireWritable.
        /// </summary>
        public Task<ObjectAccessControl> GetAccessControlAsync(string key, CancellationToken cancellationToken) => _inner.GetAccessControlAsync(EncryptKey(key), cancellationToken);

        public Task SetAccessControlAsync(string key, ObjectAccessControl accessControl, CancellationToken cancellationToken)
        {
            RequireWritable(key);
            return _inner.SetAccessControlAsync(EncryptKey(key), accessControl, cancellationToken);
        }

        /// <summary>
        /// The metadata is returned as stored on the encrypted object.
        /// </summary>
        public Task<IReadOnlyDictionary<string, string>> GetMetadataAsync(string key, CancellationToken cancellationToken) => _inner.GetMetadataAsync(EncryptKey(key), cancellationToken);

        public Task<ObjectInfo> SetMetadataAsync(string key, IReadOnlyDictionary<string, string> metadata, CancellationToken cancellationToken)
            => throw new NotSupportedException(EncryptedMetadataNotSupported);

        public Task<Uri> CreatePresignedUrlAsync(string key, ShareLinkRequest request, DateTimeOffset expiresAt, CancellationToken cancellationToken)
            => throw new NotSupportedException(EncryptedShareLinksNotSupported);

        /// <summary>
        /// The bucket-wide versioning settings pass through unchanged.
        /// </summary>
        public Task<BucketVersioning> GetVersioningAsync(CancellationToken cancellationToken) => _inner.GetVersioningAsync(cancellationToken);

        public Task SetVersioningAsync(bool enabled, CancellationToken cancellationToken) => _inner.SetVersioningAsync(enabled, cancellationToken);

        public Task SetNoncurrentVersionExpirationAsync(int? days, CancellationToken cancellationToken) => _inner.SetNoncurrentVersionExpirationAsync(days, cancellationToken);

        public async Task<ObjectVersionListing> ListVersionsAsync(string? prefix, string? delimiter, VersionPageToken? token, CancellationToken cancellationToken)
        {
            var listing = await _inner.ListVersionsAsync(EncryptPrefix(prefix), delimiter, token, cancellationToken);
            var versions = new List<ObjectVersionInfo>(listing.Versions.Count);

            foreach (var item in listing.Versions)
            {
                // Versions whose keys lie outside the root or name a control file are dropped.
                if (DecryptKey(item.Key) is var decrypted && decrypted is { } tuple)
                {
                    // Delete markers have no envelope, so their recorded size must not be adjusted.
                    var size = item.IsDeleteMarker || tuple.Key.EndsWith('/') ? item.Size : CryptContent.PlainSize(item.Size, out _);
                    // Directory markers, like delete markers, keep their reported size.
                    versions.Add(item with { Key = tuple.Key, Size = size });
                }
            }

            // The same common-prefix handling as in ListAsync.
            var prefixes = listing.CommonPrefixes
                .Select(commonPrefix => DecryptKey(commonPrefix) is var ok && ok is not null ? ok.Value.Key : null)
                .OfType<string>()
                .ToList();
            return new ObjectVersionListing(versions, prefixes, listing.NextToken);
        }

        public async Task<ObjectInfo?> DownloadVersionAsync(string key, string versionId, string destinationPath, CancellationToken cancellationToken)
        {
            await using var target = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
            return await DownloadVersionAsync(key, versionId, target, cancellationToken);
        }

        public Task<ObjectInfo?> DownloadVersionAsync(string key, string versionId, Stream destination, CancellationToken cancellationToken)
            => DecryptDownloadAsync(key, destination, stream => _inner.DownloadVersionAsync(EncryptKey(key), versionId, stream, cancellationToken), cancellationToken);

        public async Task<ObjectInfo> RestoreVersionAsync(string key, string versionId, CancellationToken cancellationToken)
        {
            RequireWritable(key);
            var info = await _inner.RestoreVersionAsync(EncryptKey(key), versionId, cancellationToken);
            // The restored version's info is mapped to the plain key and plain size.
            return WithPlainSize(info, key);
        }

        public Task DeleteVersionAsync(string key, string versionId, CancellationToken cancellationToken)
        {
            RequireWritable(key);
            return _inner.DeleteVersionAsync(EncryptKey(key), versionId, cancellationToken);
        }

        public Task<EncryptionCheck> VerifyAsync(bool createControlFile, CancellationToken cancellationToken)
            => EncryptionVerifier.CheckAsync(_session, new ProbeTarget(this), createControlFile, cancellationToken);

        public void Dispose()
        {
            // The client owns both the inner client and the session and disposes both, so neither
            // should be used afterwards.
            _inner.Dispose();
            _session.Dispose();
        }

        /// <summary>Streams a raw ciphertext download through a decrypting writer and reports the object as corrupt when the envelope does not hold.</summary>
        private async Task<ObjectInfo?> DecryptDownloadAsync(string key, Stream destination, Func<Stream, Task<ObjectInfo?>> download, CancellationToken cancellationToken)
        {
            // leaveInnerOpen keeps the destination with the caller; await using disposes the
            // decrypting stream on every path, the early null return included.
            await using var decrypting = new DecryptingWriteStream(destination, _session.Content, leaveInnerOpen: true);
            ObjectInfo? info;

            try
            {
                info = await download(decrypting);
                if (info is null)
                {
                    // No object was found, so FinishAsync and the length check are skipped.
                    return null;
                }

                // Must complete before the length check below, which reads the stream's counters.
                await decrypting.FinishAsync(cancellationToken);
            }
            catch (RcloneCryptException exception)
            {
                // Only RcloneCryptException is turned into a corrupt-object error named by its
                // display path; other exceptions propagate unchanged.
                throw CryptContent.Corrupt(DisplayPath(key), exception);
            }

            // A reported size that differs from the ciphertext actually received means the object was cut short or altered.
            if (info!.Size > 0 && decrypting.CiphertextLength != info.Size)
            {
                throw CryptContent.Corrupt(DisplayPath(key), null);
            }

            // The size comes from the plaintext bytes actually written, not from converting the
            // reported size.
            return info with { Key = key, Size = decrypting.PlaintextLength };
        }

        /// <summary>Maps one encrypted object back to its plain view; control files and entries outside the root are dropped, file sizes lose the envelope overhead.</summary>
        private ObjectInfo? DecryptInfo(ObjectInfo item)
        {
            // Null means the key lies outside the root or names a control file.
            var decrypted = DecryptKey(item.Key);
            if (decrypted is null)
            {
                return null;
            }

            var (plainKey, _) = decrypted.Value;
            if (plainKey.EndsWith('/'))
            {
                // Directory markers keep their reported size.
                return item with { Key = plainKey };
            }

            // The out value from PlainSize is not needed here.
            return item with { Key = plainKey, Size = CryptContent.PlainSize(item.Size, out _) };
        }

        /// <summary>Restores the plain key and, for files, the plain size.</summary>
        private ObjectInfo WithPlainSize(ObjectInfo info, string key)
            => key.EndsWith('/') ? info with { Key = key } : info with { Key = key, Size = CryptContent.PlainSize(info.Size, out _) };

        /// <summary>
        /// Returns the plain key with a flag for names the mapper could not decrypt, or null when
        /// the entry must be hidden.
        /// </summary>
        private (string Key, bool NameUnreadable)? DecryptKey(string encryptedKey)
        {
            // With an empty root every key passes this test.
            if (!encryptedKey.StartsWith(_rootPrefix, StringComparison.Ordinal))
            {
                return null;
            }

            var relative = encryptedKey[_rootPrefix.Length..];
            if (relative.Length == 0)
            {
                // The root marker itself maps to itself without going through the mapper.
                return (encryptedKey, false);
            }

            var decrypted = _mapper.Decrypt(relative);
            // Control files are recognized by their decrypted path and hidden from every listing.
            if (CryptPathMapper.IsControlFile(decrypted.PlainPath))
            {
                return null;
            }

            return (_rootPrefix + decrypted.PlainPath, decrypted.IsUnreadable);
        }

        /// <summary>
        /// Throws ArgumentException for keys outside the root; with root "data/", the key
        /// "data/a/b.txt" becomes "data/" plus EncryptFile("a/b.txt").
        /// </summary>
        private string EncryptKey(string key)
        {
            var relative = Relative(key) ?? throw new ArgumentException($"The key is outside the root prefix '{_rootPrefix}'.", nameof(key));
            if (relative.Length == 0)
            {
                return _rootPrefix;
            }

            // A trailing slash marks a directory: its name is encrypted as a directory and the
            // slash is added again.
            return _rootPrefix + (relative.EndsWith('/') ? _mapper.EncryptDirectory(relative) + "/" : _mapper.EncryptFile(relative));
        }

        private string EncryptPrefix(string? prefix)
        {
            // A null prefix is treated as empty.
            prefix ??= "";
            if (!prefix.StartsWith(_rootPrefix, StringComparison.Ordinal))
            {
                // Prefixes outside the root go through unencrypted; with root "data/", the prefix
                // "" lists the whole bucket, and DecryptKey then drops everything outside the
                // root.
                return prefix;
            }

            // The flag tells the mapper whether a partial last segment may be encrypted as a
            // prefix.
            return _rootPrefix + _mapper.EncryptPrefix(prefix[_rootPrefix.Length..], _session.SupportsPartialNamePrefixes);
        }

        /// <summary>
        /// Null means the key is outside the root; the root itself gives the empty string.
        /// </summary>
        private string? Relative(string key) => key.StartsWith(_rootPrefix, StringComparison.Ordinal) ? key[_rootPrefix.Length..] : null;

        /// <summary>
        /// With root "data/", "data/a.txt" shows as "/a.txt"; a key outside the root, such as "x",
        /// shows as "/x".
        /// </summary>
        private string DisplayPath(string key) => "/" + (Relative(key) ?? key);

        private void RequireWritable(string key)
        {
            if (IsUnreadableKey(key))
            {
                // Raised before any inner call, so nothing is changed on the provider.
                throw FileSystemException.Unreadable(DisplayPath(key));
            }
        }

        /// <summary>Raw object store access for the verification probe: names pass through verbatim, content is capped before loading.</summary>
        private sealed class ProbeTarget : ICryptProbeTarget
        {
            /// <summary>
            /// Uses the client's inner client directly, so names and bytes reach the provider
            /// exactly as given.
            /// </summary>
            private readonly EncryptingObjectStorageClient _client;
            private readonly string _rootPrefix;

            public ProbeTarget(EncryptingObjectStorageClient client)
            {
                _client = client;
                _rootPrefix = client._rootPrefix;
            }

            public async Task<IReadOnlyList<CryptProbeEntry>> ListRootAsync(CancellationToken cancellationToken)
            {
                // Reads a single page with the slash delimiter; the continuation token is never
                // followed.
                var listing = await _client._inner.ListAsync(_rootPrefix, "/", null, cancellationToken);
                var entries = new List<CryptProbeEntry>();

                // The length filter excludes the root marker itself.
                foreach (var item in listing.Objects.Where(item => item.Key.Length > _rootPrefix.Length))
                {
                    var name = item.Key[_rootPrefix.Length..];
                    // Directory markers lose their trailing slash and report size 0.
                    entries.Add(name.EndsWith('/') ? new CryptProbeEntry(name.TrimEnd('/'), true, 0) : new CryptProbeEntry(name, false, item.Size));
                }

                // Common prefixes become directory entries in the same way.
                entries.AddRange(listing.CommonPrefixes
                    .Where(commonPrefix => commonPrefix.Length > _rootPrefix.Length)
                    .Select(commonPrefix => new CryptProbeEntry(commonPrefix[_rootPrefix.Length..].TrimEnd('/'), true, 0)));

                return entries;
            }

            public async Task<byte[]?> ReadAllAsync(string rawName, CancellationToken cancellationToken)
            {
                var key = _rootPrefix + rawName;
                var head = await _client._inner.HeadAsync(key, cancellationToken);
                // A missing object gives null; an object over 1 MiB gives an empty array instead
                // of its content.
                if (head is null || head.Size > 1024 * 1024)
                {
                    return head is null ? null : [];
                }

                await using var buffer = new MemoryStream();
                // A raw download, so the bytes returned are still ciphertext.
                await _client._inner.DownloadAsync(key, buffer, cancellationToken);
                return buffer.ToArray();
            }

            public async Task<byte[]> ReadStartAsync(string rawName, int length, CancellationToken cancellationToken)
            {
                var buffer = new byte[length];
                var read = await _client._inner.ReadRangeAsync(_rootPrefix + rawName, 0, buffer, cancellationToken);
                // Trimmed to the bytes actually read, so the result can be shorter than the
                // requested length.
                return buffer[..read];
            }

            public async Task WriteAsync(string rawName, byte[] content, CancellationToken cancellationToken)
            {
                await using var stream = new MemoryStream(content);
                // Stored under the raw name with the content exactly as given, without encryption.
                await _client._inner.UploadAsync(_rootPrefix + rawName, stream, "application/octet-stream", cancellationToken);
            }
        }
    }

    /// <summary>Read only wrapper whose disposal leaves the caller's source stream open: the client never takes ownership of caller streams.</summary>
    internal sealed class NonClosingStream(Stream inner) : Stream
    {
        /// <summary>
        /// Dispose is not overridden, so the base Stream disposal never reaches the inner stream.
        /// </summary>
        public override bool CanRead => inner.CanRead;
        public override bool CanSeek => inner.CanSeek;
        public override bool CanWrite => false;
        public override long Length => inner.Length;
        public override long Position { get => inner.Position; set => inner.Position = value; }

        /// <summary>
        /// A no-op, since writes are never accepted.
        /// </summary>
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
        public override int Read(Span<byte> buffer) => inner.Read(buffer);
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) => inner.ReadAsync(buffer, cancellationToken);
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => inner.ReadAsync(buffer, offset, count, cancellationToken);
        /// <summary>
        /// Seek and Position are forwarded, so the reading layer can reposition the caller's
        /// stream.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);
        /// <summary>
        /// Writing and resizing are rejected, so this wrapper stays read-only.
        /// </summary>
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
