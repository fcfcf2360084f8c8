/*
 * Keeps checked copies of small archive files on local disk, each under a basename made only of
 * letters and digits. Callers ask IsCacheable whether a tape file qualifies, store its bytes with
 * Put or PutFromStream(Async), and read them back with TryGet or TryOpen. Each store writes a
 * temporary file and moves it into place, and each read checks the header, the size and the
 * digest, deleting any entry that fails. A running byte total is seeded from the directory at
 * construction and adjusted on every store and removal. That total drives trim, which evicts
 * entries by oldest last-write time, and Prune drops entries the caller no longer reports as live.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using NLog;

namespace ZalreLor.Cache;

/// <summary>
/// On-disk copy of small archive files, so that reading them again does not cost a
/// tape read: the archive chunks of the configured extensions, and the settings
/// files while CacheSettings is on.
///
/// Entries are keyed by file name and laid out flat:
///
///     root/&lt;basename&gt;
///
/// Every entry carries a digest of what is behind it:
///
///     line 1   the SHA256 of the content, hex, lower case, newline-terminated
///     rest     the content, byte for byte
///
/// and is served only if the file has grown to exactly HeaderLength + the file's
/// size and, up to VerifyOnOpenMaxBytes, reads back to that digest. An entry that
/// fails is deleted and the read goes to the tape as if it had never been cached.
/// Once the cache outgrows MaxTotalBytes, the least recently read entries go first.
/// </summary>
public sealed partial class MetadataContentCache
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// The cache counts as off when the byte budget is zero or negative, or when nothing is
    /// admissible because there are no extensions and settings caching is off. IsCacheable, Put,
    /// PutFromStreamAsync, TryGet and TryOpen all return false while this is false.
    /// </summary>
    public bool Enabled => MaxTotalBytes > 0 && (Extensions.Count > 0 || CacheSettings);

    /// <summary>An entry larger than this is not stored.</summary>
    public long MaxFileBytes { get; set; } = 64L * 1024 * 1024;

    /// <summary>The whole cache, trimmed to this by evicting least recently used entries.</summary>
    public long MaxTotalBytes { get; set; } = 1024L * 1024 * 1024;

    /// <summary>
    /// File extensions that are always cacheable, in addition to the settings files.
    /// </summary>
    public IReadOnlySet<string> Extensions { get; set; } = DefaultExtensions;

    /// <summary>
    /// Whether the settings files (settings.xop, settings_aggregated.xop and the
    /// GUID-named ones in the settings folder) may be cached.
    /// </summary>
    public bool CacheSettings { get; set; } = true;

    /// <summary>
    /// The settings files admitted while CacheSettings is on.
    /// </summary>
    public static readonly IReadOnlySet<string> SettingsFileNames = new HashSet<string>(StringComparer.Ordinal)
    {
        "settings.xop", "settings_aggregated.xop"
    };

    /// <summary>
    /// The admitted extensions unless Extensions is replaced; this set ignores case, so an
    /// upper-case extension matches as well.
    /// </summary>
    public static readonly IReadOnlySet<string> DefaultExtensions =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "px4", "ix4", "fo4", "mo4" };

    /// <summary>
    /// A separate case-insensitive extension set, not part of DefaultExtensions and so not admitted
    /// unless a caller puts it into Extensions.
    /// </summary>
    public static readonly IReadOnlySet<string> DefaultDataExtensions =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "db4" };

    /// <summary>
    /// Entries up to this size are hashed in full when TryOpen first serves them in this
    /// process; larger ones are served on their header and size alone.
    /// </summary>
    public long VerifyOnOpenMaxBytes { get; set; } = 1024L * 1024 * 1024;

    /// <summary>
    /// Space that has to stay free on the disk holding the cache; an entry that would
    /// eat into it is not stored.
    /// </summary>
    public long MinFreeDiskBytes { get; set; } = 5L * 1024 * 1024 * 1024;

    /// <summary>
    /// Free space on the filesystem holding a path, or null when there is no way to
    /// ask.
    /// </summary>
    internal Func<string, long?> FreeDiskBytes { get; set; } = defaultFreeDiskBytes;

    /// <summary>
    /// The content hash each file was verified against, keyed by file name. In memory
    /// only: after a restart every file hashes once on its first open and is then
    /// recorded here.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _verified =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Creates the directory if needed and deletes leftover temporary files. It then seeds the
    /// running total with the size of every other file, headers included. From then on the total is
    /// kept by Put, PutFromStreamAsync and remove rather than recounted.
    /// </summary>
    public MetadataContentCache(DirectoryInfo directory)
    {
        directory.Create();
        _directory = directory;
        foreach (var file in _directory.EnumerateFiles())
        {
            if (file.Name.EndsWith(TempSuffix, StringComparison.Ordinal))
            {
                // A crash mid-write leaves these behind; none of them is an entry.
                tryDelete(file.FullName);
                continue;
            }
            _totalBytes += file.Length;
        }
        Log.Info("MetadataContentCache: {Count} entries, {MB:F1} MB in {Path}", Count, _totalBytes / MB, _directory.FullName);
    }

    private readonly DirectoryInfo _directory;
    /// <summary>
    /// Bytes on disk across all entries, headers included. It is changed only through Interlocked
    /// so that concurrent stores and removals don't lose updates.
    /// </summary>
    private long _totalBytes;
    /// <summary>
    /// Lets only one trim walk the directory at a time; stores and reads never take it.
    /// </summary>
    private readonly object _trimLock = new();

    /// <summary>Entries stored. Not exact - it is read off the directory listing.</summary>
    public int Count => _directory.EnumerateFiles().Count(f => !f.Name.EndsWith(TempSuffix, StringComparison.Ordinal));

    /// <summary>
    /// Interlocked.Read gives an untorn 64-bit read of a total that other threads change through
    /// Interlocked.Add.
    /// </summary>
    public long TotalBytes => Interlocked.Read(ref _totalBytes);

    /// <summary>
    /// Is this file of the kind the cache may hold - right extension, small enough.
    /// </summary>
    public bool IsCacheable(string logicalPath, long size)
    {
        // A negative size or one above MaxFileBytes is refused before the name is looked at. With
        // the default 64 MiB, a file of exactly 64 MiB passes and one byte more does not.
        if (!Enabled || size < 0 || size > MaxFileBytes)
        {
            return false;
        }
        // The naming-rules type decides what an extension means.
        if (Copies.StorageResourceName.TryParse(Path.GetFileName(logicalPath), out var resource))
        {
            // Only the parsed extension decides here: a name that parses never falls through to
            // the settings-file test, even while CacheSettings is on.
            return Extensions.Contains(resource.Extension);
        }
        // Anything else is cacheable only as a settings file, and only while CacheSettings is on.
        return CacheSettings && IsSettingsFile(logicalPath);
    }

    /// <summary>
    /// Stores content under its name. When the caller states a sha256 for it, that is
    /// checked here: a cache entry is served against its own stored digest, so a
    /// mismatch has to be caught before the entry exists rather than after.
    /// </summary>
    public bool Put(string basename, ReadOnlySpan<byte> content, string? expectedSha256)
    {
        // The basename check comes before any path is built, so entryPath only ever sees letters
        // and digits. The only refusal that logs is the low-disk warning from hasRoomFor.
        if (!Enabled || content.Length > MaxFileBytes || !SafeBasename().IsMatch(basename) || !hasRoomFor(content.Length))
        {
            return false;
        }

        // Lower-case hex so it compares ordinally with what TryGet and TryOpen recompute; the
        // caller's expected value is compared ignoring case.
        var hash = Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();
        if (expectedSha256 != null && !string.Equals(hash, expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            Log.Warn("MetadataContentCache: {Basename} not cached — its content hash {Actual} differs from the descriptor's {Expected}",
                basename, hash, expectedSha256);
            return false;
        }

        // The header and the content go into a temporary file that is moved into
        // place whole, so no reader ever sees a header without its content.
        var path = entryPath(basename);
        // A fresh GUID per write keeps two concurrent writers of the same basename apart. The .tmp
        // suffix is what the constructor, Count, Prune and trim use to skip the file, and
        // SafeBasename can never match such a name because it contains dots.
        var temp = $"{path}.{Guid.NewGuid():N}{TempSuffix}";
        try
        {
            // CreateNew fails rather than reuse an existing file of that name, and the failure
            // lands in the catch below.
            using (var fs = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
            {
                fs.Write(Encoding.ASCII.GetBytes(hash + "\n"));
                fs.Write(content);
            }
            // The old entry's size is read before the move so that the total is adjusted by the
            // difference. For example, replacing a 1,065-byte entry with 2,000 bytes of content
            // adds 65 + 2,000 - 1,065 = 1,000.
            var existing = new FileInfo(path);
            var previous = existing.Exists ? existing.Length : 0L;
            File.Move(temp, path, overwrite: true);
            Interlocked.Add(ref _totalBytes, HeaderLength + content.Length - previous);
        }
        catch (Exception ex)
        {
            // Any failure before the move, including a full disk mid-write, deletes the temporary
            // file and leaves the previous entry and the total as they were.
            tryDelete(temp);
            Log.Warn(ex, "MetadataContentCache: could not store {Basename}", basename);
            return false;
        }
        // trim returns at once unless the total now exceeds MaxTotalBytes.
        trim();
        return true;
    }

    /// <summary>
    /// Whether the cache disk keeps MinFreeDiskBytes free after storing this many bytes.
    /// </summary>
    public bool HasRoomFor(long length) => hasRoomFor(length);

    /// <summary>
    /// Blocks the calling thread until PutFromStreamAsync finishes, passing no cancellation token,
    /// and returns its result.
    /// </summary>
    public bool PutFromStream(string basename, Stream source, long length, string? expectedSha256) =>
        PutFromStreamAsync(basename, source, length, expectedSha256).GetAwaiter().GetResult();

    /// <summary>
    /// Stores length bytes read from a stream, hashing them on the way through. The
    /// header is written last, over the space left for it at the start of the file.
    /// </summary>
    public async Task<bool> PutFromStreamAsync(string basename, Stream source, long length, string? expectedSha256, CancellationToken ct = default)
    {
        // These are the same checks as Put, but they are applied to the declared length, since the
        // bytes have not been read yet.
        if (!Enabled || length < 0 || length > MaxFileBytes || !SafeBasename().IsMatch(basename) || !hasRoomFor(length))
        {
            return false;
        }

        var path = entryPath(basename);
        var temp = $"{path}.{Guid.NewGuid():N}{TempSuffix}";
        try
        {
            string hash;
            // useAsync lets the writes complete without holding a thread. FileShare.None keeps
            // every other opener off the temporary file while it is incomplete.
            await using (var fs = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, CopyBufferSize, useAsync: true))
            {
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                // HeaderLength zero bytes reserve the header's place, because the digest is known
                // only after every content byte has gone through the hash.
                await fs.WriteAsync(new byte[HeaderLength], ct);
                var buffer = new byte[CopyBufferSize];
                var remaining = length;
                while (remaining > 0)
                {
                    // Each read asks for at most one buffer or what remains, so no more than
                    // length bytes are taken from the source. For example, a length of 2,500,000
                    // with the 1 MiB buffer asks for 1,048,576, then 1,048,576, then 402,848
                    // bytes.
                    var read = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)), ct);
                    // A source that ends short fails the store instead of leaving a truncated
                    // entry.
                    if (read <= 0)
                    {
                        throw new EndOfStreamException($"{basename}: source ended {remaining} bytes early");
                    }
                    sha.AppendData(buffer, 0, read);
                    await fs.WriteAsync(buffer.AsMemory(0, read), ct);
                    remaining -= read;
                }
                hash = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
                if (expectedSha256 != null && !string.Equals(hash, expectedSha256, StringComparison.OrdinalIgnoreCase))
                {
                    Log.Warn("MetadataContentCache: {Basename} not cached — its content hash {Actual} differs from the descriptor's {Expected}",
                        basename, hash, expectedSha256);
                    // Closes the file before deleting it, because the using block would only close
                    // it after this return.
                    await fs.DisposeAsync();
                    tryDelete(temp);
                    return false;
                }
                // Goes back over the reserved zeros. The hash plus its line feed is exactly
                // HeaderLength bytes, so no content byte is overwritten.
                fs.Seek(0, SeekOrigin.Begin);
                await fs.WriteAsync(Encoding.ASCII.GetBytes(hash + "\n"), ct);
            }
            var existing = new FileInfo(path);
            var previous = existing.Exists ? existing.Length : 0L;
            File.Move(temp, path, overwrite: true);
            // This path hashed the bytes itself, so TryOpen skips rehashing this entry in this
            // process while the stored digest stays the same.
            _verified[basename] = hash;
            Interlocked.Add(ref _totalBytes, HeaderLength + length - previous);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            tryDelete(temp);
            throw;
        }
        catch (Exception ex)
        {
            tryDelete(temp);
            Log.Warn(ex, "MetadataContentCache: could not store {Basename}", basename);
            return false;
        }
        trim();
        return true;
    }

    /// <summary>
    /// The content if the basename is wanted here and what is on disk is the chunk.
    ///
    /// A stored header is 64 hexadecimal digits and a line feed, so a file that does
    /// not carry one, or whose digest does not describe the bytes behind it, is an
    /// entry that was torn and is deleted - the read then goes to the tape and the
    /// next Put puts a whole one in its place.
    /// </summary>
    public bool TryGet(string basename, long expectedSize, string? expectedSha256, out byte[] content)
    {
        // content is empty on every false return.
        content = [];
        if (!Enabled || !SafeBasename().IsMatch(basename))
        {
            return false;
        }

        var path = entryPath(basename);
        byte[] data;
        try
        {
            data = File.ReadAllBytes(path);
        }
        catch (FileNotFoundException)
        {
            // A missing entry is a plain miss and is not logged.
            return false;
        }
        catch (Exception ex)
        {
            Log.Warn(ex, "MetadataContentCache: could not read {Basename}", basename);
            return false;
        }

        // The whole digest is recomputed on every hit; TryOpen below hashes a file
        // once per process instead.
        string? problem = null;
        // Only the line feed at index 64 is tested here. Non-hex bytes before it cannot equal the
        // lower-case digest recomputed below, so they are dropped there.
        if (data.Length < HeaderLength || data[HashHexLength] != (byte)'\n')
        {
            problem = "malformed entry";
        }
        else if (data.Length - HeaderLength != expectedSize)
        {
            // For 1,000 bytes of content the file must be exactly 1,065 bytes long; any other
            // length drops the entry.
            problem = $"size {data.Length - HeaderLength} differs from the tape file's {expectedSize}";
        }
        else
        {
            var stored = Encoding.ASCII.GetString(data, 0, HashHexLength);
            // Hashes only the bytes after the header, on every hit.
            var actual = Convert.ToHexString(SHA256.HashData(data.AsSpan(HeaderLength))).ToLowerInvariant();
            if (!string.Equals(stored, actual, StringComparison.Ordinal))
            {
                problem = "content does not match its stored hash";
            }
            else if (expectedSha256 != null && !string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                // An entry that matches its own digest but not the caller's is deleted all the
                // same.
                problem = $"hash {actual} differs from the descriptor's {expectedSha256}";
            }
        }
        if (problem != null)
        {
            Log.Warn("MetadataContentCache: dropping {Basename} — {Problem}", basename, problem);
            // remove also takes the file's bytes off the running total and forgets any verified
            // digest for this name.
            remove(path);
            return false;
        }

        try
        {
            // Refreshing the last-write time is what makes trim evict by least recent read. A
            // failure here only costs recency, so it is ignored.
            System.IO.File.SetLastWriteTimeUtc(path, System.DateTime.UtcNow);
        }
        catch
        {
        }

        // Copies the content out past the header.
        content = data[HeaderLength..];
        return true;
    }

    /// <summary>
    /// Opens an entry for reading instead of loading it. The header is checked as in
    /// TryGet; the content is hashed only up to VerifyOnOpenMaxBytes and only when the
    /// stored digest has not been verified in this process yet.
    /// </summary>
    public bool TryOpen(string basename, long expectedSize, string? expectedSha256, out FileStream? stream)
    {
        stream = null;
        if (!Enabled || !SafeBasename().IsMatch(basename))
        {
            return false;
        }

        var path = entryPath(basename);
        FileStream file;
        try
        {
            // FileShare.Delete lets remove or trim delete the entry while a caller still holds
            // this stream, and FileShare.Read lets other readers open it too.
            file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 64 * 1024);
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (Exception ex)
        {
            Log.Warn(ex, "MetadataContentCache: could not open {Basename}", basename);
            return false;
        }

        string? problem = null;
        try
        {
            var header = new byte[HeaderLength];
            // A short read counts as malformed, just like a file shorter than the header.
            if (file.Length < HeaderLength || file.Read(header, 0, HeaderLength) != HeaderLength || header[HashHexLength] != (byte)'\n')
            {
                problem = "malformed entry";
            }
            else if (file.Length - HeaderLength != expectedSize)
            {
                problem = $"size {file.Length - HeaderLength} differs from the tape file's {expectedSize}";
            }
            else
            {
                var stored = Encoding.ASCII.GetString(header, 0, HashHexLength);
                // Hashing is skipped for entries over VerifyOnOpenMaxBytes, or when this process
                // already verified this basename against the same stored digest. An entry
                // rewritten with a new digest is hashed again.
                if (expectedSize <= VerifyOnOpenMaxBytes
                    && (!_verified.TryGetValue(basename, out var verified) || verified != stored))
                {
                    // HashData reads from where the header read left the stream, so only the
                    // content is hashed.
                    if (Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant() != stored)
                    {
                        problem = "content does not match its stored hash";
                    }
                    else
                    {
                        // Recorded so that the next open of the unchanged entry skips the hash.
                        _verified[basename] = stored;
                    }
                }
                // For an entry above VerifyOnOpenMaxBytes this compares the caller's digest with
                // the header alone.
                if (problem == null && expectedSha256 != null && !string.Equals(stored, expectedSha256, StringComparison.OrdinalIgnoreCase))
                {
                    problem = $"hash {stored} differs from the descriptor's {expectedSha256}";
                }
            }
        }
        catch (Exception ex)
        {
            // Any read error is treated like a bad digest, and the entry is deleted.
            problem = "unreadable: " + ex.Message;
        }
        if (problem != null)
        {
            // The stream is closed before the entry is deleted.
            file.Dispose();
            Log.Warn("MetadataContentCache: dropping {Basename} — {Problem}", basename, problem);
            remove(path);
            return false;
        }

        try
        {
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
        }
        catch
        {
        }

        // The caller owns the returned stream and has to dispose it.
        stream = file;
        return true;
    }

    /// <summary>
    /// Whether a logical path is one of the settings files: settings.xop,
    /// settings_aggregated.xop, or a GUID-named file in the settings folder.
    /// </summary>
    public static bool IsSettingsFile(string logicalPath)
    {
        // The two fixed names match in any folder. A GUID name matches only when its parent folder
        // is named exactly "settings" in that case, so a/settings/<guid> qualifies and
        // a/Settings/<guid> does not.
        var name = Path.GetFileName(logicalPath);
        return SettingsFileNames.Contains(name)
            || (CreatorSettingsName().IsMatch(name)
                && string.Equals(Path.GetFileName(Path.GetDirectoryName(logicalPath)), CreatorSettingsDirectory,
                    StringComparison.Ordinal));
    }

    /// <summary>
    /// Tests existence only: the entry is not validated and Enabled is not consulted.
    /// </summary>
    public bool Contains(string basename) =>
        SafeBasename().IsMatch(basename) && File.Exists(entryPath(basename));

    /// <summary>
    /// Drops every entry the caller's predicate does not report as live.
    ///
    /// Deleting an entry is always recoverable - the next read of that basename
    /// just caches it again - so this never has to be exact.
    /// </summary>
    public int Prune(Func<string, bool> isLive)
    {
        int removed = 0;
        foreach (var file in _directory.EnumerateFiles())
        {
            // Temporary files are skipped so that an in-flight store is never removed under its
            // writer. isLive receives the on-disk file name, which is the basename.
            if (file.Name.EndsWith(TempSuffix, StringComparison.Ordinal) || isLive(file.Name))
            {
                continue;
            }
            remove(file.FullName);
            removed++;
        }
        if (removed > 0)
        {
            Log.Info("MetadataContentCache: pruned {Count} entries of files no longer on tape", removed);
        }
        return removed;
    }

    private void trim()
    {
        // The check outside the lock keeps a cache that is under budget from listing the directory
        // on every store.
        if (TotalBytes <= MaxTotalBytes)
        {
            return;
        }
        lock (_trimLock)
        {
            // Oldest last-write first: TryGet and TryOpen refresh it, so this is LRU over reads.
            foreach (var file in _directory.EnumerateFiles()
                                           .Where(f => !f.Name.EndsWith(TempSuffix, StringComparison.Ordinal))
                                           .OrderBy(f => f.LastWriteTimeUtc)
                                           .ToList())
            {
                // Rechecked before each delete, because other threads' stores and removals move
                // the total while this runs. The loop stops as soon as the total is back within
                // budget.
                if (TotalBytes <= MaxTotalBytes)
                {
                    return;
                }
                remove(file.FullName);
            }
        }
    }

    private void remove(string path)
    {
        try
        {
            var file = new FileInfo(path);
            // A file already gone is skipped without touching the total.
            if (!file.Exists)
            {
                return;
            }
            var size = file.Length;
            file.Delete();
            // The file name is the basename, so this forgets the digest that TryOpen recorded
            // under it.
            _verified.TryRemove(file.Name, out _);
            Interlocked.Add(ref _totalBytes, -size);
        }
        catch (Exception ex)
        {
            Log.Warn(ex, "MetadataContentCache: could not delete {Path}", path);
        }
    }

    private string entryPath(string basename) => Path.Combine(_directory.FullName, basename);

    /// <summary>
    /// Errors are swallowed; any leftover temporary file is deleted when the next cache is
    /// constructed over this directory.
    /// </summary>
    private static void tryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
        }
    }

    private static long? defaultFreeDiskBytes(string path)
    {
        // Only Linux reports a figure. Elsewhere, and on any failure, this returns null, which
        // hasRoomFor treats as room enough.
        if (!OperatingSystem.IsLinux())
        {
            return null;
        }
        try
        {
            var (ok, freeBytes, _, _, _) = LinuxFilesystemInfo.GetFilesystemInfo(path);
            return ok ? (long)freeBytes : null;
        }
        catch
        {
            return null;
        }
    }

    private bool hasRoomFor(long length)
    {
        var free = FreeDiskBytes(_directory.FullName);
        // Unknown free space admits the write. For example, with 5,632 MiB free, the default 5,120
        // MiB that must stay free, and a 600 MiB entry, 5,632 - 600 = 5,032 is below 5,120, so the
        // entry is refused.
        if (free == null || free.Value - length >= MinFreeDiskBytes)
        {
            return true;
        }
        Log.Warn("MetadataContentCache: not caching {MB:F1} MB in {Path} — only {FreeMB:F0} MB free, {MinMB:F0} MB must stay free",
            length / MB, _directory.FullName, free.Value / MB, MinFreeDiskBytes / MB);
        return false;
    }

    // The name of a GUID-named settings file.
    [GeneratedRegex("^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$")]
    private static partial Regex CreatorSettingsName();

    /// <summary>
    /// What a basename has to look like before it is used as a path component:
    /// letters and digits only, at most 128 of them. It also keeps "/", ".." and
    /// "\0" out of a path built from a string that came off disk.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9]{1,128}$")]
    private static partial Regex SafeBasename();

    private const int HashHexLength = 64;
    /// <summary>
    /// 65 bytes: the digest's 64 hex digits plus its line feed. Every entry on disk is this much
    /// larger than its content.
    /// </summary>
    private const int HeaderLength = HashHexLength + 1;
    private const string TempSuffix = ".tmp";
    /// <summary>
    /// A double, so that the logged sizes keep their fractional part.
    /// </summary>
    private const double MB = 1024.0 * 1024;
    // The folder the GUID-named settings files live in.
    private const string CreatorSettingsDirectory = "settings";

    /// <summary>Buffer size for copying a stream into an entry.</summary>
    private const int CopyBufferSize = 1 << 20;

    /// <summary>64 hex digits, a line feed, then the content.</summary>
    public static int ContentOffset => HeaderLength;
}
