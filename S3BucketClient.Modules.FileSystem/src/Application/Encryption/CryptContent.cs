using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Shared.Cryptography;
using S3BucketClient.Modules.FileSystem.Resources;

namespace S3BucketClient.Modules.FileSystem.Application.Encryption;

/// <summary>Content transforms for encrypted file-system operations.</summary>
public static class CryptContent
{
    /// <summary>Plain MIME for cipher bodies.</summary>
    public const string ContentType = "application/octet-stream";

    private const int NonceLength = 24;
    private const int HeaderLength = 32;
    private const int CipherBlockLength = 65552;

    /// <summary>Plaintext size for a cipher size; <paramref name="isCorrupt"/> is true when the size
    /// is not valid for an rclone file, and the cipher size is returned then.</summary>
    public static long PlainSize(long cipherSize, out bool isCorrupt)
    {
        // For a size no rclone file can have, the cipher size is returned unchanged so callers
        // still get a number to show.
        isCorrupt = !RcloneContentFormat.TryDecryptedSize(cipherSize, out var plainSize);
        return isCorrupt ? cipherSize : plainSize;
    }

    public static EncryptingReadStream Encrypt(
        EncryptionSession session,
        Stream source,
        long length,
        ReadOnlySpan<byte> nonce)
        => new(source, length, session.Content, nonce, false);

    /// <summary>Opens a local source file for asynchronous random-access reads, sharing read, write and delete.</summary>
    public static FileStream OpenSource(string path)
        => new(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete, 64 * 1024,
            FileOptions.Asynchronous | FileOptions.RandomAccess);

    public static FileSystemException Corrupt(string path, Exception? inner = null)
        => new(FileSystemError.IoError, string.Format(Strings.EncryptedContentCorrupt, path), inner);

    /// <summary>Decrypts <paramref name="encryptedPath"/> onto <paramref name="destinationPath"/>
    /// (both plain local files; the caller owns both). Returns the plaintext length.</summary>
    public static async Task<long> DecryptFileAsync(
        EncryptionSession session,
        string encryptedPath,
        string destinationPath,
        string displayPath,
        CancellationToken cancellationToken)
    {
        await using FileStream source = new(encryptedPath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
        // FileMode.Create truncates an existing destination file.
        await using FileStream target = new(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
        await using DecryptingWriteStream decrypting = new(target, session.Content, true);
        try
        {
            await source.CopyToAsync(decrypting, cancellationToken);
            await decrypting.FinishAsync(cancellationToken);
        }
        catch (RcloneCryptException ex)
        {
            throw Corrupt(displayPath, ex);
        }

        // Read before the streams are disposed on return.
        return decrypting.PlaintextLength;
    }

    /// <summary>Reads plaintext at <paramref name="offset"/> into <paramref name="buffer"/>, fetching the
    /// header and only the rclone blocks that cover the range via <paramref name="read"/>.</summary>
    public static async Task<int> ReadRangeAsync(
        EncryptionSession session,
        CipherRangeReader read,
        string displayPath,
        long offset,
        Memory<byte> buffer,
        CancellationToken cancellationToken)
    {
        // Checked before any read, so a bad offset costs no request.
        ArgumentOutOfRangeException.ThrowIfNegative(offset);

        if (buffer.Length == 0)
        {
            return 0;
        }

        CipherRange range = RcloneContentFormat.RangeFor(offset, buffer.Length);

        byte[] nonce = new byte[NonceLength];
        byte[] cipher;
        int count;
        // A range that starts in block 0 follows straight after the header. One read from offset 0
        // fetches both the header and the needed blocks.
        if (range.FirstBlock == 0)
        {
            // Small/tail files: one read returns header + every needed block, and is kept whole.
            cipher = new byte[HeaderLength + range.Length];
            count = await ReadFullyAsync(read, 0, cipher, cancellationToken);
            if (count == 0)
            {
                // An empty body is a corrupt encrypted file, not an empty success.
                throw Corrupt(displayPath);
            }

            ReadHeader(cipher.AsSpan(0, count), nonce, displayPath);
            // Drops the header so that the cipher array holds only block bytes, indexed from block
            // 0.
            cipher = cipher[HeaderLength..count];
            count = cipher.Length;
        }
        else
        {
            // Large files: header read, then precisely the blocks under the requested range.
            byte[] header = new byte[HeaderLength];
            // A short header read is passed through as it is, and ReadHeader decides whether it is
            // corrupt.
            var headerCount = await ReadFullyAsync(read, 0, header, cancellationToken);
            ReadHeader(header.AsSpan(0, headerCount), nonce, displayPath);

            cipher = new byte[range.Length];
            // Near the end of the object fewer than range.Length bytes come back. The loop below
            // uses count, not range.Length.
            count = await ReadFullyAsync(read, range.Offset, cipher, cancellationToken);
        }

        // Decrypt only the touched blocks, copy the requested bytes out, wipe each plaintext block.
        int written = 0;
        int skip = range.SkipInFirstBlock;
        try
        {
            // Every cipher block is CipherBlockLength bytes except possibly the last. For a count
            // of 70000, the loop opens a 65552-byte block at 0 and a 4448-byte block at 65552.
            for (int position = 0; position < count && written < buffer.Length; position += CipherBlockLength)
            {
                int cipherLength = Math.Min(CipherBlockLength, count - position);
                // OpenBlock receives the absolute block number, not the index within this read.
                long block = range.FirstBlock + (position / CipherBlockLength);
                byte[] plain = session.Content.OpenBlock(nonce, block, cipher.AsSpan(position, cipherLength));
                try
                {
                    // A block shorter than skip contributes nothing. Skip is reduced by that
                    // block's length and applied to the next block.
                    if (skip < plain.Length)
                    {
                        int take = Math.Min(plain.Length - skip, buffer.Length - written);
                        var source = plain.AsSpan(skip, take);
                        source.CopyTo(buffer.Span[written..]);
                        written += take;
                    }

                    skip = Math.Max(0, skip - plain.Length);
                }
                finally
                {
                    // Placed in finally so the plaintext is wiped even if the copy throws.
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain);
                }
            }
        }
        catch (RcloneCryptException ex)
        {
            throw Corrupt(displayPath, ex);
        }

        // This is less than buffer.Length at end of file, and 0 when nothing is left after
        // skipping.
        return written;
    }

    private static void ReadHeader(ReadOnlySpan<byte> header, Span<byte> nonce, string displayPath)
    {
        try
        {
            RcloneContentFormat.ReadHeader(header, nonce);
        }
        catch (RcloneCryptException ex)
        {
            throw Corrupt(displayPath, ex);
        }
    }

    private static async Task<int> ReadFullyAsync(
        CipherRangeReader read,
        long offset,
        Memory<byte> buffer,
        CancellationToken cancellationToken)
    {
        int total = 0;
        while (total < buffer.Length)
        {
            var requested = buffer.Length - total;
            int count = await read(offset + total, buffer[total..], cancellationToken);
            // Zero or negative means no more data, so the partial total is returned instead of
            // looping again.
            if (count <= 0)
            {
                break;
            }

            total += count;
            if (count < requested)
            {
                break; // range reads return fewer bytes only at end of object
            }
        }

        return total;
    }
}
