using S3BucketClient.Modules.FileSystem.Application.Encryption;
using S3BucketClient.Modules.FileSystem.Domain.Entities;
using S3BucketClient.Modules.FileSystem.Infrastructure.Cache;
using S3BucketClient.Modules.FileSystem.Infrastructure.Remote;
using S3BucketClient.Shared.Cryptography;

namespace S3BucketClient.Modules.FileSystem.Tests;

/// <summary>The rules the jobs rest on: rclone content format and ranges, the streaming cipher, the disk cache, the connection pool.</summary>
public sealed class ContentRulesTests
{
    private static readonly byte[] Key = Enumerable.Range(1, 32).Select(value => (byte)value).ToArray();

    [Fact]
    public async Task ContentCrossChecksWithRclone()
    {
        var directory = LocalServer.NewDirectory();
        var rclone = new RcloneCrypt(directory, "content password", filenameEncryption: "off");
        using var cipher = new RcloneContentCipher(RcloneCryptKeys.Derive("content password", null).DataKey);
        var plain = new byte[65536 * 2 + 17];
        Random.Shared.NextBytes(plain);

        await File.WriteAllBytesAsync(Path.Combine(directory, "ours.bin"), cipher.EncryptAll(plain, RcloneContentCipher.NewNonce()));
        Assert.Equal(plain, await rclone.CatAsync("ours"));

        await rclone.WriteAsync("theirs", plain);
        Assert.Equal(plain, cipher.DecryptAll(await File.ReadAllBytesAsync(Path.Combine(directory, "theirs.bin"))));
    }

    [Fact]
    public void EncryptingStreamReportsCipherLengthAndSeeksIntoBlocks()
    {
        using var cipher = new RcloneContentCipher(Key);
        var nonce = RcloneContentCipher.NewNonce();
        var plain = new byte[65536 * 3 + 5];
        Random.Shared.NextBytes(plain);
        var expected = cipher.EncryptAll(plain, nonce);

        using var stream = new EncryptingReadStream(new MemoryStream(plain), plain.Length, cipher, nonce, leaveOpen: false);
        Assert.Equal(expected.Length, stream.Length);
        Assert.True(stream.CanSeek);

        // A multipart upload starts its second part in the middle of a block, then rewinds.
        var tail = new byte[expected.Length - 100_000];
        stream.Position = 100_000;
        Assert.Equal(tail.Length, ReadFully(stream, tail));
        Assert.Equal(expected.AsSpan(100_000).ToArray(), tail);

        stream.Position = 0;
        var whole = new byte[expected.Length];
        Assert.Equal(expected.Length, ReadFully(stream, whole));
        Assert.Equal(expected, whole);
    }

    [Fact]
    public async Task DecryptingStreamRejectsCutAndTamperedFiles()
    {
        using var cipher = new RcloneContentCipher(Key);
        var whole = cipher.EncryptAll(new byte[70_000], RcloneContentCipher.NewNonce());

        await using var cut = new DecryptingWriteStream(new MemoryStream(), cipher, leaveInnerOpen: false);
        // The header, the first block and 8 bytes of the second: too short to hold a tag.
        cut.Write(whole, 0, 32 + RcloneContentFormat.CipherBlockLength + 8);
        var cutError = await Assert.ThrowsAsync<RcloneCryptException>(() => cut.FinishAsync(CancellationToken.None));
        Assert.Equal(RcloneCryptError.BadBlock, cutError.Error);

        whole[^1] ^= 1;
        var output = new MemoryStream();
        await using var tampered = new DecryptingWriteStream(output, cipher, leaveInnerOpen: true);
        tampered.Write(whole);
        await Assert.ThrowsAsync<RcloneCryptException>(() => tampered.FinishAsync(CancellationToken.None));
        Assert.Equal(65536, tampered.PlaintextLength);
    }

    [Theory]
    [InlineData(32, true, 0)]
    [InlineData(32 + 17, true, 1)]
    [InlineData(32 + 16, false, 0)]
    [InlineData(32 + 65552 + 1, false, 0)]
    [InlineData(31, false, 0)]
    public void DecryptedSizeFollowsRcloneBlocks(long cipherSize, bool valid, long plainSize)
    {
        Assert.Equal(valid, RcloneContentFormat.TryDecryptedSize(cipherSize, out var plain));
        if (valid)
            Assert.Equal(plainSize, plain);
    }

    [Fact]
    public async Task RangeReadsOnlyTheBlocksUnderTheRange()
    {
        using var session = EncryptionSession.Create(
            new Connections.Contracts.EncryptionOptions(Connections.Contracts.EncryptionNameMode.Standard, Connections.Contracts.EncryptionNameEncoding.Base32, true, "range password", ""),
            new Connections.Contracts.EncryptionPasswords("range password", ""));
        var cipher = session.Content;
        var plain = new byte[65536 * 4];
        Random.Shared.NextBytes(plain);
        var stored = cipher.EncryptAll(plain, RcloneContentCipher.NewNonce());

        var range = RcloneContentFormat.RangeFor(2 * 65536 - 10, 20);
        Assert.Equal((2 - 1L, 32 + 65552L, 2 * 65552, 65536 - 10), (range.FirstBlock, range.Offset, range.Length, range.SkipInFirstBlock));

        var requests = new List<(long, int)>();
        var buffer = new byte[20];
        var read = await CryptContent.ReadRangeAsync(
            session,
            (offset, target, _) =>
            {
                requests.Add((offset, target.Length));
                var count = (int)Math.Max(0, Math.Min(target.Length, stored.Length - offset));
                stored.AsSpan((int)offset, count).CopyTo(target.Span);
                return Task.FromResult(count);
            },
            "/file",
            2 * 65536 - 10,
            buffer,
            CancellationToken.None);

        Assert.Equal(20, read);
        Assert.Equal(plain.AsSpan(2 * 65536 - 10, 20).ToArray(), buffer);
        Assert.Equal([(0L, 32), (32 + 65552L, 2 * 65552)], requests);
    }

    [Fact]
    public async Task CacheEvictsOldestCleanEntriesAndKeepsChangesAcrossRestart()
    {
        var directory = LocalServer.NewDirectory();
        var cache = new DiskContentCache(directory, maxBytes: 300);
        async Task<CachedObject> AddAsync(string key, bool dirty)
        {
            var entry = await cache.GetOrCreateEntryAsync(key, CancellationToken.None);
            await File.WriteAllBytesAsync(cache.GetContentPath(entry), new byte[100]);
            entry.IsDirty = dirty;
            await cache.UpdateAsync(entry, CancellationToken.None);
            await Task.Delay(5);
            return entry;
        }

        await AddAsync("changed", dirty: true);
        await AddAsync("open", dirty: false);
        var oldest = await AddAsync("old", dirty: false);
        await AddAsync("new", dirty: false);
        oldest.LastAccess = DateTimeOffset.UnixEpoch;

        await cache.TrimAsync(new HashSet<string> { "open" }, CancellationToken.None);

        Assert.Null(await cache.GetAsync("old", CancellationToken.None));
        Assert.False(File.Exists(cache.GetContentPath(oldest)));
        Assert.NotNull(await cache.GetAsync("open", CancellationToken.None));
        Assert.NotNull(await cache.GetAsync("new", CancellationToken.None));

        var reopened = new DiskContentCache(directory, maxBytes: 300);
        var dirty = Assert.Single(await reopened.GetDirtyAsync(CancellationToken.None));
        Assert.Equal("changed", dirty.ObjectKey);
        Assert.True(File.Exists(reopened.GetContentPath(dirty)));
    }

    private static int ReadFully(Stream stream, byte[] buffer)
    {
        var total = 0;
        int read;
        while (total < buffer.Length && (read = stream.Read(buffer, total, buffer.Length - total)) > 0)
            total += read;
        return total;
    }

    [Fact]
    public async Task ConnectionPoolOpensNoMoreConnectionsThanItsSize()
    {
        var opened = 0;
        var hold = new TaskCompletionSource();
        await using var pool = new RemoteConnectionPool<object>("server", 2,
            _ => { Interlocked.Increment(ref opened); return Task.FromResult(new object()); },
            _ => true, _ => ValueTask.CompletedTask, _ => false, Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance);

        var runs = Enumerable.Range(0, 5).Select(_ => pool.RunAsync(async (_, _) => { await hold.Task; return 0; }, CancellationToken.None)).ToList();
        await Task.Delay(200);
        hold.SetResult();
        await Task.WhenAll(runs);
        Assert.Equal(2, opened);
    }
}
