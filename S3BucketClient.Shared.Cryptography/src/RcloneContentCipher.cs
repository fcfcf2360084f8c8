using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;

namespace S3BucketClient.Shared.Cryptography;

/// <summary>
/// The content half of rclone crypt: seals and opens 64 KiB blocks with NaCl secretbox
/// (XSalsa20-Poly1305) under the 32-byte data key, block n using the file nonce plus n.
/// </summary>
public sealed class RcloneContentCipher : IDisposable
{
    private readonly byte[] _key;

    public RcloneContentCipher(ReadOnlySpan<byte> dataKey)
    {
        if (dataKey.Length != 32)
            throw new ArgumentException("The data key must be 32 bytes.", nameof(dataKey));
        _key = dataKey.ToArray();
    }

    /// <summary>A fresh random 24-byte file nonce.</summary>
    public static byte[] NewNonce() => RandomNumberGenerator.GetBytes(RcloneContentFormat.NonceLength);

    /// <summary>Seals plaintext block <paramref name="blockNumber"/> (at most 64 KiB): tag followed by ciphertext.</summary>
    public byte[] SealBlock(ReadOnlySpan<byte> nonce, long blockNumber, ReadOnlySpan<byte> plain)
    {
        if (plain.Length > RcloneContentFormat.PlainBlockLength)
            throw new ArgumentException("A block holds at most 64 KiB.", nameof(plain));

        var output = new byte[RcloneContentFormat.TagLength + plain.Length];
        var engine = CreateEngine(nonce, blockNumber, out var macKey);
        try
        {
            var data = plain.ToArray();
            engine.ProcessBytes(data, 0, data.Length, output, RcloneContentFormat.TagLength);
            CryptographicOperations.ZeroMemory(data);
            ComputeTag(macKey, output.AsSpan(RcloneContentFormat.TagLength), output.AsSpan(0, RcloneContentFormat.TagLength));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(macKey);
        }

        return output;
    }

    /// <summary>Opens sealed block <paramref name="blockNumber"/> and returns its plaintext.</summary>
    /// <exception cref="RcloneCryptException">The block is too short, too long or fails authentication.</exception>
    public byte[] OpenBlock(ReadOnlySpan<byte> nonce, long blockNumber, ReadOnlySpan<byte> sealedBlock)
    {
        if (sealedBlock.Length <= RcloneContentFormat.TagLength || sealedBlock.Length > RcloneContentFormat.CipherBlockLength)
            throw new RcloneCryptException(RcloneCryptError.BadBlock, "failed to authenticate decrypted block - bad password?");

        var engine = CreateEngine(nonce, blockNumber, out var macKey);
        try
        {
            Span<byte> tag = stackalloc byte[RcloneContentFormat.TagLength];
            var cipher = sealedBlock[RcloneContentFormat.TagLength..];
            ComputeTag(macKey, cipher, tag);
            if (!CryptographicOperations.FixedTimeEquals(tag, sealedBlock[..RcloneContentFormat.TagLength]))
                throw new RcloneCryptException(RcloneCryptError.BadBlock, "failed to authenticate decrypted block - bad password?");

            var data = cipher.ToArray();
            var plain = new byte[data.Length];
            engine.ProcessBytes(data, 0, data.Length, plain, 0);
            return plain;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(macKey);
        }
    }

    /// <summary>A whole rclone file (header and blocks) for <paramref name="plain"/> under <paramref name="nonce"/>.</summary>
    public byte[] EncryptAll(byte[] plain, byte[] nonce)
    {
        var output = new byte[RcloneContentFormat.EncryptedSize(plain.Length)];
        RcloneContentFormat.WriteHeader(nonce, output);
        var position = RcloneContentFormat.HeaderLength;
        for (long block = 0, offset = 0; offset < plain.Length; block++, offset += RcloneContentFormat.PlainBlockLength)
        {
            var length = (int)Math.Min(RcloneContentFormat.PlainBlockLength, plain.Length - offset);
            var sealedBlock = SealBlock(nonce, block, plain.AsSpan((int)offset, length));
            sealedBlock.CopyTo(output, position);
            position += sealedBlock.Length;
        }

        return output;
    }

    /// <summary>The plaintext of a whole rclone file.</summary>
    /// <exception cref="RcloneCryptException">The file is not a valid rclone file for this key.</exception>
    public byte[] DecryptAll(byte[] whole)
    {
        Span<byte> nonce = stackalloc byte[RcloneContentFormat.NonceLength];
        RcloneContentFormat.ReadHeader(whole, nonce);
        if (!RcloneContentFormat.TryDecryptedSize(whole.Length, out var plainSize))
            throw new RcloneCryptException(RcloneCryptError.BadBlock, "file has truncated block");

        var plain = new byte[plainSize];
        var position = RcloneContentFormat.HeaderLength;
        for (long block = 0; position < whole.Length; block++)
        {
            var length = Math.Min(RcloneContentFormat.CipherBlockLength, whole.Length - position);
            var opened = OpenBlock(nonce, block, whole.AsSpan(position, length));
            opened.CopyTo(plain, block * RcloneContentFormat.PlainBlockLength);
            CryptographicOperations.ZeroMemory(opened);
            position += length;
        }

        return plain;
    }

    public void Dispose() => CryptographicOperations.ZeroMemory(_key);

    /// <summary>An XSalsa20 stream for the block nonce, advanced past the first 32 bytes, which become the Poly1305 key.</summary>
    private XSalsa20Engine CreateEngine(ReadOnlySpan<byte> nonce, long blockNumber, out byte[] macKey)
    {
        if (nonce.Length != RcloneContentFormat.NonceLength)
            throw new ArgumentException("The nonce must be 24 bytes.", nameof(nonce));

        var blockNonce = BlockNonce(nonce, blockNumber);
        var engine = new XSalsa20Engine();
        engine.Init(true, new ParametersWithIV(new KeyParameter(_key), blockNonce));
        macKey = new byte[32];
        engine.ProcessBytes(new byte[32], 0, 32, macKey, 0);
        return engine;
    }

    private static void ComputeTag(byte[] macKey, ReadOnlySpan<byte> cipher, Span<byte> tag)
    {
        var mac = new Poly1305();
        mac.Init(new KeyParameter(macKey));
        mac.BlockUpdate(cipher);
        mac.DoFinal(tag);
    }

    /// <summary>The file nonce plus <paramref name="blockNumber"/>, added as a little-endian number over all 24 bytes.</summary>
    public static byte[] BlockNonce(ReadOnlySpan<byte> nonce, long blockNumber)
    {
        var result = nonce.ToArray();
        var carry = (ulong)blockNumber;
        for (var i = 0; i < result.Length && carry != 0; i++)
        {
            var sum = result[i] + (carry & 0xFF);
            result[i] = (byte)sum;
            carry = (carry >> 8) + (sum >> 8);
        }

        return result;
    }
}
