namespace S3BucketClient.Shared.Cryptography;

/// <summary>
/// A span of stored (encrypted) bytes that covers a plaintext range: <see cref="FirstBlock"/> is the first
/// block number, <see cref="Offset"/> the absolute offset in the stored object (header included),
/// <see cref="Length"/> the number of stored bytes to read and <see cref="SkipInFirstBlock"/> the plaintext
/// bytes to drop from the first opened block.
/// </summary>
public readonly record struct CipherRange(long FirstBlock, long Offset, int Length, int SkipInFirstBlock);

/// <summary>
/// The layout of an rclone crypt file: the magic <c>RCLONE\0\0</c>, a 24-byte nonce, then the plaintext in
/// 64 KiB blocks, each sealed with NaCl secretbox (16-byte tag first) under the nonce plus the block number.
/// </summary>
public static class RcloneContentFormat
{
    public const int MagicLength = 8;
    public const int NonceLength = 24;
    public const int HeaderLength = MagicLength + NonceLength;
    public const int TagLength = 16;
    public const int PlainBlockLength = 64 * 1024;
    public const int CipherBlockLength = PlainBlockLength + TagLength;

    public static ReadOnlySpan<byte> Magic => "RCLONE\0\0"u8;

    /// <summary>The stored size of a plaintext of <paramref name="plainSize"/> bytes.</summary>
    public static long EncryptedSize(long plainSize)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(plainSize);
        var blocks = plainSize / PlainBlockLength;
        var rest = plainSize % PlainBlockLength;
        return HeaderLength + blocks * CipherBlockLength + (rest > 0 ? rest + TagLength : 0);
    }

    /// <summary>The plaintext size of a stored size; false for a size no rclone file can have.</summary>
    public static bool TryDecryptedSize(long cipherSize, out long plainSize)
    {
        plainSize = 0;
        var size = cipherSize - HeaderLength;
        if (size < 0)
            return false;

        var blocks = size / CipherBlockLength;
        var rest = size % CipherBlockLength;
        plainSize = blocks * PlainBlockLength;
        if (rest != 0)
        {
            rest -= TagLength;
            if (rest <= 0)
            {
                plainSize = 0;
                return false;
            }

            plainSize += rest;
        }

        return true;
    }

    /// <summary>The stored bytes that hold the plaintext range <paramref name="plainOffset"/> + <paramref name="length"/>.</summary>
    public static CipherRange RangeFor(long plainOffset, int length)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(plainOffset);
        ArgumentOutOfRangeException.ThrowIfLessThan(length, 1);

        var firstBlock = plainOffset / PlainBlockLength;
        var lastBlock = (plainOffset + length - 1) / PlainBlockLength;
        var skip = (int)(plainOffset % PlainBlockLength);
        var cipherLength = checked((int)((lastBlock - firstBlock + 1) * CipherBlockLength));
        return new CipherRange(firstBlock, HeaderLength + firstBlock * CipherBlockLength, cipherLength, skip);
    }

    /// <summary>Checks the magic of <paramref name="header"/> and copies its nonce into <paramref name="nonce24"/>.</summary>
    /// <exception cref="RcloneCryptException">The header is short or has no rclone magic.</exception>
    public static void ReadHeader(ReadOnlySpan<byte> header, Span<byte> nonce24)
    {
        if (header.Length < HeaderLength)
            throw new RcloneCryptException(RcloneCryptError.EncryptedFileTooShort, "file is too short to be encrypted");
        if (!header[..MagicLength].SequenceEqual(Magic))
            throw new RcloneCryptException(RcloneCryptError.BadMagic, "not an encrypted file - bad magic string");
        header.Slice(MagicLength, NonceLength).CopyTo(nonce24);
    }

    /// <summary>Writes the header for <paramref name="nonce"/> into <paramref name="destination"/>.</summary>
    public static void WriteHeader(ReadOnlySpan<byte> nonce, Span<byte> destination)
    {
        if (nonce.Length != NonceLength)
            throw new ArgumentException("The nonce must be 24 bytes.", nameof(nonce));
        Magic.CopyTo(destination);
        nonce.CopyTo(destination[MagicLength..]);
    }
}
